/*
 * Builds the installer's single window. Branding reads one embedded icon resource twice, once as
 * the form icon and once as a 48-pixel logo, and ties their disposal to the form. SetupForm picks
 * the install directory, locking it to an existing Host directory when one is found. With a
 * dedicated device package, it first runs an asynchronous verification and only installs after
 * that succeeds. Verification and installation both run on a worker thread, while the busy flag,
 * disabled controls and a closing guard stop a second operation or a close mid-way.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalroNia {
    public static class Branding {
        /// <summary>Sets the form icon from the embedded icon resource and adds
        /// a large logo picture box at the given position.</summary>
        public static void Apply(Form form, int x, int y) {
            var assembly = typeof(Branding).Assembly;
            // A missing resource throws here, before any control is added. The resource is opened
            // a second time below because this stream is consumed by the 32-pixel icon.
            using var small = assembly.GetManifestResourceStream("PelnetecIcon.ico")
                ?? throw new InvalidOperationException("安装程序品牌图标缺失，请重新下载安装包。");
            using var embedded = new Icon(small, new Size(32, 32));
            // Cloning gives the form its own icon, so disposing embedded at the end of the method
            // leaves form.Icon usable; the Disposed handler frees that clone.
            form.Icon = (Icon)embedded.Clone();
            using var stream = assembly.GetManifestResourceStream("PelnetecIcon.ico");
            using var icon = new Icon(stream, new Size(128, 128));
            // The bitmap outlives the using-scoped icon and is disposed only when the form is
            // disposed.
            var image = icon.ToBitmap();
            var logo = new PictureBox { Name = "BrandLogo", Image = image,
                SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(x, y, 48, 48),
                TabStop = false };
            form.Controls.Add(logo);
            form.Disposed += (s, e) => { image.Dispose(); form.Icon?.Dispose(); };
        }
    }

    /// <summary>Single-page setup wizard.</summary>
    public sealed class SetupForm : Form {
        private readonly TextBox path = new TextBox();
        private readonly Button install = new Button { Text = "确定安装" };
        private readonly Label status = new Label();
        private bool busy;
        public string Installed { get; private set; }
        public SetupForm(TelroBex.DevicePackage package = null) {
            Text = "云桥 Host 安装"; ClientSize = new Size(580, 330);
            Font = new Font("Microsoft YaHei UI", 10f);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Branding.Apply(this, 28, 22);
            var title = new Label { Text = "安装云桥 Host",
                Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
                Bounds = new Rectangle(90, 26, 460, 40) };
            var hint = new Label {
                Text = package == null
                    ? "安装后输入网站“我的设备”中的设备令牌，\n即可让有权限的控制端连接这台电脑。"
                    : "正在核验专属设备，安装时无需输入令牌。",
                Bounds = new Rectangle(28, 78, 520, 55), AutoEllipsis = true
            };
            // A non-null result means an earlier install. The path becomes read-only and browsing
            // is disabled, so an upgrade stays in the original directory.
            var existing = Host.ExistingDirectory();
            path.SetBounds(28, 146, 399, 30); path.Text = existing ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "pelnetec");
            path.ReadOnly = existing != null;
            var browse = new Button { Text = "浏览…", Bounds = new Rectangle(439, 144, 112, 34),
                Enabled = existing == null };
            browse.Click += (s, e) => {
                using var dialog = new FolderBrowserDialog { Description = "请选择安装目录，如 F:\\pelnetec",
                    SelectedPath = path.Text };
                if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
            };
            status.SetBounds(28, 191, 520, 62);
            status.Text = existing == null
                ? "支持本机 NTFS 磁盘；安装目录会受到系统权限保护。"
                : "检测到已安装 Host，将在原目录备份升级并保留设备身份。";
            install.SetBounds(345, 267, 205, 38); install.BackColor = Color.FromArgb(37, 99, 235);
            install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat;
            // Without a package there is nothing to verify, so verified starts true. With a
            // package, install stays disabled until the Shown handler runs verify.
            bool verified = package == null;
            Func<Task> verify = async () => {
                busy = true; install.Enabled = false; browse.Enabled = false; path.Enabled = false;
                status.Text = "正在核验专属设备…";
                try {
                    // The lookup runs off the UI thread. Any exception leaves verified false, so
                    // the next install click retries verification instead of installing.
                    var result = await Task.Run(() => Host.ResolveDedicated(package));
                    hint.Text = "专属设备：" + Convert.ToString(result["device_name"])
                        + "\n设备编号：" + package.DeviceUuid;
                    status.Text = "请确认这是为本机登记的设备，点击确定安装。已有身份会先核对并保留。";
                    verified = true; install.Text = "确定安装";
                } catch (Exception e) {
                    verified = false; install.Text = "重新核验";
                    // Only InvalidOperationException messages are shown verbatim; any other
                    // failure gets a generic message.
                    status.Text = e is InvalidOperationException
                        ? e.Message : "设备核验未完成，请重新下载后重试。";
                } finally {
                    busy = false; install.Enabled = true; path.Enabled = true;
                    // Browse comes back only when no existing directory was found, matching its
                    // initial Enabled state.
                    browse.Enabled = existing == null;
                }
            };
            if (package != null) { install.Enabled = false; Shown += async (s, e) => await verify(); }
            install.Click += async (s, e) => {
                // After a dedicated install, the button text is set to the finish text, so a
                // further click just closes the form.
                if (Installed != null) { Close(); return; }
                if (!verified) { await verify(); return; }
                busy = true; install.Enabled = false; browse.Enabled = false;
                path.Enabled = false;
                status.Text = "正在备份并安装…";
                try {
                    // The normalized directory from DirectoryPath is used for recovery,
                    // installation and the Installed property alike.
                    string selected = Host.DirectoryPath(path.Text);
                    Program.OfferRecovery(selected);
                    await Task.Run(() => {
                        if (package == null) Host.Install(Host.Root, selected);
                        else Host.InstallDedicated(Host.Root, selected, package);
                    });
                    Installed = selected;
                    // A plain install closes with OK. A dedicated install keeps the form open to
                    // show the completion message.
                    if (package == null) { DialogResult = DialogResult.OK; Close(); }
                    else { install.Text = "完成"; status.Text = "已安装并启用此设备，Host 服务已启动。\n可以关闭安装向导，返回网站连接。"; }
                }
                catch (Exception ex) { status.Text = ex is InvalidOperationException
                    ? ex.Message : "安装未完成，请保留现场后联系管理员。"; }
                finally { busy = false; install.Enabled = true; path.Enabled = Installed == null;
                    // Once Installed is set, path and browse stay disabled, so the installed
                    // directory cannot be changed.
                    browse.Enabled = Installed == null && existing == null; }
            };
            // Closing is refused only while an operation is running and nothing has been installed
            // yet.
            FormClosing += (s, e) => { if (busy && Installed == null) e.Cancel = true; };
            Controls.AddRange(new Control[] { title, hint, path, browse, status, install });
            AcceptButton = install;
        }
    }
}
