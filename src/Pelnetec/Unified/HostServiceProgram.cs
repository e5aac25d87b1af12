using System;
using System.ServiceProcess;
using System.Windows.Forms;
namespace Pelnetec.Unified {
 /// <summary>
 /// UnifiedHostService.exe: registered as "&lt;root&gt;\UnifiedHostService.exe" --service it runs the
 /// local pipe service; started without arguments it is the settings window.
 /// </summary>
 public static class HostServiceProgram {
  [STAThread]
  public static void Main(string[] args) {
   if(args.Length==1&&args[0]=="--service"){ServiceBase.Run(new EnrollmentService());return;}
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   Application.Run(new LocalSettingsForm(AgentState.Root));
  }
 }
}
