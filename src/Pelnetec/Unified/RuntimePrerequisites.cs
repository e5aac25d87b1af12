/*
 * Checks the registry for .NET Framework 4.8 and a recent enough WebView2 runtime, and installs
 * whichever is missing. Ensure drives each missing component through Acquire (download with
 * RuntimeDownload.Fetch, then signature and optional hash check), runs the installer silently, and
 * re-reads the registry to confirm the result. EnsureInteractive asks for consent first, then runs
 * Ensure on a worker thread inside RuntimeProgressForm, which shows progress and allows
 * cancelling. The form turns the outcome into an integer code: 0 for done, 3010 for restart
 * needed, 1223 for cancelled and 1 for an error, which is rethrown to the caller. The framework is
 * always handled before WebView2.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pelnetec.Unified {
    public static class Prerequisites {
        /// <summary>
        /// Lower bound for the registry "Release" value; a smaller value, or 0 when it can't be
        /// read, counts as the framework missing.
        /// </summary>
        public const int MinimumFramework = 528040;
        /// <summary>
        /// Lowest accepted WebView2 major version number.
        /// </summary>
        public const int MinimumWebView = 131;
        public const string WebViewKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        /// <summary>
        /// Set just before waiting on an installer and cleared after it exits. If the 15-minute
        /// wait times out, the exception leaves it true.
        /// </summary>
        public static bool InstallationStillRunning { get; private set; }
        /// <summary>
        /// Reads the 64-bit registry view only. A missing key or a non-integer value gives 0, which
        /// always fails the MinimumFramework check.
        /// </summary>
        public static int FrameworkRelease() {
            using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = local.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
                int release;
                return key != null && int.TryParse(Convert.ToString(key.GetValue("Release")), out release) ? release : 0;
            }
        }
        /// <summary>
        /// Tries the 32-bit view, then the 64-bit view, and returns the first version that passes
        /// WebViewReady. Failing that, it returns the last non-empty version seen, so callers can
        /// tell "too old" from "absent" (""). Either way the result fails WebViewReady.
        /// </summary>
        public static string WebViewVersion() {
            var outdated = "";
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = local.OpenSubKey(WebViewKey)) {
                    var version = key == null ? "" : Convert.ToString(key.GetValue("pv"));
                    if (WebViewReady(version)) return version;
                    if (version.Length > 0) outdated = version;
                }
            }
            return outdated;
        }
        /// <summary>
        /// Worked example: "131.0.2903.70" parses with Major 131, so it is ready. "130.9" is not
        /// ready, and "" or "abc" fail to parse and are not ready.
        /// </summary>
        public static bool WebViewReady(string text) {
            Version value;
            return Version.TryParse(text, out value) && value.Major >= MinimumWebView;
        }
        /// <summary>
        /// Re-reads the registry on every call. The two checks are the same ones Ensure uses, so
        /// this text matches what Ensure would install.
        /// </summary>
        public static string Summary() {
            var missing = new List<string>();
            if (FrameworkRelease() < MinimumFramework) missing.Add(".NET Framework 4.8");
            if (!WebViewReady(WebViewVersion())) missing.Add("WebView2");
            if (missing.Count == 0) return "运行环境已就绪，无需额外下载。";
            return "缺少 " + string.Join("、", missing) + "。安装时会先征求同意，再从微软下载安装。";
        }
        /// <summary>
        /// Returns null when nothing is missing. EnsureInteractive treats null as "skip the dialog
        /// and return 0".
        /// </summary>
        public static string ConsentText() {
            var missing = new List<string>();
            if (FrameworkRelease() < MinimumFramework) missing.Add("• .NET Framework 4.8（约 116 MB）");
            if (!WebViewReady(WebViewVersion())) missing.Add("• WebView2（约 281 MB，以微软当前版本为准）");
            if (missing.Count == 0) return null;
            return "此电脑需要补齐以下运行环境：\n\n" + string.Join("\n", missing) + "\n\n是否现在从微软下载并安装？已有的组件会跳过。\n选择“否”将退出本次安装，保留现有软件。\n网络不便时，可在下载页面选择离线完整版。";
        }
        static void Verify(string path, string expected) { RuntimeDownload.VerifyMicrosoft(path, expected); }
        /// <summary>
        /// Waits at most 15 minutes. On timeout it throws without killing the installer, and
        /// InstallationStillRunning stays true. The working directory is the installer's own
        /// folder.
        /// </summary>
        static int Run(string path, string arguments) {
            using (var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path) })) {
                if (process == null) throw new InvalidOperationException("无法启动运行库安装程序。");
                InstallationStillRunning = true;
                if (!process.WaitForExit(15 * 60 * 1000)) throw new InvalidOperationException("运行库安装仍在进行，请等待 Windows 完成安装后重试。");
                InstallationStillRunning = false;
                return process.ExitCode;
            }
        }
        /// <summary>
        /// Exit codes that the callers treat as success with a restart pending.
        /// </summary>
        public static bool NeedsRestart(int code) { return code == 3010 || code == 1641; }
        /// <summary>
        /// Downloads to source\name, then verifies the file. Cancellation is checked between steps,
        /// so a cancel request during verification takes effect before the installer is run.
        /// </summary>
        static string Acquire(string source, string name, string url, string hash, Action<string, int, bool> report, CancellationToken cancel) {
            var file = Path.Combine(source, name);
            cancel.ThrowIfCancellationRequested();
            // Prefixes every progress message with the component label, chosen by the file name.
            // Any name other than dotnet48.exe is labelled WebView2.
            Action<string, int, bool> step = (text, percent, canCancel) => report(name == "dotnet48.exe" ? ".NET Framework 4.8：" + text : "WebView2：" + text, percent, canCancel);
            step("正在连接微软下载服务…", -1, true);
            RuntimeDownload.Fetch(url, file, step, cancel);
            cancel.ThrowIfCancellationRequested();
            step("正在验证微软数字签名…", -1, true);
            Verify(file, hash);
            cancel.ThrowIfCancellationRequested();
            return file;
        }
        public static bool Ensure(string source) { return Ensure(source, (text, percent, canCancel) => { }, CancellationToken.None); }
        /// <summary>
        /// Returns false as soon as an installer reports a restart, so WebView2 is not attempted
        /// until a later run. Returns true when both components are confirmed present.
        /// </summary>
        public static bool Ensure(string source, Action<string, int, bool> report, CancellationToken cancel) {
            if (FrameworkRelease() < MinimumFramework) {
                var path = Acquire(source, "dotnet48.exe", RuntimeDownload.FrameworkUrl, UnifiedInfo.FrameworkSha256, report, cancel);
                // The false third argument disables the cancel button, because a running installer
                // is not cancellable. The token is checked once more before launch.
                report("正在安装 .NET Framework 4.8，请等待 Windows 完成操作…", -1, false);
                cancel.ThrowIfCancellationRequested();
                var code = Run(path, "/q /norestart");
                if (NeedsRestart(code)) return false;
                // A zero exit code alone is not trusted. The registry must also show the new
                // release, otherwise the install counts as failed.
                if (code != 0 || FrameworkRelease() < MinimumFramework) throw new InvalidOperationException(".NET Framework 4.8 安装未完成（代码 " + code + "），请完成 Windows 更新后重试。");
            }
            if (!WebViewReady(WebViewVersion())) {
                // No expected hash is given for WebView2, so VerifyMicrosoft checks only its
                // Authenticode signature and publisher.
                var path = Acquire(source, "webview2-x64.exe", RuntimeDownload.WebViewUrl, null, report, cancel);
                report("正在安装 WebView2，请等待 Windows 完成操作…", -1, false);
                cancel.ThrowIfCancellationRequested();
                var code = Run(path, "/silent /install");
                if (NeedsRestart(code)) return false;
                if (code != 0 || !WebViewReady(WebViewVersion())) throw new InvalidOperationException("WebView2 安装未完成（代码 " + code + "），请检查系统安装策略后重试。");
            }
            return true;
        }
        /// <summary>
        /// Returns 0 when nothing is needed and 1223 when the user declines (No is the default
        /// button). Otherwise it returns the form's Result. A worker exception stored in form.Error
        /// is rethrown here on the calling thread.
        /// </summary>
        public static int EnsureInteractive(string source) {
            var consent = ConsentText();
            if (consent == null) return 0;
            if (MessageBox.Show(consent, "示例软件 · 安装所需运行环境", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1223;
            using (var form = new RuntimeProgressForm(source)) {
                form.ShowDialog();
                if (form.Error != null) throw form.Error;
                return form.Result;
            }
        }
    }
    public sealed class RuntimeProgressForm : Form {
        readonly Label status = new Label { Bounds = new Rectangle(24, 24, 500, 68) };
        readonly ProgressBar progress = new ProgressBar { Bounds = new Rectangle(24, 104, 500, 24) };
        readonly Button cancel = new Button { Text = "取消下载", Bounds = new Rectangle(394, 148, 130, 34) };
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set only in the worker's finally block. Until then, FormClosing refuses every close.
        /// </summary>
        bool done;
        bool canCancel = true;
        /// <summary>
        /// Defaults to the cancelled code, so the form reports cancellation unless the worker
        /// records another outcome.
        /// </summary>
        public int Result = 1223;
        public Exception Error;
        public RuntimeProgressForm(string source) {
            Text = "示例软件 · 运行环境"; ClientSize = new Size(548, 206);
            Font = new Font("Microsoft YaHei UI", 10f); AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { status, progress, cancel });
            cancel.Click += (s, e) => { cancellation.Cancel(); cancel.Enabled = false; status.Text = "正在取消下载…"; };
            // Closing the window while downloading requests cancellation instead of closing.
            // During installation (canCancel false) the close is just refused.
            FormClosing += (s, e) => { if (!done) { e.Cancel = true; if (canCancel) { cancellation.Cancel(); cancel.Enabled = false; } } };
            Shown += async (s, e) => {
                // Called from the worker thread, so UI updates are marshalled through Invoke. A
                // negative percent switches the bar to marquee, and other values are clamped to
                // 0–100.
                Action<string, int, bool> report = (text, percent, allowCancel) => Invoke((Action)(() => {
                    canCancel = allowCancel; cancel.Enabled = allowCancel && !cancellation.IsCancellationRequested;
                    cancel.Text = allowCancel ? "取消下载" : "正在安装…";
                    status.Text = text; progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                    if (percent >= 0) progress.Value = Math.Min(100, Math.Max(0, percent));
                }));
                // An OperationCanceledException from any Acquire check, or from an aborted
                // request, maps to 1223. Close runs after done is set, so FormClosing lets it
                // through.
                try { Result = await Task.Run(() => Prerequisites.Ensure(source, report, cancellation.Token) ? 0 : 3010); }
                catch (OperationCanceledException) { Result = 1223; }
                catch (Exception caught) { Error = caught; Result = 1; }
                finally { done = true; Close(); }
            };
        }
        /// <summary>
        /// The token source is disposed with the form, after ShowDialog has returned.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) cancellation.Dispose();
            base.Dispose(disposing);
        }
    }
    public static class RuntimeDownload {
        public const string FrameworkUrl = "https://go.microsoft.com/fwlink/?linkid=2088631";
        public const string WebViewUrl = "https://go.microsoft.com/fwlink/?linkid=2124701";
        /// <summary>
        /// Upper limit on the declared total size of one download, in bytes. Larger or non-positive
        /// totals are rejected.
        /// </summary>
        const long MaximumBytes = 800L * 1000 * 1000;
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr Subject; }
        /// <summary>
        /// Laid out field for field as the WinVerifyTrust data structure; Size must hold its
        /// marshalled size.
        /// </summary>
        struct TrustData { public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UI; public uint Revocation; public uint Choice; public IntPtr File; public uint State; public IntPtr StateData; public IntPtr Url; public uint Flags; public uint Context; }
        /// <summary>
        /// Applied to the first URL and to every redirect target, so a redirect can't switch to
        /// plain HTTP or embed credentials.
        /// </summary>
        static void CheckUrl(Uri url) { if (url.Scheme != "https" || url.UserInfo.Length != 0) throw new InvalidOperationException("运行库下载地址无效，请重试或使用离线安装包。"); }
        /// <summary>
        /// Downloads into a ".partial" file beside the target and renames it only after the full
        /// body has arrived, so the target path never holds a truncated installer; an installer left
        /// there by an earlier run is replaced. Up to four attempts are made; each one resumes from the
        /// bytes already on disk.
        /// </summary>
        public static void Fetch(string url, string path, Action<string, int, bool> report, CancellationToken cancel) {
            // The same partial FileStream is kept across all attempts, so a retry resumes from
            // file.Length.
            GalroNia.Host.NoLinks(path);
            var partial = path + ".partial"; GalroNia.Host.NoLinks(partial);
            // Adds TLS 1.2 to the process-wide enabled protocols without removing any others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try {
                using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var watch = Stopwatch.StartNew(); bool success = false;
                    for (int attempt = 0; attempt < 4 && !success; attempt++) {
                        cancel.ThrowIfCancellationRequested();
                        var current = new Uri(url);
                        try {
                            // Redirects are followed by hand so each hop passes CheckUrl. Up to 9
                            // requests per attempt are allowed, counting the first.
                            for (int redirect = 0; ; redirect++) {
                                if (redirect > 8) throw new InvalidDataException();
                                CheckUrl(current);
                                var request = (HttpWebRequest)WebRequest.Create(current);
                                request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "PELNETEC-Windows-Setup";
                                if (file.Length > 0) request.AddRange(file.Length);
                                // Aborting the request on cancel makes a blocked GetResponse or
                                // Read throw. The catch block then turns that into
                                // OperationCanceledException.
                                using (var registration = cancel.Register(() => request.Abort()))
                                using (var response = (HttpWebResponse)request.GetResponse()) {
                                    var status = (int)response.StatusCode;
                                    // A relative Location header is resolved against the current
                                    // URL.
                                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) { current = new Uri(current, response.Headers["Location"]); continue; }
                                    long total;
                                    // A full response restarts the file from zero, even if earlier
                                    // bytes exist.
                                    if (status == 200) { file.SetLength(0); file.Position = 0; total = response.ContentLength; }
                                    else if (status == 206) {
                                        var m = Regex.Match(response.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                                        long start, end;
                                        // Worked example: with 1000 bytes on disk, "bytes
                                        // 1000-4999/5000" gives start 1000, end 4999 and total
                                        // 5000, and ContentLength must be 4000. Any mismatch
                                        // aborts without retry.
                                        if (!m.Success || !long.TryParse(m.Groups[1].Value, out start) || !long.TryParse(m.Groups[2].Value, out end) || !long.TryParse(m.Groups[3].Value, out total) || start != file.Length || end != total - 1 || response.ContentLength != end - start + 1) throw new InvalidDataException();
                                    } else throw new InvalidDataException();
                                    if (total < 1 || total > MaximumBytes) throw new InvalidDataException();
                                    using (var stream = response.GetResponseStream()) {
                                        var buffer = new byte[65536]; long reported = -1;
                                        while (true) {
                                            cancel.ThrowIfCancellationRequested();
                                            // The 30-minute limit is measured from the first
                                            // attempt, across all retries. It is not a
                                            // WebException or IOException, so it is rethrown
                                            // rather than retried.
                                            if (watch.Elapsed.TotalMinutes > 30) throw new InvalidOperationException("运行库下载超时，请检查网络后重试，或使用离线安装包。");
                                            var count = stream.Read(buffer, 0, buffer.Length); if (count == 0) break;
                                            // Rejects bodies longer than the declared total before
                                            // writing them.
                                            if (file.Length + count > total) throw new InvalidDataException();
                                            file.Write(buffer, 0, count);
                                            // Progress is reported at most every 250 ms, but
                                            // always at completion. For example, 50 MB of 200 MB
                                            // reports "47.7 / 190.7 MB" and 25 percent.
                                            if (watch.ElapsedMilliseconds - reported < 250 && file.Length != total) continue;
                                            reported = watch.ElapsedMilliseconds;
                                            report(string.Format("{0:F1} / {1:F1} MB", file.Length / 1048576.0, total / 1048576.0), (int)(file.Length * 100 / total), true);
                                        }
                                    }
                                    // A short body raises IOException, which the catch retries
                                    // with a Range request.
                                    if (file.Length != total) throw new IOException("Incomplete download");
                                    success = true; break;
                                }
                            }
                        } catch (Exception caught) {
                            cancel.ThrowIfCancellationRequested();
                            if (caught is InvalidDataException) throw new InvalidOperationException("微软运行库下载内容不完整或响应异常，请重试或使用离线安装包。");
                            if (!(caught is WebException || caught is IOException)) throw;
                            if (attempt == 3) throw new InvalidOperationException("无法完成微软运行库下载，请检查网络、代理或企业下载限制后重试，也可使用离线安装包。");
                            report("连接中断，正在重新连接…", -1, true);
                            // Pauses one second before retrying; WaitOne returns early and throws
                            // if cancellation arrives during the pause.
                            if (cancel.WaitHandle.WaitOne(1000)) cancel.ThrowIfCancellationRequested();
                        }
                    }
                }
                // Only a complete download reaches this point. Afterwards the partial file no
                // longer exists, so the finally block only removes leftovers from failed runs.
                cancel.ThrowIfCancellationRequested(); File.Delete(path); File.Move(partial, path);
            } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        public static void VerifyMicrosoft(string path, string expectedHash) {
            GalroNia.Host.NoLinks(path);
            if (!File.Exists(path)) throw new InvalidOperationException("运行库文件缺失，请重新下载安装。");
            // The hash is compared only when one is supplied. Signature and publisher checks
            // always run.
            if (!string.IsNullOrEmpty(expectedHash) && GalroNia.Host.Hash(path) != expectedHash) throw new InvalidOperationException("微软运行库文件校验失败，已停止安装，请重试。");
            var fileInfo = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            // Asks WinVerifyTrust for a file check with no UI. State 1 verifies, and the finally
            // block repeats the call with state 2 to release the state data it kept.
            var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UI = 2, Choice = 1, File = filePtr, State = 1, Flags = 0x80 };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            try {
                Marshal.StructureToPtr(fileInfo, filePtr, false);
                if (WinVerifyTrust(new System.IntPtr(-1), ref action, ref data) != 0) throw new InvalidOperationException("微软运行库数字签名验证失败，请检查系统时间与网络后重试。");
                // The regex needs the exact component "O=Microsoft Corporation", bounded by commas
                // or the ends of the subject, so a longer organisation name does not match.
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) {
                    if (!Regex.IsMatch(certificate.Subject, @"(?:^|,\s*)O=Microsoft Corporation(?:,|$)")) throw new InvalidOperationException("运行库发布者不是 Microsoft Corporation，已停止安装。");
                }
            } finally { data.State = 2; WinVerifyTrust(new System.IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(filePtr, typeof(TrustFile)); Marshal.FreeHGlobal(filePtr); }
        }
    }
}
