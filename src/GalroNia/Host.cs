using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelnetec.Unified;

namespace GalroNia
{
    /// <summary>
    /// The host root: payload, device identity, the two native host services and the transaction
    /// journal that lets an unfinished install be rolled back from its backup.
    /// </summary>
    public static class Host
    {
        public const string RegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GalroNia";
        /// <summary>Service name -> executable in the root; started in this order, stopped in reverse.</summary>
        static readonly Dictionary<string, string> Services = new Dictionary<string, string> { { "PcHostBrokerPrototype", "PcHostBroker.exe" }, { "PcHostTransportPrototype", "PcHostTransport.exe" } };
        static readonly string[] Payload = { "HostManager.exe", "卸载.exe", "PcHostBroker.exe", "PcHostTransport.exe", "host-settings.json" };
        /// <summary>Every file the host owns in its root; other files there are never touched.</summary>
        static readonly string[] Files = Payload.Concat(new[] { "host-files.json", "native-config.json", "native-identity.bin" }).ToArray();
        [ThreadStatic] static int held;
        public static string Root { get { return AgentState.Root; } }
        public static bool Admin { get { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }
        /// <summary>
        /// Quotes one argument so CommandLineToArgvW gives it back unchanged: backslashes double only
        /// before a quote or the closing quote.
        /// </summary>
        public static string Argument(string s)
        {
            if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return s;
            StringBuilder b = new StringBuilder("\"");
            for (int i = 0; i <= s.Length; i++) {
                int slashes = 0; while (i < s.Length && s[i] == '\\') { slashes++; i++; }
                if (i == s.Length) b.Append('\\', slashes * 2); else if (s[i] == '"') b.Append('\\', slashes * 2 + 1).Append('"'); else b.Append('\\', slashes).Append(s[i]);
            }
            return b.Append('"').ToString();
        }
        public static string Quote(string path) { return "\"" + path + "\""; }
        public static void Platform() { if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("仅支持 64 位 Windows"); }
        public static void NoLinks(string path) { LocalProtocol.NoLinks(path); }
        public static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(path)) return AgentState.Hex(sha.ComputeHash(input)); }
        /// <summary>
        /// Strict UTF-8 JSON object of at most LocalProtocol.Maximum bytes; "null" is refused so
        /// callers always get a dictionary.
        /// </summary>
        static Dictionary<string, object> Parse(byte[] bytes)
        {
            if (bytes.Length < 2 || bytes.Length > LocalProtocol.Maximum) throw new InvalidDataException();
            Dictionary<string, object> d = LocalProtocol.Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(bytes)); if (d == null) throw new InvalidDataException(); return d;
        }
        public static Dictionary<string, object> Read(string path) { NoLinks(path); if (new FileInfo(path).Length > LocalProtocol.Maximum) throw new InvalidDataException(); return Parse(File.ReadAllBytes(path)); }
        public static bool Token(string value) { return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"); }
        public static string DirectoryPath(string path)
        {
            // Network shares (\\server\share) and drive-relative paths such as "C:foo" are refused;
            // the drive root itself is refused so the install always gets its own folder.
            string p = (path ?? "").Trim();
            if (p.Length == 0 || !Path.IsPathRooted(p) || p.Replace('/', '\\').StartsWith("\\\\") || Path.GetPathRoot(p).TrimEnd('\\', '/') == Path.GetPathRoot(p)) throw new InvalidOperationException("请选择本机磁盘上的完整目录路径");
            string full = Path.GetFullPath(p); if (full == Path.GetPathRoot(full)) throw new InvalidOperationException("不能直接安装到磁盘根目录，请选择或新建一个文件夹");
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        public static void SafeParents(string root) { NoLinks(root); if (new DriveInfo(Path.GetPathRoot(root)).DriveType != DriveType.Fixed) throw new InvalidOperationException("仅支持安装到本机固定磁盘"); }
        static void Icacls(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "icacls.exe"), string.Join(" ", args.Select(Argument))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info)) { Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync(); if (!p.WaitForExit(20000)) { p.Kill(); throw new InvalidOperationException("权限设置超时"); } o.Wait(); e.Wait(); if (p.ExitCode != 0) throw new InvalidOperationException("目录权限设置未完成（" + p.ExitCode + "）"); }
        }
        /// <summary>
        /// SYSTEM and Administrators get full control inherited by everything below, Users read and
        /// execute unless hidden, and Administrators own the folder.
        /// </summary>
        public static void ProtectDirectory(string path, bool inherit, bool hidden)
        {
            NoLinks(path);
            List<string> args = new List<string> { path, inherit ? "/inheritance:e" : "/inheritance:r", "/grant:r", "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F" };
            if (!hidden) args.Add("*S-1-5-32-545:(OI)(CI)RX");
            Icacls(args.ToArray()); Icacls(path, "/setowner", "*S-1-5-32-544");
        }
        public static string ExistingDirectory()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegistryKey)) {
                string loc = k == null ? null : k.GetValue("InstallLocation") as string;
                if (string.IsNullOrEmpty(loc)) return null; NoLinks(loc); return loc;
            }
        }
        public static List<Dictionary<string, object>> ServiceRecords(string root)
        {
            List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name,PathName,StartMode,State FROM Win32_Service WHERE Name='PcHostBrokerPrototype' OR Name='PcHostTransportPrototype'"))
            using (ManagementObjectCollection rows = s.Get()) foreach (ManagementObject r in rows) {
                // A host service that runs another directory's binary belongs to another install and
                // is never reused or changed.
                string name = Convert.ToString(r["Name"]);
                if (!string.Equals(Convert.ToString(r["PathName"]), Quote(Path.Combine(root, Services[name])), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("检测到其他目录的 Host 服务，已停止以保留原配置");
                records.Add(new Dictionary<string, object> { { "name", name }, { "startmode", Convert.ToString(r["StartMode"]) }, { "state", Convert.ToString(r["State"]) } });
            }
            return records;
        }
        static void Switch(string root, bool start)
        {
            HashSet<string> present = new HashSet<string>(ServiceRecords(root).Select(r => (string)r["name"]));
            foreach (string name in start ? Services.Keys : Services.Keys.Reverse()) if (present.Contains(name)) using (ServiceController service = new ServiceController(name)) {
                if (start) { if (service.Status != ServiceControllerStatus.Running) service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); }
                else { if (service.Status != ServiceControllerStatus.Stopped) service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
            }
        }
        /// <summary>
        /// One maintenance at a time across processes; a thread that already holds it runs nested
        /// calls directly.
        /// </summary>
        public static void Maintenance(Action action)
        {
            if (held > 0) { action(); return; }
            using (Mutex mutex = new Mutex(false, "Global\\GalroNiaMaintenance")) {
                bool owned; try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new InvalidOperationException("被控服务正在配置，请稍后重试");
                held++; try { action(); } finally { held--; mutex.ReleaseMutex(); }
            }
        }
        static string Journal(string root) { return Path.Combine(root, "host-pending.json"); }
        public static bool Pending(string root) { return File.Exists(Journal(root)); }
        /// <summary>
        /// Backs up the host files into a protected sibling folder and writes the journal last, so
        /// a journal always names a complete, verified backup.
        /// </summary>
        public static void Prepare(string root)
        {
            if (Pending(root)) throw new InvalidOperationException("上次安装未完成，请先恢复后再继续");
            if (!Directory.Exists(root)) { Directory.CreateDirectory(root); ProtectDirectory(root, false, false); }
            Switch(root, false);
            string backup = root + "-host-backup-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(backup); ProtectDirectory(backup, false, true);
            Dictionary<string, object> files = new Dictionary<string, object>();
            foreach (string name in Files) {
                string p = Path.Combine(root, name); NoLinks(p); if (!File.Exists(p)) continue;
                File.Copy(p, Path.Combine(backup, name)); string hash = Hash(p); if (Hash(Path.Combine(backup, name)) != hash) throw new IOException("备份校验失败"); files[name] = hash;
            }
            Save(Journal(root), new Dictionary<string, object> { { "backup", backup }, { "files", files }, { "services", ServiceRecords(root).Select(r => r["name"]).ToArray() } });
        }
        /// <summary>Every manifest entry is a payload name whose file in the folder has the listed hash.</summary>
        static Dictionary<string, object> Manifest(string folder, string message)
        {
            Dictionary<string, object> manifest = Read(Path.Combine(folder, "host-files.json"));
            foreach (var e in manifest) {
                if (!Payload.Contains(e.Key)) throw new InvalidDataException();
                string p = Path.Combine(folder, e.Key); NoLinks(p);
                if (!File.Exists(p) || Hash(p) != Convert.ToString(e.Value)) throw new InvalidOperationException(message);
            }
            return manifest;
        }
        public static void CopyPayload(string source, string root)
        {
            foreach (string name in Manifest(source, "安装包校验失败，请重新下载").Keys) { NoLinks(Path.Combine(root, name)); File.Copy(Path.Combine(source, name), Path.Combine(root, name), true); }
            File.Copy(Path.Combine(source, "host-files.json"), Path.Combine(root, "host-files.json"), true);
        }
        public static void VerifyCore(string root) { Manifest(root, "Host 文件不完整或已被修改，请重新运行安装程序修复"); }
        static void Register(string root)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegistryKey)) {
                k.SetValue("InstallLocation", root); k.SetValue("DisplayName", "星桥远控 Host"); k.SetValue("DisplayVersion", UnifiedInfo.Version); k.SetValue("UninstallString", Quote(Path.Combine(root, "卸载.exe")));
            }
        }
        /// <summary>
        /// Creates the missing host services, runs the caller's step, and for a standalone host
        /// registers it and starts the services; the journal is deleted last.
        /// </summary>
        public static void Finish(string root, Action action, bool standalone)
        {
            if (!Pending(root)) throw new InvalidOperationException("没有未完成的安装");
            VerifyCore(root);
            HashSet<string> present = new HashSet<string>(ServiceRecords(root).Select(r => (string)r["name"]));
            foreach (var service in Services) if (!present.Contains(service.Key)) UnifiedInstall.Sc("create", service.Key, "binPath=", Quote(Path.Combine(root, service.Value)), "type=", "own", "start=", "demand", "obj=", "LocalSystem");
            if (action != null) action();
            if (standalone) { Register(root); foreach (string name in Services.Keys) UnifiedInstall.Sc("config", name, "start=", "auto"); Switch(root, true); }
            File.Delete(Journal(root));
        }
        /// <summary>
        /// Puts back what the journal recorded: every backup is verified before anything changes,
        /// services created since are deleted, files added since are removed. The backup stays.
        /// </summary>
        public static void Abort(string root)
        {
            Dictionary<string, object> journal = Read(Journal(root)); string backup = LocalProtocol.Text(journal, "backup");
            Dictionary<string, object> files = (Dictionary<string, object>)journal["files"]; ArrayList services = (ArrayList)journal["services"];
            NoLinks(backup);
            foreach (var e in files) if (!Files.Contains(e.Key) || Hash(Path.Combine(backup, e.Key)) != Convert.ToString(e.Value)) throw new InvalidOperationException("备份校验失败，未做任何更改。请保留安装目录和相邻备份，联系管理员检查。");
            Switch(root, false);
            foreach (var record in ServiceRecords(root)) if (!services.Contains(record["name"])) UnifiedInstall.Sc("delete", (string)record["name"]);
            foreach (string name in Files) {
                string p = Path.Combine(root, name); NoLinks(p);
                if (files.ContainsKey(name)) File.Copy(Path.Combine(backup, name), p, true); else if (File.Exists(p)) File.Delete(p);
            }
            File.Delete(Journal(root));
        }
        public static void Recover(string root) { Maintenance(() => Abort(root)); }
        public static void Install(string source, string root)
        {
            if (!Admin) throw new InvalidOperationException("安装需要管理员权限");
            Platform(); root = DirectoryPath(root); SafeParents(root);
            string existing = ExistingDirectory(); if (existing != null && !string.Equals(existing, root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("升级请使用原安装目录");
            // A first install never writes into a folder that already has content.
            if (existing == null && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new InvalidOperationException("首次安装请选择空目录，现有文件不会被覆盖");
            Maintenance(() => {
                Directory.CreateDirectory(root); ProtectDirectory(root, false, false); Prepare(root);
                try { CopyPayload(source, root); Finish(root, null, true); }
                catch {
                    try { Abort(root); } catch { throw new InvalidOperationException("安装未完成，恢复也未完成。请保留安装目录和相邻备份，联系管理员检查。"); }
                    throw;
                }
            });
        }
        /// <summary>
        /// The package's device is checked with the website first; an identity already bound in the
        /// existing install must be that device and is kept as it is.
        /// </summary>
        public static void InstallDedicated(string source, string root, TelroBex.DevicePackage package)
        {
            Dictionary<string, object> identity = ResolveDedicated(package); root = DirectoryPath(root);
            string bound = AgentState.Device(root); if (bound.Length > 0 && bound != package.DeviceUuid) throw new InvalidOperationException("本机已绑定其他设备，原身份已保留。请使用该设备的专属安装包");
            Install(source, root);
            if (bound.Length == 0) Activate(root, package.Token, identity);
        }
        public static Dictionary<string, object> Resolve(string token)
        {
            string api = LocalProtocol.Text(Read(Path.Combine(Root, "host-settings.json")), "device_api");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(api); request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            byte[] body = Encoding.UTF8.GetBytes(LocalProtocol.Json().Serialize(new Dictionary<string, object> { { "device_token", token } }));
            Dictionary<string, object> device;
            try {
                using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (BinaryReader reader = new BinaryReader(response.GetResponseStream())) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
                    device = Parse(reader.ReadBytes(LocalProtocol.Maximum + 1));
                }
            } catch (WebException e) {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null && (int)response.StatusCode >= 400 && (int)response.StatusCode < 500) throw new InvalidOperationException("设备令牌无效或已停用，请在网站“我的设备”中重新复制这台电脑的令牌。");
                throw new InvalidOperationException("无法连接设备服务，请检查网络后重试。");
            } finally { Array.Clear(body, 0, body.Length); }
            string uuid = LocalProtocol.Text(device, "device_uuid");
            if (uuid.Length < 1 || Encoding.UTF8.GetByteCount(uuid) > 128 || LocalProtocol.Text(device, "device_name").Length < 1) throw new InvalidOperationException("设备服务返回的设备信息无效，请稍后重试。");
            return device;
        }
        public static Dictionary<string, object> ResolveDedicated(TelroBex.DevicePackage package)
        {
            Dictionary<string, object> device = Resolve(package.Token);
            if (LocalProtocol.Text(device, "device_uuid") != package.DeviceUuid) throw new InvalidOperationException("专属安装包与网站登记的设备不一致，请重新下载。");
            return device;
        }
        /// <summary>
        /// Writes through a temp file that is restricted first when private, then swapped in, so the
        /// file is never seen half written or readable by Users.
        /// </summary>
        static void Replace(string path, byte[] bytes, bool restricted)
        {
            NoLinks(path); string temp = path + ".new-" + Guid.NewGuid().ToString("N");
            try {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (restricted) Icacls(temp, "/inheritance:r", "/grant:r", "*S-1-5-18:F", "*S-1-5-32-544:F"); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        static void Save(string path, Dictionary<string, object> value) { Replace(path, Encoding.UTF8.GetBytes(LocalProtocol.Json().Serialize(value)), false); }
        /// <summary>
        /// Binds the device: the token protected for this machine, the identity beside it, then the
        /// host services restarted so they pick both up.
        /// </summary>
        public static void Activate(string root, string token, Dictionary<string, object> identity)
        {
            Maintenance(() => {
                if (!Token(token)) throw new InvalidDataException();
                byte[] data = Encoding.UTF8.GetBytes(token);
                try { Replace(Path.Combine(root, "native-identity.bin"), ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine), true); } finally { Array.Clear(data, 0, data.Length); }
                Save(Path.Combine(root, "native-config.json"), new Dictionary<string, object> { { "device_uuid", LocalProtocol.Text(identity, "device_uuid") }, { "device_name", LocalProtocol.Text(identity, "device_name") } });
                Switch(root, false); Switch(root, true);
            });
        }
        /// <summary>Removes the services, the host's own files and its uninstall entry; other files and backups stay.</summary>
        public static void Uninstall(string root)
        {
            if (!Admin) throw new InvalidOperationException("卸载需要管理员权限"); root = DirectoryPath(root);
            Maintenance(() => {
                if (Pending(root)) throw new InvalidOperationException("上次安装未完成，请先恢复后再卸载");
                Switch(root, false); foreach (var record in ServiceRecords(root)) UnifiedInstall.Sc("delete", (string)record["name"]);
                foreach (string name in Files) { string p = Path.Combine(root, name); NoLinks(p); if (File.Exists(p)) File.Delete(p); }
                Registry.LocalMachine.DeleteSubKeyTree(RegistryKey, false);
            });
        }
        /// <summary>
        /// The running program cannot delete itself, so a copy in a new temp folder finishes the
        /// uninstall once this process has exited.
        /// </summary>
        public static void LaunchUninstall(string root)
        {
            string folder = Path.Combine(Path.GetTempPath(), "GalroNia-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, Path.GetFileName(Application.ExecutablePath)); File.Copy(Application.ExecutablePath, copy);
            Process.Start(new ProcessStartInfo(copy, string.Join(" ", new[] { "--cleanup", root, Process.GetCurrentProcess().Id.ToString() }.Select(Argument))) { UseShellExecute = true });
        }
    }
}
