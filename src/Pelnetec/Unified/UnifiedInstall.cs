/*
 * Installs, upgrades and uninstalls a Windows package made of a LocalSystem host service, its
 * payload files, and a controller folder that is extracted from a zip, along with an uninstall
 * registry entry and shortcuts. Install first checks the source manifest, holds a global setup
 * mutex, and confirms that related processes are closed and that the existing controller folder
 * matches its own manifest. It then backs up the extra root files, the controller folder, the
 * registry entries and the shortcuts before it copies files, creates the service, registers and
 * starts. If any step fails, a catch block undoes only the steps recorded by flags and rethrows.
 * Uninstall stops the service and runs UninstallCore inside GalroNia.Host.Maintenance, restarting
 * the service if that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace Pelnetec.Unified {
 public static class UnifiedInstall {
  /// <summary>
  /// HKLM uninstall key. Existing reads InstallLocation from it, Register writes it, and
  /// UninstallCore deletes it.
  /// </summary>
  public const string RegistryKey="SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelnetecWindows";
  /// <summary>
  /// Root-level files that Install backs up and restores on failure and that UninstallCore deletes.
  /// The Controller folder is handled separately.
  /// </summary>
  public static readonly string[] ExtraFiles=new[]{"UnifiedHostService.exe","unified-files.json","unified-settings.json","unified-key.bin","WindowsSetup.exe"};
  /// <summary>
  /// Captures, at construction, the values and value kinds of two uninstall keys and the bytes of
  /// four shortcut paths, so that Restore can rebuild them after a failed install.
  /// </summary>
  sealed class RegistrationSnapshot {
   /// <summary>
   /// A null entry means the key did not exist, so Restore deletes the key and does not recreate
   /// it.
   /// </summary>
   readonly Dictionary<string,Dictionary<string,object>> values=new Dictionary<string,Dictionary<string,object>>();
   readonly Dictionary<string,Dictionary<string,RegistryValueKind>> kinds=new Dictionary<string,Dictionary<string,RegistryValueKind>>();
   /// <summary>
   /// Keyed by full shortcut path; a null value means no file was there.
   /// </summary>
   readonly Dictionary<string,byte[]> links=new Dictionary<string,byte[]>();
   public RegistrationSnapshot() {
    foreach(string path in new[]{RegistryKey,"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GalroNia"}) {
     using(RegistryKey key=Registry.LocalMachine.OpenSubKey(path)) {
      // Only values are captured, so a key with subkeys could not be restored exactly. The
      // snapshot refuses such a key instead.
      if(key!=null&&key.SubKeyCount!=0)throw new InvalidOperationException("安装登记包含未知子项");
      // DoNotExpandEnvironmentNames keeps expandable strings unexpanded, so writing them back with
      // the stored kind round-trips them unchanged.
      values[path]=key==null?null:key.GetValueNames().ToDictionary(n=>n,n=>key.GetValue(n,null,RegistryValueOptions.DoNotExpandEnvironmentNames));
      kinds[path]=key==null?null:key.GetValueNames().ToDictionary(n=>n,n=>key.GetValueKind(n));
     }
    }
    // Two folders times two names gives four shortcut paths. This covers the three that Register
    // writes plus the desktop browser name.
    foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)})foreach(string name in new[]{"星桥联通.lnk","星桥浏览器.lnk"}) {
     string p=Path.Combine(folder,name);
     LocalProtocol.NoLinks(p);
     // A directory at a shortcut path could be neither read nor overwritten as a file by Restore.
     if(Directory.Exists(p))throw new IOException("快捷方式被目录占用");
     links[p]=File.Exists(p)?File.ReadAllBytes(p):null;
    }
   }
   public void Restore() {
    foreach(var item in values) {
     // The whole key is dropped first, so values added by the install disappear. The false
     // argument tolerates a missing key.
     Registry.LocalMachine.DeleteSubKeyTree(item.Key,false);
     if(item.Value!=null) {
      RegistryKey key=Registry.LocalMachine.CreateSubKey(item.Key);
      try{foreach(var value in item.Value)key.SetValue(value.Key,value.Value,kinds[item.Key][value.Key]);}finally{key.Dispose();}
     }
    }
    foreach(var item in links) {
     // A shortcut created where none existed before is deleted. Otherwise the old bytes are
     // written back.
     if(item.Value==null) {
      if(File.Exists(item.Key))File.Delete(item.Key);
     } else File.WriteAllBytes(item.Key,item.Value);
    }
   }
  }
  /// <summary>
  /// Runs sc.exe with each argument passed through GalroNia.Host.Argument and joined by spaces. It
  /// throws if the process takes longer than 20 seconds (the process is killed) or if the exit code
  /// is nonzero.
  /// </summary>
  public static void Sc(params string[] args) {
   ProcessStartInfo info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),string.Join(" ",args.Select(GalroNia.Host.Argument))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   using(Process p=Process.Start(info)) {
    // Both pipes are drained asynchronously before waiting, so a full output buffer cannot stall
    // sc.exe until the timeout.
    Task<string> o=p.StandardOutput.ReadToEndAsync(),e=p.StandardError.ReadToEndAsync();if(!p.WaitForExit(20000)){p.Kill();throw new InvalidOperationException("服务操作超时");}o.Wait();e.Wait();if(p.ExitCode!=0)throw new InvalidOperationException("服务操作未完成（"+p.ExitCode+"）");
   }
  }
  /// <summary>
  /// Returns whether the service is registered. Any registration whose binary path is not the
  /// quoted root executable plus " --service", or whose account is not LocalSystem, throws, so an
  /// install in another folder is left untouched.
  /// </summary>
  static bool ServiceExists(string root) {
   using(ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT PathName,StartName FROM Win32_Service WHERE Name='PelnetecUnifiedHost'")) {
    int count=0;using(var res=s.Get())foreach(ManagementObject r in res) {count++;if(!string.Equals(Convert.ToString(r["PathName"]),GalroNia.Host.Quote(Path.Combine(root,"UnifiedHostService.exe"))+" --service",StringComparison.OrdinalIgnoreCase)||Convert.ToString(r["StartName"])!="LocalSystem")throw new InvalidOperationException("检测到其他目录的本机服务，已停止以保留原配置");}
    // Zero matches returns false (fresh install), one returns true, and two or more throws.
    if(count>1)throw new InvalidOperationException("本机服务登记异常");return count==1;
   }
  }
  /// <summary>
  /// Does nothing when ServiceExists is false. Otherwise it stops the service and waits up to 60
  /// seconds for Stopped.
  /// </summary>
  static void StopAgent(string root) {
   if(!ServiceExists(root))return;
   using(System.ServiceProcess.ServiceController c=new System.ServiceProcess.ServiceController("PelnetecUnifiedHost")) {
    if(c.Status!=System.ServiceProcess.ServiceControllerStatus.Stopped)c.Stop();c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(60));
   }
  }
  /// <summary>
  /// Assumes the service is registered and waits up to 25 seconds for Running.
  /// </summary>
  static void StartAgent() {
   using(System.ServiceProcess.ServiceController c=new System.ServiceProcess.ServiceController("PelnetecUnifiedHost")) {
    if(c.Status!=System.ServiceProcess.ServiceControllerStatus.Running)c.Start();c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,TimeSpan.FromSeconds(25));
   }
  }
  /// <summary>
  /// A present registry key wins over GalroNia.Host.ExistingDirectory. Its InstallLocation is
  /// checked with NoLinks before it is returned.
  /// </summary>
  public static string Existing() {
   using(RegistryKey k=Registry.LocalMachine.OpenSubKey(RegistryKey)) {
    if(k!=null){string loc=Convert.ToString(k.GetValue("InstallLocation"));LocalProtocol.NoLinks(loc);return loc;}
   }
   return GalroNia.Host.ExistingDirectory();
  }
  /// <summary>
  /// The source manifest maps file names to hashes and must have between 9 and 40 entries. Each key
  /// must be a bare name without a colon, and the file beside it must exist and hash to the listed
  /// value.
  /// </summary>
  static void CheckManifest(string source) {
   Dictionary<string,object> manifest=GalroNia.Host.Read(Path.Combine(source,"unified-files.json"));
   if(manifest.Count<9||manifest.Count>40)throw new InvalidDataException();
   foreach(var e in manifest) {
    if(e.Key!=Path.GetFileName(e.Key)||e.Key.IndexOf(':')>=0||e.Key=="."||e.Key=="..")throw new InvalidDataException();
    string p=Path.Combine(source,e.Key);GalroNia.Host.NoLinks(p);
    if(!File.Exists(p)||GalroNia.Host.Hash(p)!=Convert.ToString(e.Value))throw new InvalidOperationException("Windows安装包校验失败，请重新下载");
   }
  }
  /// <summary>
  /// Opening with FileShare.None fails if any other handle is open. It is used here only as an
  /// in-use probe.
  /// </summary>
  static void CheckControllerFile(string path) {
   try{using(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None)){}}catch(IOException e){throw new InvalidOperationException("文件正在使用，请从托盘退出控制端和浏览器后重试："+Path.GetFileName(path),e);}
  }
  /// <summary>
  /// Depth-first walk with an explicit stack. Any reparse point aborts the walk, and every file
  /// found is probed with CheckControllerFile.
  /// </summary>
  static void CheckControllerLogs(string directory) {
   var stack=new Stack<string>();stack.Push(directory);
   while(stack.Count>0) {
    string current=stack.Pop();LocalProtocol.NoLinks(current);
    foreach(string child in Directory.GetFileSystemEntries(current)) {
     if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("日志目录包含链接，请保留现场后重试");
     LocalProtocol.NoLinks(child);
     if(Directory.Exists(child))stack.Push(child);else CheckControllerFile(child);
    }
   }
  }
  /// <summary>
  /// Validates the existing controller folder before it is moved aside. The folder must hold no
  /// links and a files.json with at least 5 entries including the controller executable. Every
  /// top-level file must be listed there or be files.json itself, and the only subfolder allowed is
  /// log.
  /// </summary>
  static void CheckController(string directory) {
   // No folder means nothing to check, as on a first install.
   if(!Directory.Exists(directory))return;
   LocalProtocol.NoLinks(directory);string[] entries=Directory.GetFileSystemEntries(directory);
   foreach(string e in entries) {
    if((File.GetAttributes(e)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("控制端目录包含链接，请保留现场后重试");
    LocalProtocol.NoLinks(e);
   }
   if(!File.Exists(Path.Combine(directory,"files.json")))throw new InvalidOperationException("控制端目录不是本产品目录");
    Dictionary<string,object> manifest=GalroNia.Host.Read(Path.Combine(directory,"files.json"));
    if(manifest.Count<5||!manifest.ContainsKey("PelnetecController.exe"))throw new InvalidDataException();
    // Each key must be a plain file name with no separator, colon or invalid character, and no
    // trailing space or dot. Each value must be a 64-character hexadecimal string.
    if(manifest.Any(p=> string.IsNullOrEmpty(p.Key)||p.Key=="."||p.Key==".."||p.Key.IndexOfAny(new[]{'/','\\',':'})>=0||p.Key.IndexOfAny(Path.GetInvalidFileNameChars())>=0||p.Key.TrimEnd(' ','.')!=p.Key||!(p.Value is string)||((string)p.Value).Length!=64||!((string)p.Value).All(Uri.IsHexDigit)))throw new InvalidDataException("旧版控制端清单无效");
    HashSet<string> allowed=new HashSet<string>(manifest.Keys,StringComparer.OrdinalIgnoreCase);
    // The case-insensitive set shrinks when keys differ only by case. For example, "A.dll" and
    // "a.dll" give a set count of 1 against a manifest count of 2, so the check throws.
    if(allowed.Count!=manifest.Count)throw new InvalidDataException();
    // files.json is not listed in its own manifest but may be present.
    allowed.Add("files.json");
    foreach(string path in entries) {
     string name=Path.GetFileName(path);
     if(Directory.Exists(path)) {
      if(!name.Equals("log",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("控制端目录包含未知子目录："+name+"，请保留现场后重试");
      CheckControllerLogs(path);
     } else {
      if(!allowed.Contains(name))throw new InvalidOperationException("控制端目录包含未知文件："+name+"，请保留现场后重试");
      CheckControllerFile(path);
     }
    }
  }
  /// <summary>
  /// Extracts 6 to 25 flat, uniquely named entries of at most 15,000,000 bytes each. The extracted
  /// files.json must then list every other file with a matching hash. For example, 10 manifest
  /// entries require exactly 11 files.
  /// </summary>
  static void ExtractController(string zipPath,string target) {
   // ProtectDirectory is applied to the target before any file is written into it.
   Directory.CreateDirectory(target);GalroNia.Host.ProtectDirectory(target,false,false);
   using(ZipArchive z=ZipFile.OpenRead(zipPath)) {
    if(z.Entries.Count<6||z.Entries.Count>25)throw new InvalidDataException();
    HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(ZipArchiveEntry e in z.Entries) {
     // Name differs from FullName for entries inside a zip folder, so any nested entry is
     // rejected.
     if(e.Name!=e.FullName||e.Name=="."||e.Name==".."||e.Name.IndexOf(':')>=0||!names.Add(e.Name)||e.Length>15000000L)throw new InvalidDataException();
     e.ExtractToFile(Path.Combine(target,e.Name));
    }
   }
   Dictionary<string,object> manifest=GalroNia.Host.Read(Path.Combine(target,"files.json"));
   if(manifest.Count+1!=Directory.GetFiles(target).Length)throw new InvalidDataException();
   foreach(var e in manifest)if(e.Key!=Path.GetFileName(e.Key)||e.Key.IndexOf(':')>=0||GalroNia.Host.Hash(Path.Combine(target,e.Key))!=Convert.ToString(e.Value))throw new InvalidDataException();
  }
  /// <summary>
  /// Creates or replaces a shortcut through the WScript.Shell COM object, accessed with dynamic.
  /// </summary>
  static void Shortcut(string path,string executable) {
   if(File.Exists(path)) {
    Type t=Type.GetTypeFromProgID("WScript.Shell");dynamic oldShell=Activator.CreateInstance(t);dynamic old=oldShell.CreateShortcut(path);string oldTarget=Convert.ToString(old.TargetPath);
    // An existing shortcut is replaced only if it already points at this executable or at a
    // PelnetecController folder. Any other shortcut with the same name is left in place and the
    // install stops.
    if(!string.Equals(oldTarget,executable,StringComparison.OrdinalIgnoreCase)&&!oldTarget.EndsWith("\\PelnetecController\\PelnetecController.exe",StringComparison.OrdinalIgnoreCase)&&!oldTarget.EndsWith("\\PelnetecController\\PelnetecBrowser.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("已有同名快捷方式不属于本产品，请保留后重试");
   }
   // CreateShortcut opens or creates the link object, and Save writes all four properties to the
   // path.
   dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(path);link.TargetPath=executable;link.WorkingDirectory=Path.GetDirectoryName(executable);link.IconLocation=executable+",0";link.Description="星桥联通";link.Save();
  }
  /// <summary>
  /// Writes the uninstall entry that points at WindowsSetup.exe --uninstall and removes the other
  /// uninstall key. It then makes three shortcuts; no desktop browser shortcut is created.
  /// </summary>
  static void Register(string root) {
   using(RegistryKey k=Registry.LocalMachine.CreateSubKey(RegistryKey)) {
    k.SetValue("DisplayName","星桥联通 Windows");k.SetValue("Publisher","星桥联通");k.SetValue("DisplayVersion",UnifiedInfo.Version);k.SetValue("InstallLocation",root);k.SetValue("DisplayIcon",Path.Combine(root,"Controller","PelnetecController.exe"));k.SetValue("UninstallString",GalroNia.Host.Quote(Path.Combine(root,"WindowsSetup.exe"))+" --uninstall");k.SetValue("NoModify",1);k.SetValue("NoRepair",1);
   }
   // On failure, RegistrationSnapshot.Restore recreates this key from its captured values.
   Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GalroNia",false);
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"星桥联通.lnk"),Path.Combine(root,"Controller","PelnetecController.exe"));
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"星桥浏览器.lnk"),Path.Combine(root,"Controller","PelnetecBrowser.exe"));
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"星桥联通.lnk"),Path.Combine(root,"Controller","PelnetecController.exe"));
  }
  /// <summary>
  /// Installs or upgrades into root. Source holds the payload, setup is copied as WindowsSetup.exe,
  /// owner is an account SID, and enabled applies only to a fresh install.
  /// </summary>
  public static void Install(string source,string setup,string root,string owner,bool enabled) {
   if(!GalroNia.Host.Admin)throw new InvalidOperationException("安装服务需要管理员权限");
   GalroNia.Host.Platform();
   root=GalroNia.Host.DirectoryPath(root);GalroNia.Host.SafeParents(root);CheckManifest(source);
   // Only SIDs in the S-1-5-21 account range are accepted, so well-known and service SIDs are
   // rejected.
   SecurityIdentifier sid=new SecurityIdentifier(owner);if(!sid.Value.StartsWith("S-1-5-21-"))throw new InvalidDataException();
   bool ownedSetup=false;using(Mutex one=new Mutex(false,"Global\\PelnetecUnifiedSetup")) {
   try {
    // An AbandonedMutexException still grants ownership, so it counts as acquired.
    try{ownedSetup=one.WaitOne(0);}catch(AbandonedMutexException){ownedSetup=true;}
    if(!ownedSetup)throw new InvalidOperationException("另一安装正在进行");
    // An upgrade must use the registered location. A fresh install must use an absent or empty
    // folder.
    string existing=Existing();if(existing!=null&&!string.Equals(existing,root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("升级请使用原安装目录");
    if(existing==null&&Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any())throw new InvalidOperationException("首次安装请选择空目录，现有文件不会被覆盖");
    CheckClosed(root);
    // The service state, settings and service records are read here and read again at 186 once the
    // maintenance mutex is held.
    bool oldAgent=ServiceExists(root);Dictionary<string,object> old=File.Exists(AgentState.Settings(root))?AgentState.Load(root):null;var records=GalroNia.Host.ServiceRecords(root);
    if(old!=null&&LocalProtocol.Text(old,"owner_sid")!=owner)throw new InvalidOperationException("本机安装属于另一 Windows 用户，请由原用户升级");
    // Upgrades keep the stored enabled flag and ignore the argument.
    if(old!=null)enabled=LocalProtocol.Flag(old,"enabled");
    string controller=Path.Combine(root,"Controller");CheckController(controller);
    // The backup folder sits beside root. Its name combines a local timestamp with 8 hex
    // characters from a GUID, so repeated runs do not collide.
    string backup=root+"-unified-backup-"+DateTime.Now.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
    HashSet<string> saved=new HashSet<string>(StringComparer.OrdinalIgnoreCase);Directory.CreateDirectory(backup);GalroNia.Host.ProtectDirectory(backup,false,true);Dictionary<string,FileSecurity> acl=new Dictionary<string,FileSecurity>();
    var registration=new RegistrationSnapshot();
    // These flags record which steps have happened, so the catch block undoes only those.
    bool oldController=false,prepared=false,newController=false,stoppedUpdate=false;
    Mutex control=new Mutex(false,"Global\\GalroNiaMaintenance");
    bool ownedControl=false;
    try {
    try {
     // stoppedUpdate is set before StopAgent, so rollback restarts the old service even if
     // stopping fails partway. The maintenance mutex is awaited for up to 30 seconds, and then
     // ownership and the enabled flag are rechecked from fresh state.
     stoppedUpdate=true;StopAgent(root);try{ownedControl=control.WaitOne(TimeSpan.FromSeconds(30));}catch(AbandonedMutexException){ownedControl=true;}if(!ownedControl)throw new InvalidOperationException("被控服务正在配置，请稍后重试");records=GalroNia.Host.ServiceRecords(root);if(old!=null) {old=AgentState.Load(root);if(LocalProtocol.Text(old,"owner_sid")!=owner)throw new InvalidOperationException("本机安装归属已改变，请重新打开安装包");enabled=LocalProtocol.Flag(old,"enabled");}
     foreach(string name in ExtraFiles) {
      string p=Path.Combine(root,name);LocalProtocol.NoLinks(p);
      // Each copy is verified by hash. The ACL is kept so that a restored file gets its original
      // permissions back.
      if(File.Exists(p)) {acl[name]=File.GetAccessControl(p);File.Copy(p,Path.Combine(backup,name));if(GalroNia.Host.Hash(p)!=GalroNia.Host.Hash(Path.Combine(backup,name)))throw new IOException("备份校验失败");saved.Add(name);}
     }
     if(GalroNia.Host.Pending(root))throw new InvalidOperationException("原被控端有未完成事务，请先恢复");
     // prepared becomes true only after Prepare returns, so rollback calls Abort only when Prepare
     // completed.
     GalroNia.Host.Prepare(root);prepared=true;GalroNia.Host.CopyPayload(source,root);
     // The old controller folder is moved into the backup rather than deleted, so rollback can
     // move it back.
     if(Directory.Exists(controller)) {Directory.Move(controller,Path.Combine(backup,"Controller"));oldController=true;}
     newController=true;ExtractController(Path.Combine(source,"Controller.zip"),controller);
     // The service executable is already present without a matching service registration, so the
     // install stops rather than overwrite it.
     if(!oldAgent&&File.Exists(Path.Combine(root,"UnifiedHostService.exe")))throw new InvalidOperationException("本机配置服务登记缺失，请保留现场后修复");
     File.Copy(Path.Combine(source,"UnifiedHostService.exe"),Path.Combine(root,"UnifiedHostService.exe"),true);File.Copy(Path.Combine(source,"unified-files.json"),Path.Combine(root,"unified-files.json"),true);File.Copy(setup,Path.Combine(root,"WindowsSetup.exe"),true);
     // A fresh install writes schema 1, the owner SID and the enabled flag, then creates a new
     // secret.
     if(old==null){AgentState.Save(root,new Dictionary<string,object>{{"schema",1},{"owner_sid",owner},{"enabled",enabled}});AgentState.NewSecret(root);}
     if(!oldAgent) {
      // sc.exe expects each option name with a trailing "=" followed by its value as a separate
      // argument.
      Sc("create","PelnetecUnifiedHost","binPath=",GalroNia.Host.Quote(Path.Combine(root,"UnifiedHostService.exe"))+" --service","type=","own","start=","auto","obj=","LocalSystem","DisplayName=","星桥联通 本机配置服务");
      Sc("privs","PelnetecUnifiedHost","SeChangeNotifyPrivilege/SeImpersonatePrivilege");
      // The service restarts after 5, 15 and 30 seconds on successive failures, and the failure
      // count resets after 86400 seconds.
      Sc("failure","PelnetecUnifiedHost","reset=","86400","actions=","restart/5000/restart/15000/restart/30000");
     }
     // The callback applies the enabled flag, registers and starts the service. It is passed to
     // GalroNia.Host.Finish rather than run here.
     GalroNia.Host.Finish(root,()=> {
      AgentState.ApplyEnabled(root,enabled);
      Register(root);StartAgent();
     },false);
    } catch {
     try {
      // Errors here are swallowed so that the remaining restore steps still run.
      try {StopAgent(root);if(!oldAgent&&ServiceExists(root))Sc("delete","PelnetecUnifiedHost");}catch{}
      if(newController&&Directory.Exists(controller)) {
       LocalProtocol.NoLinks(controller);
       // The new controller folder is expected to be flat. A subfolder aborts rollback and
       // surfaces the combined failure message.
       foreach(string child in Directory.GetFileSystemEntries(controller)) {LocalProtocol.NoLinks(child);if(Directory.Exists(child))throw new IOException("安装目录出现未知子目录");File.Delete(child);}
       Directory.Delete(controller);
      }
      if(oldController)Directory.Move(Path.Combine(backup,"Controller"),controller);
      // Saved files are copied back with their ACLs. A file that did not exist before is deleted,
      // but only once Prepare has run.
      foreach(string name in ExtraFiles) {
       string p=Path.Combine(root,name);
       if(saved.Contains(name)) {File.Copy(Path.Combine(backup,name),p,true);File.SetAccessControl(p,acl[name]);}
       else if(prepared&&File.Exists(p))File.Delete(p);
      }
      registration.Restore();
      // Each recorded service gets its start mode back: Auto maps to auto, Disabled to disabled,
      // and anything else to demand.
      if(prepared) {GalroNia.Host.Abort(root);foreach(var item in records)Sc("config",Convert.ToString(item["name"]),"start=",Convert.ToString(item["startmode"])=="Auto"?"auto":Convert.ToString(item["startmode"])=="Disabled"?"disabled":"demand");}
      if(stoppedUpdate&&oldAgent)StartAgent();
     } catch {throw new InvalidOperationException("安装未完成，恢复也未完成。请保留安装目录和相邻备份，联系管理员检查。");}
     // After a successful rollback the original exception propagates. A rollback failure replaces
     // it with a single message.
     throw;
    }
    } finally {if(ownedControl)control.ReleaseMutex();control.Dispose();}
   } finally {if(ownedSetup)one.ReleaseMutex();}}
  }
  /// <summary>
  /// Root must equal the registered location. Closed processes, the controller folder and the
  /// settings are all checked before the service is stopped, and any later failure restarts a
  /// service that existed.
  /// </summary>
  public static void Uninstall(string root) {
   if(!GalroNia.Host.Admin)throw new InvalidOperationException("卸载需要管理员权限");root=GalroNia.Host.DirectoryPath(root);
   if(!string.Equals(root,Existing(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("卸载目录不匹配");CheckClosed(root);
   CheckController(Path.Combine(root,"Controller"));AgentState.Load(root);
   bool oldAgent=ServiceExists(root);StopAgent(root);try{GalroNia.Host.Maintenance(()=>UninstallCore(root));}catch{if(oldAgent&&ServiceExists(root))StartAgent();throw;}
  }
  /// <summary>
  /// Repeats the checks from Uninstall because it runs later, inside Maintenance.
  /// </summary>
  static void UninstallCore(string root) {
   if(!GalroNia.Host.Admin)throw new InvalidOperationException("卸载需要管理员权限");root=GalroNia.Host.DirectoryPath(root);
   string existing=Existing();if(!string.Equals(root,existing,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("卸载目录不匹配");
   CheckClosed(root);
   string controller=Path.Combine(root,"Controller");CheckController(controller);
   // The owner SID is read before state removal and is used later to find per-user shortcut
   // folders.
   string owner=LocalProtocol.Text(AgentState.Load(root),"owner_sid");
   StopAgent(root);if(ServiceExists(root))Sc("delete","PelnetecUnifiedHost");
   GalroNia.Host.Uninstall(root);
   if(Directory.Exists(controller)) {
    // When subfolders such as log exist, the folder is moved to a -unified-uninstalled- folder
    // beside root. Only its top-level files are then deleted, so the subfolders survive.
    if(Directory.GetDirectories(controller).Length>0) {
     string p=root+"-unified-uninstalled-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
     Directory.CreateDirectory(p);GalroNia.Host.ProtectDirectory(p,false,true);string archived=Path.Combine(p,"Controller");Directory.Move(controller,archived);foreach(string file in Directory.GetFiles(archived))File.Delete(file);
    } else {foreach(string file in Directory.GetFiles(controller))File.Delete(file);Directory.Delete(controller);}
   }
   foreach(string name in ExtraFiles) {string p=Path.Combine(root,name);LocalProtocol.NoLinks(p);if(File.Exists(p))File.Delete(p);}
   var folders=new List<string>{Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)};
   // The HKEY_USERS subkey for the SID is present only while that profile is loaded. A null key
   // skips the per-user folders.
   using(RegistryKey u=Registry.Users.OpenSubKey(owner+"\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")) {
    if(u!=null)foreach(string name in new[]{"Programs","Desktop"}) {string p=Convert.ToString(u.GetValue(name));if(!string.IsNullOrWhiteSpace(p)&&Path.IsPathRooted(p)) {LocalProtocol.NoLinks(p);folders.Add(p);}}
   }
   // Four names are searched, and a shortcut is deleted only if its target lies inside this
   // install's controller folder.
   foreach(string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))foreach(string name in new[]{"星桥联通.lnk","星桥浏览器.lnk","星桥联通桌面控制端.lnk","星桥轻量浏览器.lnk"}) {
    string p=Path.Combine(folder,name);if(File.Exists(p)) {
     Type t=Type.GetTypeFromProgID("WScript.Shell");dynamic shell=Activator.CreateInstance(t);dynamic link=shell.CreateShortcut(p);string target=Convert.ToString(link.TargetPath);
     // The separator is appended so that a target under, for example, C:\R\ControllerX does not
     // match C:\R\Controller.
     if(target.StartsWith(controller+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))File.Delete(p);
    }
   }
   Registry.LocalMachine.DeleteSubKeyTree(RegistryKey,false);
  }
  /// <summary>
  /// Throws if a controller, browser or host process from this install is running. The current
  /// process is ignored.
  /// </summary>
  public static void CheckClosed(string root) {
   string[] names={"PelnetecController","PelnetecBrowser","UnifiedHostService"};
   foreach(string name in names) foreach(Process p in Process.GetProcessesByName(name)) using(p) {
    if(p.Id==Process.GetCurrentProcess().Id)continue;
    try {
     string file=p.MainModule.FileName;
     // A process counts if it runs from root\Controller or from any folder named
     // PelnetecController.
     bool mine=file.StartsWith(root+"\\Controller\\",StringComparison.OrdinalIgnoreCase)||file.EndsWith("\\PelnetecController\\"+name+".exe",StringComparison.OrdinalIgnoreCase);
     // A host executable in root counts only when it is not the registered service's process. For
     // example, a service PID of 1234 and a process PID of 5678 means the process is blocking.
     // With several result rows, only the last row's comparison decides.
     if(name=="UnifiedHostService"&&string.Equals(file,Path.Combine(root,name+".exe"),StringComparison.OrdinalIgnoreCase)) {
      using(ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Service WHERE Name='PelnetecUnifiedHost'"))using(ManagementObjectCollection res=s.Get()) {bool owned=false;foreach(ManagementObject r in res)owned=Convert.ToInt32(r["ProcessId"])==p.Id;if(!owned)mine=true;}
     }
     if(mine)throw new InvalidOperationException("请先从托盘完全退出星桥控制端、浏览器和本机设置窗口，再安装或卸载；现有连接未被关闭。");
    } catch(System.ComponentModel.Win32Exception) {throw new InvalidOperationException("请先完全退出星桥控制端、浏览器和本机设置窗口，再重试。");}
   }
  }
 }
}
