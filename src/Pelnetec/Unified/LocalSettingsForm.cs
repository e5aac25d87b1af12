/*
 * Shows a fixed dialog that reads the local service's status through LocalProtocol.Call when first
 * shown. On save, it sends the checkbox state back as an options command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace Pelnetec.Unified{public sealed class LocalSettingsForm:Form{private readonly CheckBox enabled=new CheckBox{Text="启用被控服务，开机自动上线",AutoSize=true};
 private readonly Label status=new Label{AutoSize=false};private readonly Button save=new Button{Text="保存"};private readonly string root;
 public LocalSettingsForm(string directory){root=directory;Text="星桥远控 · 本机服务";ClientSize=new Size(580,300);Font=new Font("Microsoft YaHei UI",10);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
  GalroNia.Branding.Apply(this,26,20);
  Label title=new Label{Text="本机被控服务",Font=new Font(Font.FontFamily,18,FontStyle.Bold),Bounds=new Rectangle(88,24,450,40)};
  // Save stays disabled until the status call succeeds, so options are never sent to a service
  // that could not be reached.
  enabled.SetBounds(28,92,520,32);status.SetBounds(28,138,520,80);save.SetBounds(426,238,125,36);Controls.AddRange(new Control[]{title,enabled,status,save});save.Enabled=false;
  // The status text depends on configured: a registered device shows its device_uuid, and an
  // unregistered one gets a first-login hint.
  Shown+=async(s,e)=>{try{var state=await LocalProtocol.Call(root,new Dictionary<string,object>{{"command","status"}});enabled.Checked=LocalProtocol.Flag(state,"enabled");status.Text=LocalProtocol.Flag(state,"configured")?"设备："+LocalProtocol.Text(state,"device_uuid")+"\n网页的无人值守设置仍决定是否允许远控。":"首次登录账号后自动登记本机。\n关闭控制端窗口或退出账号不会停止已授权的后台服务。";save.Enabled=true;}catch{status.Text="无法连接本机服务，请重新运行 Windows安装包修复。";}};
  // Only the messages of InvalidOperationException are shown as they are. The finally block
  // re-enables the button whether or not the call succeeded.
  save.Click+=async(s,e)=>{save.Enabled=false;try{await LocalProtocol.Call(root,new Dictionary<string,object>{{"command","options"},{"enabled",enabled.Checked}});status.Text=enabled.Checked?"已开启；未登记的电脑请返回控制端登录账号。":"已关闭本机被控服务。";}catch(Exception ex){status.Text=ex is InvalidOperationException?ex.Message:"保存失败，请检查本机服务。";}finally{save.Enabled=true;}};}}}
