/*
 * Setup entry point: unless it is already administrator, it relaunches itself elevated with the
 * same arguments, refuses 32-bit Windows, then dispatches on its arguments: --cleanup root pid
 * waits for that process and uninstalls, --uninstall starts a temp copy that does so, no arguments
 * installs after the prerequisites, and anything else returns 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
namespace Pelnetec.Unified {
 /// <summary>
 /// WindowsSetup.exe: installs the controller, host and local service for the current user;
 /// --uninstall (the registered UninstallString) hands over to a temp copy that runs --cleanup.
 /// </summary>
 public static class SetupProgram {
  [STAThread]
  public static int Main(string[] args) {
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try {
    // The unelevated instance returns 0 at once, without waiting for the elevated copy.
    if(!GalroNia.Host.Admin){Process.Start(new ProcessStartInfo(Application.ExecutablePath,string.Join(" ",args.Select(GalroNia.Host.Argument))){UseShellExecute=true,Verb="runas"});return 0;}
    GalroNia.Host.Platform();
    if(args.Length==3&&args[0]=="--cleanup") {
     int pid;if(!int.TryParse(args[2],out pid))return 2;
     // A process that has already exited makes GetProcessById throw ArgumentException, which
     // counts as gone.
     try{using(Process old=Process.GetProcessById(pid))if(!old.WaitForExit(20000))throw new InvalidOperationException("请关闭安装程序后重新卸载。");}catch(ArgumentException){}
     UnifiedInstall.Uninstall(args[1]);
     MessageBox.Show("星桥联通已卸载。历史备份和目录中的其他文件已保留。","卸载完成");
     return 0;
    }
    if(args.Length==1&&args[0]=="--uninstall"){GalroNia.Host.LaunchUninstall(AgentState.Root);return 0;}
    if(args.Length!=0)return 2;
    int code=Prerequisites.EnsureInteractive(AgentState.Root);
    if(code==3010){MessageBox.Show("运行环境已安装，需要重新启动电脑。重启后请再次运行安装包。","星桥联通");return code;}
    if(code!=0)return code;
    string owner;using(WindowsIdentity user=WindowsIdentity.GetCurrent())owner=user.User.Value;
    UnifiedInstall.Install(AgentState.Root,Application.ExecutablePath,UnifiedInstall.Existing()??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"pelnetec"),owner,true);
    MessageBox.Show("星桥联通已安装。","安装完成");
    return 0;
   } catch(Exception error) {
    // Only InvalidOperationException messages are shown as they are; any other failure gets a
    // generic message, and both return 1.
    MessageBox.Show(error is InvalidOperationException?error.Message:"安装未完成，现有软件已保留。请联系管理员检查。","星桥联通",MessageBoxButtons.OK,MessageBoxIcon.Error);
    return 1;
   }
  }
 }
}
