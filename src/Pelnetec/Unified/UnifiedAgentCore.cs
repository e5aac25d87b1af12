/*
 * Exchanges JSON requests and replies with a local Windows service over a named pipe, and answers
 * such requests from files under an installation root. LocalProtocol frames each message as a
 * 4-byte length followed by UTF-8 JSON. Before sending, Call checks that the pipe's server process
 * is the expected installed service. AgentState reads and writes the settings file, a
 * machine-scoped DPAPI key and a device token, checking each path for reparse points first.
 * HandleCore dispatches the status, options, bootstrap and activate commands against that state,
 * and Handle runs it inside GalroNia.Host.Maintenance.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Pelnetec.Unified
{
    public static class LocalProtocol
    {
        public const string Pipe = "PelnetecUnifiedHost.v1", Service = "PelnetecUnifiedHost";
        /// <summary>
        /// Caps a framed message body in bytes, and is also passed to the serializer as its maximum
        /// JSON length.
        /// </summary>
        public const int Maximum = 16384;
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        /// <summary>
        /// Builds a new serializer on each call with the size cap and a nesting depth limit of 8.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = Maximum, RecursionLimit = 8 }; }
        /// <summary>
        /// Returns "" when the key is missing or its value is not a string, so callers can compare
        /// or test Length without null checks.
        /// </summary>
        public static string Text(Dictionary<string, object> d, string key) { object e; return d.TryGetValue(key, out e) && e is string ? (string)e : ""; }
        /// <summary>
        /// Returns true only for a real boolean true; a missing key, a "true" string or a number
        /// all read as false.
        /// </summary>
        public static bool Flag(Dictionary<string, object> d, string key) { object e; return d.TryGetValue(key, out e) && e is bool && (bool)e; }
        public static void NoLinks(string path)
        {
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the root. Any existing component that is a reparse point (symlink or junction)
            // aborts the operation; components that do not exist yet are skipped.
            for (string d = Path.GetFullPath(path); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                if ((Directory.Exists(d) || File.Exists(d)) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("安装路径不能包含链接");
        }
        static void Exact(Stream stream, byte[] bytes)
        {
            int received = 0;
            // A single Read may return fewer bytes than requested, so the loop continues until the
            // buffer is full. A return of 0 means the peer closed the stream mid-frame.
            while (received < bytes.Length) { int read = stream.Read(bytes, received, bytes.Length - received); if (read < 1) throw new EndOfStreamException(); received += read; }
        }
        public static Dictionary<string, object> Read(Stream stream)
        {
            // The prefix is read with BitConverter in host byte order. Write produces it the same
            // way.
            byte[] n = new byte[4]; Exact(stream, n); int size = BitConverter.ToInt32(n, 0);
            // Two bytes is the smallest possible object, "{}". Rejecting oversized or negative
            // lengths here prevents allocating a huge buffer from a corrupt prefix.
            if (size < 2 || size > Maximum) throw new InvalidDataException();
            // The decoder is created with throwOnInvalidBytes, so malformed UTF-8 fails instead of
            // being replaced. A JSON null deserializes to null and is rejected. The raw bytes are
            // zeroed in finally whether or not parsing succeeds.
            byte[] b = new byte[size]; try { Exact(stream, b); Dictionary<string, object> d = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(b)); if (d == null) throw new InvalidDataException(); return d; }
            finally { Array.Clear(b, 0, b.Length); }
        }
        public static void Write(Stream stream, Dictionary<string, object> value) {
            byte[] data = Encoding.UTF8.GetBytes(Json().Serialize(value));
            // The size check happens after encoding, because the byte count can exceed the
            // character count for non-ASCII text. The buffer holding the serialized message is
            // zeroed afterwards.
            try { if (data.Length > Maximum) throw new InvalidDataException(); byte[] n = BitConverter.GetBytes(data.Length); stream.Write(n, 0, 4); stream.Write(data, 0, data.Length); stream.Flush(); }
            finally { Array.Clear(data, 0, data.Length); }
        }
        public static void VerifyServer(NamedPipeClientStream pipe, string root)
        {
            // Asks Windows for the process ID at the server end of the connected pipe. A failed
            // call or a PID of 0 stops the exchange before any data is written.
            NoLinks(root); uint pid; if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid) || pid == 0) throw new IOException("无法验证本机服务");
            // The service query must return exactly one row. That row must have the same PID, be
            // Running as LocalSystem, and have a command line exactly equal, ignoring case, to the
            // quoted executable path plus " --service". For root C:\Program Files\Pelnetec, the
            // expected value is "C:\Program Files\Pelnetec\UnifiedHostService.exe" in quotes,
            // followed by --service.
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT ProcessId,PathName,StartName,State FROM Win32_Service WHERE Name='PelnetecUnifiedHost'"))
            using (ManagementObjectCollection rows = search.Get()) { int i = 0; foreach (ManagementObject row in rows) { i++; if (Convert.ToUInt32(row["ProcessId"]) != pid || Convert.ToString(row["State"]) != "Running" || Convert.ToString(row["StartName"]) != "LocalSystem" || !string.Equals(Convert.ToString(row["PathName"]), "\"" + Path.Combine(root, "UnifiedHostService.exe") + "\" --service", StringComparison.OrdinalIgnoreCase)) throw new IOException("本机服务身份不匹配"); } if (i != 1) throw new IOException("本机服务未安装"); }
        }
        public static async Task<Dictionary<string, object>> Call(string root, Dictionary<string, object> value) {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation)) {
                Task<Dictionary<string, object>> work = Task.Run(() => {
                    // The blocking connect (2.5 s timeout), server check, write and read all run
                    // on a pool thread, so the outer await can apply an overall deadline.
                    pipe.Connect(2500); VerifyServer(pipe, root); Write(pipe, value); return Read(pipe);
                });
                // After 60 s the pipe is disposed, which unblocks the pending read. The worker's
                // resulting exception is awaited and discarded, so it does not go unobserved, and
                // a timeout error is thrown instead.
                if (await Task.WhenAny(work, Task.Delay(60000)) != work) { pipe.Dispose(); try { await work; } catch { } throw new IOException("本机服务暂未响应"); }
                // A reply without "ok": true becomes an InvalidOperationException carrying the
                // service's "message" text, or "" if there is none.
                Dictionary<string, object> reply = await work; if (!Flag(reply, "ok")) throw new InvalidOperationException(Text(reply, "message")); return reply;
            }
        }
    }
    public static class AgentState
    {
        /// <summary>
        /// The executable's directory, with any trailing separator removed.
        /// </summary>
        public static string Root { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); } }
        public static string Settings(string root) { return Path.Combine(root, "unified-settings.json"); }
        public static Dictionary<string, object> Load(string root)
        {
            LocalProtocol.NoLinks(root); string path = Settings(root); LocalProtocol.NoLinks(path);
            // A missing "schema" key throws from the dictionary indexer. The owner SID must begin
            // with the S-1-5-21- prefix used for machine and domain accounts.
            Dictionary<string, object> d = GalroNia.Host.Read(path); if (Convert.ToInt32(d["schema"]) != 1 || !LocalProtocol.Text(d, "owner_sid").StartsWith("S-1-5-21-")) throw new InvalidDataException(); return d;
        }
        public static void Private(string path, byte[] bytes) {
            // The ACL drops inherited entries, makes the Administrators group (S-1-5-32-544) the
            // owner, and grants full control only to LocalSystem (S-1-5-18) and Administrators.
            LocalProtocol.NoLinks(path); FileSecurity security = new FileSecurity(); security.SetAccessRuleProtection(true, false); security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544" }) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, AccessControlType.Allow));
            // A unique name next to the target keeps the temp file on the same volume, so Replace
            // or Move can swap it into place.
            string temp = path + ".new-" + Guid.NewGuid().ToString("N");
            // The data is flushed through to disk before the swap, so the target holds either the
            // old or the new content. The ACL is applied again on the final path after the swap.
            // The finally block removes the temp file if any step before the swap failed.
            try { using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { File.SetAccessControl(temp, security); output.Write(bytes, 0, bytes.Length); output.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); File.SetAccessControl(path, security); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static void Save(string root, Dictionary<string,object> d) { Private(Settings(root), Encoding.UTF8.GetBytes(LocalProtocol.Json().Serialize(d))); }
        /// <summary>
        /// The key file is DPAPI-encrypted at machine scope, and the decrypted key must be exactly
        /// 32 bytes.
        /// </summary>
        public static byte[] Secret(string root) { string path = Path.Combine(root, "unified-key.bin"); LocalProtocol.NoLinks(path); byte[] d = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine); if (d.Length != 32) throw new InvalidDataException(); return d; }
        /// <summary>
        /// Lowercase with no separators; for example, bytes 0xAB 0x01 give "ab01".
        /// </summary>
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The plaintext key is zeroed once the protected blob has been written, or if writing
        /// fails.
        /// </summary>
        public static void NewSecret(string root) { byte[] data = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data); try { Private(Path.Combine(root, "unified-key.bin"), ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine)); } finally { Array.Clear(data,0,data.Length);} }
        /// <summary>
        /// Only the decrypted byte buffer is zeroed; the returned string must first pass
        /// GalroNia.Host.Token.
        /// </summary>
        public static string Token(string root) { string path = Path.Combine(root, "native-identity.bin"); LocalProtocol.NoLinks(path); byte[] d = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine); try { string value = Encoding.UTF8.GetString(d); if (!GalroNia.Host.Token(value)) throw new InvalidDataException(); return value; } finally { Array.Clear(d,0,d.Length); } }
        /// <summary>
        /// An absent config file means "not configured" and yields "".
        /// </summary>
        public static string Device(string root) { string path = Path.Combine(root, "native-config.json"); LocalProtocol.NoLinks(path); return File.Exists(path) ? LocalProtocol.Text(GalroNia.Host.Read(path), "device_uuid") : ""; }
        public static void ApplyEnabled(string root, bool enabled) {
            // When GalroNia.Host.ServiceRecords returns nothing, neither the start type nor the
            // running state is touched.
            List<Dictionary<string, object>> records = GalroNia.Host.ServiceRecords(root); if (records.Count==0) return;
            foreach (string name in new[] { "PcHostBrokerPrototype", "PcHostTransportPrototype" }) UnifiedInstall.Sc(new[] { "config", name, "start=", enabled ? "auto" : "demand" });
            // Enabling starts the broker before the transport, and disabling stops them in reverse
            // order. Each wait gives up after 20 s by throwing, which HandleCore treats as a
            // failed change.
            foreach (string name in enabled ? new[] { "PcHostBrokerPrototype", "PcHostTransportPrototype" } : new[] { "PcHostTransportPrototype", "PcHostBrokerPrototype" }) using (ServiceController service = new ServiceController(name)) { if (enabled) { if (service.Status != ServiceControllerStatus.Running) service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); } else { if (service.Status != ServiceControllerStatus.Stopped) service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); } }
        }
        public static Dictionary<string, object> Handle(string root, Dictionary<string, object> request)
        {
            Dictionary<string, object> result = null;
            // The result is captured through the closure, because the delegate passed to
            // Maintenance has no return value.
            GalroNia.Host.Maintenance(delegate { result = HandleCore(root, request); });
            return result;
        }
        static Dictionary<string, object> HandleCore(string root, Dictionary<string, object> request)
        {
            Dictionary<string, object> d = Load(root); string command = LocalProtocol.Text(request, "command"); string device = Device(root);
            bool enabled = LocalProtocol.Flag(d, "enabled");
            // Every successful reply starts from the current state. "configured" is true exactly
            // when native-config.json supplies a non-empty device UUID.
            Dictionary<string, object> reply = new Dictionary<string, object> { { "ok", true }, { "enabled", enabled }, { "configured", device.Length > 0 }, { "device_uuid", device } };
            if (command == "status") return reply;
            if (command == "options") {
                if (!request.ContainsKey("enabled") || !(request["enabled"] is bool)) throw new InvalidDataException();
                bool requested = (bool)request["enabled"];
                // If applying the services or saving the settings throws, the services are set
                // back to the previously saved state and the original exception is rethrown. The
                // settings file is written only after the services have changed.
                try { ApplyEnabled(root, requested); d["enabled"] = requested; Save(root, d); } catch { ApplyEnabled(root, enabled); throw; }
                reply["enabled"] = requested; return reply;
            }
            // Both status and options answer even when the agent is disabled; every later command
            // requires it enabled.
            if (!enabled) throw new InvalidOperationException("本机被控服务已关闭");
            // The key travels only as its hex form; the raw key bytes are zeroed right away.
            byte[] secret = Secret(root); string key = Hex(secret); Array.Clear(secret,0,secret.Length);
            if (command == "bootstrap") {
                reply["installation_key"] = key; reply["device_name"] = Environment.MachineName; reply["proof"] = "";
                // The proof is an HMAC-SHA256, keyed by the stored device token, over "PCUI1\n" +
                // key + "\n" + device UUID + "\n", written as hex. It stays "" while no device is
                // configured.
                if (device.Length > 0) { byte[] token = Encoding.UTF8.GetBytes(Token(root)); try { using(HMACSHA256 m=new HMACSHA256(token)) reply["proof"] = Hex(m.ComputeHash(Encoding.UTF8.GetBytes("PCUI1\n"+key+"\n"+device+"\n"))); } finally { Array.Clear(token,0,token.Length); } }
                return reply;
            }
            // Any command other than the four handled, or an installation key that differs from
            // the stored one, lands here as invalid data.
            if (command != "activate" || LocalProtocol.Text(request, "installation_key") != key) throw new InvalidDataException();
            string deviceToken = LocalProtocol.Text(request, "device_token"), requestedDevice = LocalProtocol.Text(request, "device_uuid");
            if (!GalroNia.Host.Token(deviceToken) || requestedDevice.Length < 1 || requestedDevice.Length > 128) throw new InvalidDataException();
            // An already configured machine accepts activate only when the UUID and token both
            // match what is stored. It then returns the current reply without changing anything.
            if (device.Length > 0) { if (device != requestedDevice || Token(root) != deviceToken) throw new InvalidOperationException("原设备身份已保留，请在本机重新设置"); return reply; }
            // The token is resolved through GalroNia.Host, and the UUID it reports must equal the
            // requested one before anything is persisted.
            Dictionary<string, object> resolved = GalroNia.Host.Resolve(deviceToken); if (LocalProtocol.Text(resolved, "device_uuid") != requestedDevice) throw new InvalidOperationException("设备身份核验失败");
            GalroNia.Host.Activate(root, deviceToken, resolved); reply["configured"] = true; reply["device_uuid"] = requestedDevice; return reply;
        }
    }
}
