/*
 * Runs a Windows service that serves one pipe client at a time. Each pass rebuilds the pipe's
 * access rules from the saved owner SID, admits only that owner, reads one request within five
 * seconds, passes it to AgentState.Handle and writes the reply. OnStop disposes the pipe held in
 * current to unblock the loop.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
namespace Pelnetec.Unified{public sealed class EnrollmentService:ServiceBase{private CancellationTokenSource stop;private Task loop;private NamedPipeServerStream current;
 public EnrollmentService(){ServiceName=LocalProtocol.Service;CanStop=true;AutoLog=false;}
 protected override void OnStart(string[] args){stop=new CancellationTokenSource();loop=Task.Run(()=>Serve(stop.Token));}
 async Task Serve(CancellationToken token){while(!token.IsCancellationRequested){try{string owner=LocalProtocol.Text(AgentState.Load(AgentState.Root),"owner_sid");
  // Inherited rules are dropped. Network logons (S-1-5-2) are denied, LocalSystem gets full
  // control and the owner SID gets read/write only. An empty or invalid owner throws here and
  // falls through to the retry delay.
  var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"),PipeAccessRights.FullControl,AccessControlType.Deny));security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"),PipeAccessRights.FullControl,AccessControlType.Allow));security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(owner),PipeAccessRights.ReadWrite,AccessControlType.Allow));
  using(var pipe=new NamedPipeServerStream(LocalProtocol.Pipe,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,16*1024,16*1024,security)){
  current=pipe;
  await pipe.WaitForConnectionAsync(token);
  bool allowed=false;
  // Impersonates the client to compare its token's user SID with the owner. On a mismatch,
  // continue disposes the pipe and the loop waits for the next client.
  pipe.RunAsClient(()=>{using(var identity=WindowsIdentity.GetCurrent(true))allowed=identity!=null&&identity.User.Value==owner;});
  if(!allowed)continue;
  Func<Dictionary<string,object>> read=()=>LocalProtocol.Read(pipe);
  Task<Dictionary<string,object>> first=Task.Run(read);
  Task completed=await Task.WhenAny(first,Task.Delay(5000,token));
  // On timeout, disposing the pipe makes the blocked read fail, and that failure is awaited and
  // ignored.
  if(completed!=first){pipe.Dispose();try{await first;}catch{} continue;}
  Dictionary<string,object> response;
  // The messages of InvalidOperationException reach the client, and any other failure gets a fixed
  // message.
  try{response=AgentState.Handle(AgentState.Root,await first);}catch(InvalidOperationException ex){response=new Dictionary<string,object>{{"ok",false},{"message",ex.Message}};}catch{response=new Dictionary<string,object>{{"ok",false},{"message","本机配置未完成，原身份已保留"}};}
  Task written=Task.Run(()=>LocalProtocol.Write(pipe,response));
  Task writeCompleted=await Task.WhenAny(written,Task.Delay(5000,token));
  if(writeCompleted!=written){pipe.Dispose();try{await written;}catch{}continue;}
  await written;}
 }catch(OperationCanceledException){break;}catch{
  try{await Task.Delay(1500,token);}catch{break;}
 }finally{current=null;}}}
 /// <summary>
 /// Disposing the live pipe breaks a pending wait or read, so the loop sees cancellation within the
 /// 55 seconds.
 /// </summary>
 protected override void OnStop(){RequestAdditionalTime(60000);if(stop!=null)stop.Cancel();var pipe=current;if(pipe!=null)pipe.Dispose();if(loop!=null){try{loop.Wait(55000);}catch{}}}}}
