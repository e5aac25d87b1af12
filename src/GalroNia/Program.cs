/*
 * Entry point that relaunches itself elevated when Host.Admin is false, then dispatches on the
 * argument list. A three-argument cleanup waits for an earlier process before uninstalling, and
 * two-argument maintenance verbs map onto Host calls. A setup mode can be seeded from a device
 * package file, and a particular executable name launches uninstall. With no arguments it opens a
 * single-instance manager window. Any exception ends in one error box and exit code 1, with
 * InvalidOperationException messages shown as-is; unaccepted argument lists return 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelnetec.Unified;
using TelroBex;

namespace GalroNia {
    public static class Program {
        /// <summary>
        /// Does nothing unless Host.Pending reports for root. Declining throws, which Main turns
        /// into an error box, so the manager window never opens over an unfinished install.
        /// </summary>
        public static void OfferRecovery(string root) {
            if (!Host.Pending(root)) return;
            if (MessageBox.Show("检测到上次安装或配置未完成。是否先校验备份并恢复上次安装前的状态？\n\n恢复成功后可重新安装或配置；请保留相邻的历史备份。", "恢复未完成的安装", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) throw new InvalidOperationException("已保留未完成的安装与备份，请恢复后再继续。");
            Host.Recover(root);
        }

        [STAThread]
        public static int Main(string[] args) {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (!Host.Admin) {
                    // Each argument passes through Host.Argument before being joined with spaces,
                    // so the elevated copy receives the same list; this instance returns 0 without
                    // waiting for it.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args.Select(Host.Argument))) { UseShellExecute = true, Verb = "runas" });
                    return 0;
                }
                Host.Platform();
                if (args.Length == 3 && args[0] == "--cleanup") {
                    // args[1] is the path handed to Uninstall and args[2] a process id; a
                    // non-numeric id returns 2 without uninstalling.
                    int pid; if (!int.TryParse(args[2], out pid)) return 2;
                    try {
                        // Waits up to 20 seconds for that process, then throws if it is still
                        // running. GetProcessById throws ArgumentException when no such process
                        // exists, which is swallowed so uninstall proceeds at once.
                        using (Process old = Process.GetProcessById(pid)) if (!old.WaitForExit(20000)) throw new InvalidOperationException("请关闭被控端设置窗口后重新卸载。");
                    } catch (ArgumentException) {}
                    Host.Uninstall(args[1]);
                    MessageBox.Show("星桥远控 Host 已卸载。历史备份和目录中的其他文件已保留。", "卸载完成");
                    return 0;
                }
                // The verbs are distinct strings, so exactly one of the calls below runs.
                if (args.Length == 2 && new[] { "--prepare", "--finish", "--abort", "--uninstall" }.Contains(args[0])) {
                    if (!Host.Admin) throw new InvalidOperationException("此操作需要管理员权限。");
                    if (args[0] == "--prepare") Host.Prepare(args[1]);
                    if (args[0] == "--finish") Host.Finish(args[1], null, true);
                    if (args[0] == "--abort") Host.Abort(args[1]);
                    if (args[0] == "--uninstall") Host.Uninstall(args[1]);
                    return 0;
                }
                if (args.Length == 1 && (args[0] == "--setup" || args[0] == "--setup-device")) {
                    DevicePackage package = null;
                    try {
                        if (args[0] == "--setup-device") {
                            // Host.NoLinks is applied to the package path before
                            // DevicePackage.Load reads it.
                            string path = Path.Combine(Host.Root, "device-package.json"); Host.NoLinks(path); package = DevicePackage.Load(path);
                        }
                        using (SetupForm setup = new SetupForm(package)) {
                            Application.Run(setup);
                            // HostManager.exe is started only for plain setup, and only when the
                            // form reports an install directory.
                            if (package == null && setup.Installed != null) Process.Start(new ProcessStartInfo(Path.Combine(setup.Installed, "HostManager.exe")) { UseShellExecute = true });
                        }
                    } finally { if (package != null) package.Clear(); }
                    return 0;
                }
                if (args.Length != 0) return 2;
                if (Path.GetFileName(Application.ExecutablePath) == "卸载.exe") {
                    Host.LaunchUninstall(Host.Root);
                    return 0;
                }
                bool first;
                // The global mutex is held for as long as the manager window runs; first is false
                // when another process already owns it.
                using (Mutex mutex = new Mutex(true, "Global\\GalroNiaManager", out first)) {
                    if (!first) { MessageBox.Show("被控端设置已经打开。"); return 0; }
                    // A declined recovery throws here, so neither VerifyCore nor the window runs.
                    OfferRecovery(Host.Root); Host.VerifyCore(Host.Root);
                    Application.Run(new ManagerForm());
                }
                return 0;
            } catch (Exception error) {
                MessageBox.Show(error is InvalidOperationException ? error.Message : "操作未完成，现有设备配置已保留。请联系管理员检查。", "星桥远控 Host", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
