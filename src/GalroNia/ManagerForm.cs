/*
 * Builds a fixed-size dialog that takes a device token, checks it with Host.Token, and resolves it
 * on a worker thread through Host.Resolve. It then asks the user to confirm the returned device
 * name and UUID before passing the token and identity to Host.Activate. The busy flag is state
 * shared across the form: while a run is in flight it blocks the complete button and window
 * closing. The finally block in Configure is the only place that clears it and re-enables the
 * controls. The token box is cleared after every attempt and when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelnetec.Unified;

namespace GalroNia {
    public sealed class ManagerForm : Form {
        private readonly TextBox token;
        private readonly Label status;
        private readonly Button submit;
        private readonly Button complete;
        /// <summary>
        /// Set only inside Configure, from after token validation until its finally block, so
        /// awaited background work cannot outlive the form.
        /// </summary>
        private bool busy;
        public ManagerForm() {
            token = new TextBox { UseSystemPasswordChar = true, MaxLength = 64 };
            status = new Label { AutoSize = false };
            submit = new Button { Text = "核验并启用此设备" };
            complete = new Button { Text = "完成" };
            Text = "星桥远控 · 被控端设置"; ClientSize = new Size(570, 410); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10F); AutoScaleMode = AutoScaleMode.Dpi; Branding.Apply(this, 30, 22);
            Label title = new Label { Text = "连接这台电脑", Font = new Font(Font.FontFamily, 17F, System.Drawing.FontStyle.Bold), Bounds = new System.Drawing.Rectangle(92, 26, 448, 36) };
            Label hint = new Label { Text = "在网站“我的设备”中复制这台电脑的设备令牌，\n粘贴到下方并启用。令牌仅用于对应的这台电脑。", Bounds = new System.Drawing.Rectangle(30, 74, 510, 53) };
            token.SetBounds(30, 145, 510, 32);
            CheckBox show = new CheckBox { Text = "显示令牌", Bounds = new System.Drawing.Rectangle(30, 187, 145, 28) };
            show.CheckedChanged += delegate { token.UseSystemPasswordChar = !show.Checked; };
            submit.SetBounds(335, 184, 205, 37); submit.BackColor = System.Drawing.Color.FromArgb(37, 99, 235); submit.ForeColor = System.Drawing.Color.White; submit.FlatStyle = FlatStyle.Flat;
            status.SetBounds(30, 238, 510, 90);
            // Ignores clicks while busy; Escape also lands here through CancelButton below, so it
            // obeys the same guard.
            complete.SetBounds(415, 348, 125, 37); complete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; complete.Click += delegate { if (!busy) Close(); };
            // AcceptButton makes Enter start Configure, and CancelButton maps Escape to the
            // complete button.
            Controls.AddRange(new Control[] { title, hint, token, show, submit, status, complete }); AcceptButton = submit; CancelButton = complete;
            // Shows the stored device_uuid when native-config.json exists under Host.Root. Any
            // failure reading or indexing that file falls back to a generic message instead of
            // stopping the form from opening.
            try { string pending = Path.Combine(Host.Root, "native-config.json"); status.Text = File.Exists(pending) ? "已配置设备：" + Convert.ToString(Host.Read(pending)["device_uuid"]) + "\n升级已保留原身份，无需再次输入。只有更换身份时才需填写。" : "尚未配置设备。输入令牌后启用远程连接。"; } catch { status.Text = "设备配置需要检查，请核对令牌后重新配置。"; }
            submit.Click += async delegate { await Configure(); };
            // Cancels the close while busy; otherwise wipes the token text before the form goes
            // away.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; return; } token.Clear(); };
        }

        private async Task Configure() {
            string value = token.Text.Trim();
            // A rejected token returns before busy is set, so there is no control state to
            // restore.
            if (!Host.Token(value)) { MessageBox.Show(this, "请粘贴完整的 64 位设备令牌。", Text); return; }
            // Controls are disabled before the first await, so a second click or Enter cannot
            // start a concurrent run.
            busy = true; submit.Enabled = false; token.Enabled = false; complete.Enabled = false; status.Text = "正在核验设备…";
            try {
                // The await resumes on the form's thread, so the control updates that follow run
                // there.
                Dictionary<string, object> identity = await Task.Run<Dictionary<string, object>>(delegate { return Host.Resolve(value); });
                string name = Convert.ToString(identity["device_name"]) + "（" + Convert.ToString(identity["device_uuid"]) + "）";
                // Declining returns early, but the finally block still clears the token and
                // re-enables the controls.
                if (MessageBox.Show(this, "将这台电脑配置为：\n" + name + "\n\n请确认这就是网站中为这台电脑登记的设备。", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { status.Text = "已取消，原配置保持不变。"; return; }
                status.Text = "正在保存配置并启动 Host…"; await Task.Run(delegate { Host.Activate(Host.Root, value, identity); }); status.Text = "已启用设备：" + name + "\nHost 服务已启动。请回到网站连接并确认画面及键鼠控制。";
            } catch (Exception error) {
                // Only InvalidOperationException messages reach the user verbatim; every other
                // exception type is replaced by the generic text.
                status.Text = error is InvalidOperationException ? error.Message : "配置未完成，请保留安装目录并联系管理员检查。";
            } finally { token.Clear(); value = null; busy = false; submit.Enabled = true; token.Enabled = true; complete.Enabled = true; }
        }
    }
}
