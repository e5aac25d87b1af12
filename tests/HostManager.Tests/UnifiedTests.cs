/*
 * Tests the unified side: the local service's request handler and its length-prefixed frames, the
 * settings window when no service answers, runtime detection from registry values, the installer
 * download, unified install and uninstall, and the device package in its file and attached forms.
 * The helpers write the settings file, build requests from key/value pairs, and set or remove the
 * runtime registry values. The runtime keys are machine-wide, so each test records which of them
 * existed when it was created, and Dispose deletes only the ones it added. The install tests check
 * that a refusal or a failure leaves no folder content, service or uninstall entry behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalroNia;
using Microsoft.Win32;
using Pelnetec.Unified;
using TelroBex;
using Xunit;

/// <summary>Jobs 7–12: the local service's handler, the settings window, the unified install and uninstall, the runtimes and the device package.</summary>
public class UnifiedTests : HostTest {
    const string Owner = "S-1-5-21-1004336348-1177238915-682003330-1001";
    static readonly string[] RuntimeKeys = { "SOFTWARE\\Microsoft\\NET Framework Setup", "SOFTWARE\\Microsoft\\EdgeUpdate" };
    /// <summary>
    /// Captured when the test object is created, before any test body runs, so that Dispose can
    /// tell pre-existing keys from ones this test made.
    /// </summary>
    readonly bool[] runtimeKeysExisted = RuntimeKeys.Select(k => Registry.LocalMachine.OpenSubKey(k) != null).ToArray();

    public override void Dispose() {
        for (int i = 0; i < RuntimeKeys.Length; i++) if (!runtimeKeysExisted[i]) Registry.LocalMachine.DeleteSubKeyTree(RuntimeKeys[i], false);
        base.Dispose();
    }

    /// <summary>
    /// Writes a schema 1 settings file for the fixed owner SID, with enabled set as asked. Calling
    /// it again overwrites the file, which the activation test uses to switch the service off.
    /// </summary>
    void Settings(bool enabled) { Directory.CreateDirectory(Root); File.WriteAllText(AgentState.Settings(Root), "{\"schema\": 1, \"owner_sid\": \"" + Owner + "\", \"enabled\": " + (enabled ? "true" : "false") + "}"); }
    /// <summary>
    /// The pairs alternate key and value, so ("a", "1", "b", "2") adds a=1 and b=2. An odd count
    /// would index past the end.
    /// </summary>
    Dictionary<string, object> Handle(string command, params string[] pairs) {
        Dictionary<string, object> request = new Dictionary<string, object> { { "command", command } };
        for (int i = 0; i < pairs.Length; i += 2) request[pairs[i]] = pairs[i + 1];
        return AgentState.Handle(Root, request);
    }
    /// <summary>
    /// Passing null removes the value and anything else sets it, so each test can fake installed or
    /// missing runtimes.
    /// </summary>
    static void Runtimes(object release, string webView) {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full")) { if (release == null) k.DeleteValue("Release", false); else k.SetValue("Release", release); }
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Prerequisites.WebViewKey)) { if (webView == null) k.DeleteValue("pv", false); else k.SetValue("pv", webView); }
    }

    [Fact]
    public void LocalServiceReportsBootstrapsAndActivatesTheDevice() {
        // The key file holds 32 bytes, 1 to 32, protected with DPAPI for the machine. The
        // installation key is their hex form.
        Settings(true); byte[] secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(Root, "unified-key.bin"), ProtectedData.Protect(secret, null, DataProtectionScope.LocalMachine));
        string key = AgentState.Hex(secret);
        Assert.Equal(false, Handle("status")["configured"]);
        // Before activation, bootstrap gives the key with an empty proof, and status reports
        // configured false.
        Assert.Equal(key, Handle("bootstrap")["installation_key"]); Assert.Equal("", Handle("bootstrap")["proof"]);
        // An installation key other than the stored one fails with InvalidDataException. A right
        // key with a uuid that does not belong to Token1 fails verification instead.
        Assert.Throws<InvalidDataException>(() => Handle("activate", "installation_key", new string('0', 64), "device_token", Token1, "device_uuid", Uuid1));
        Assert.Contains("核验失败", Assert.Throws<InvalidOperationException>(() => Handle("activate", "installation_key", key, "device_token", Token1, "device_uuid", Uuid2)).Message);
        var reply = Handle("activate", "installation_key", key, "device_token", Token1, "device_uuid", Uuid1);
        Assert.Equal(true, reply["configured"]); Assert.Equal(Uuid1, AgentState.Device(Root)); Assert.Equal(Token1, AgentState.Token(Root));
        // After activation, the proof is the hex HMAC-SHA256 keyed with the token's UTF-8 bytes
        // over "PCUI1\n", the key, a newline, the uuid and a final newline.
        using (HMACSHA256 mac = new HMACSHA256(Encoding.UTF8.GetBytes(Token1))) Assert.Equal(AgentState.Hex(mac.ComputeHash(Encoding.UTF8.GetBytes("PCUI1\n" + key + "\n" + Uuid1 + "\n"))), Handle("bootstrap")["proof"]);
        // A second activation for another device is refused, and the first binding is kept.
        Assert.Contains("原设备身份已保留", Assert.Throws<InvalidOperationException>(() => Handle("activate", "installation_key", key, "device_token", Token2, "device_uuid", Uuid2)).Message);
        // With the service switched off, status still reports the bound device, but bootstrap is
        // refused.
        Settings(false);
        Assert.Equal(Uuid1, Handle("status")["device_uuid"]);
        Assert.Contains("已关闭", Assert.Throws<InvalidOperationException>(() => Handle("bootstrap")).Message);
    }

    [Fact]
    public void LocalProtocolFramesRoundTripAndRefuseBadLengths() {
        MemoryStream stream = new MemoryStream();
        // Writing then reading from position 0 must give back the same command and boolean.
        LocalProtocol.Write(stream, new Dictionary<string, object> { { "command", "status" }, { "enabled", true } });
        stream.Position = 0; var read = LocalProtocol.Read(stream);
        Assert.Equal("status", read["command"]); Assert.Equal(true, read["enabled"]);
        // Each frame is a 4-byte length followed by that many bytes. A length of 1, or one past
        // Maximum, must give InvalidDataException.
        foreach (int size in new[] { 1, LocalProtocol.Maximum + 1 }) Assert.Throws<InvalidDataException>(() => LocalProtocol.Read(new MemoryStream(BitConverter.GetBytes(size).Concat(new byte[size]).ToArray())));
        // A "null" body has a valid length but is not an object, so it must be refused.
        Assert.ThrowsAny<Exception>(() => LocalProtocol.Read(new MemoryStream(BitConverter.GetBytes(4).Concat(Encoding.UTF8.GetBytes("null")).ToArray())));
        // The header claims 10 bytes but only 2 follow, so Read must hit end of stream instead of
        // parsing a short body.
        Assert.Throws<EndOfStreamException>(() => LocalProtocol.Read(new MemoryStream(BitConverter.GetBytes(10).Concat(Encoding.UTF8.GetBytes("{}")).ToArray())));
    }

    [Fact]
    public void SettingsWindowSaysWhenTheServiceCannotBeReached() {
        // No local service runs during tests, so the window's second label should report that it
        // cannot connect, and its only button stays disabled.
        using (LocalSettingsForm form = new LocalSettingsForm(Root)) {
            form.Show(); Label status = form.Controls.OfType<Label>().ElementAt(1);
            // Pumps window messages every 20 ms until the message appears, giving up after 60
            // seconds.
            for (DateTime end = DateTime.Now.AddSeconds(60); !status.Text.Contains("无法连接本机服务") && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
            Assert.Contains("无法连接本机服务", status.Text);
            Assert.False(form.Controls.OfType<Button>().Single().Enabled);
        }
    }

    [Fact]
    public void RuntimesFoundInTheRegistryNeedNoConsentAndMissingOnesAreNamed() {
        // Release 528040 with WebView2 131 counts as ready: no consent text is needed, and
        // EnsureInteractive returns 0.
        Runtimes(528040, "131.0.2903.70");
        Assert.Null(Prerequisites.ConsentText()); Assert.Contains("已就绪", Prerequisites.Summary()); Assert.Equal(0, Prerequisites.EnsureInteractive(Root));
        // Release 461808 with WebView2 130, or both values absent, must make both runtimes named
        // in the consent text and the summary.
        foreach (var missing in new[] { new object[] { 461808, "130.0.2849.80" }, new object[] { null, null } }) {
            Runtimes(missing[0], (string)missing[1]);
            Assert.Contains(".NET Framework 4.8", Prerequisites.ConsentText()); Assert.Contains("WebView2", Prerequisites.ConsentText());
            Assert.Contains(".NET Framework 4.8、WebView2", Prerequisites.Summary());
        }
        // Release 533320 with no WebView2 leaves only WebView2 named.
        Runtimes(533320, null);
        Assert.DoesNotContain(".NET", Prerequisites.ConsentText()); Assert.Contains("WebView2", Prerequisites.ConsentText());
    }

    [Fact]
    public void WebViewVersionAndRestartRules() {
        Assert.True(Prerequisites.WebViewReady("131.0.0.0")); Assert.True(Prerequisites.WebViewReady("140.1"));
        foreach (string version in new[] { "130.9.9.9", "", null, "new", "131" }) Assert.False(Prerequisites.WebViewReady(version));
        // Exit codes 3010 and 1641 must ask for a restart, while 0 and 1603 must not.
        Assert.True(Prerequisites.NeedsRestart(3010)); Assert.True(Prerequisites.NeedsRestart(1641));
        Assert.False(Prerequisites.NeedsRestart(0)); Assert.False(Prerequisites.NeedsRestart(1603));
    }

    [Fact]
    public void RuntimeDownloadReplacesAnInstallerLeftByAnEarlierRun() {
        string path = Path.Combine(Directory.CreateDirectory(Root).FullName, "dotnet48.exe"); File.WriteAllText(path, "left by an earlier run");
        // (byte)i wraps past 255, so the 1,000-byte body repeats 0 to 255.
        byte[] body = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        // A one-request HTTPS server on this machine, with the self-signed certificate beside the tests.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        Task server = Task.Run(() => {
            using (TcpClient client = listener.AcceptTcpClient()) using (SslStream stream = new SslStream(client.GetStream())) {
                // Loads the self-signed certificate with an empty password, asks for no client
                // certificate, allows TLS 1.2 only and skips revocation checks.
                stream.AuthenticateAsServer(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), ""), false, SslProtocols.Tls12, false);
                // Reads the request until the blank line that ends its headers, then sends a fixed
                // 200 reply whose Content-Length matches the body.
                StreamReader reader = new StreamReader(stream); while (reader.ReadLine().Length > 0) { }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
            }
        });
        // The certificate is self-signed, so validation is switched off here. The callback is
        // process-wide, which is why the finally block resets it.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        try { RuntimeDownload.Fetch("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/dotnet48.exe", path, (text, percent, canCancel) => { }, CancellationToken.None); server.Wait(); }
        finally { ServicePointManager.ServerCertificateValidationCallback = null; listener.Stop(); }
        // The earlier file must be fully replaced by the body, and no .partial file may be left
        // beside it.
        Assert.Equal(body, File.ReadAllBytes(path)); Assert.False(File.Exists(path + ".partial"));
    }

    [Fact]
    public void UnifiedInstallRefusesAShortManifestBeforeChangingAnything() {
        string source = Root + "-source"; Directory.CreateDirectory(source);
        // The manifest names only UnifiedHostService.exe, and Install must refuse it before
        // creating Root or an uninstall entry.
        File.WriteAllText(Path.Combine(source, "unified-files.json"), "{\"UnifiedHostService.exe\": \"" + new string('0', 64) + "\"}");
        Assert.Throws<InvalidDataException>(() => UnifiedInstall.Install(source, Path.Combine(source, "WindowsSetup.exe"), Root, Owner, true));
        Assert.False(Directory.Exists(Root)); Assert.Null(UnifiedInstall.Existing());
    }

    [Fact]
    public void UnifiedInstallFromTheSetupPackageStopsAtTheSettingsAclAndRollsBack() {
        // The setup package's folder is taken from the test assembly's "SetupPackage" metadata
        // attribute.
        string package = typeof(UnifiedTests).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "SetupPackage").Value;
        Exception error = Record.Exception(() => UnifiedInstall.Install(package, Path.Combine(package, "WindowsSetup.exe"), Root, Owner, true));
        // Past the manifest, the payload copy and the controller extraction, Mono cannot set the settings file's ACL.
        Assert.IsType<PlatformNotSupportedException>(error); Assert.Contains("AgentState.Save", error.StackTrace);
        // GetFileSystemEntries would throw on a missing folder, so the rollback must leave Root
        // present but empty. It must also remove the unified service, the host services and the
        // entry.
        Assert.Empty(Directory.GetFileSystemEntries(Root));
        Assert.Null(Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PelnetecUnifiedHost")); Assert.Empty(Host.ServiceRecords(Root));
        Assert.Null(UnifiedInstall.Existing());
    }

    [Fact]
    public void UnifiedUninstallRemovesServiceHostControllerAndEntry() {
        // Removing the host's own uninstall entry leaves only the unified entry that points at
        // Root.
        Host.Install(Host.Root, Root); Registry.LocalMachine.DeleteSubKeyTree(Host.RegistryKey);
        using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UnifiedInstall.RegistryKey)) entry.SetValue("InstallLocation", Root);
        Settings(true);
        foreach (string name in new[] { "UnifiedHostService.exe", "unified-files.json", "unified-key.bin", "WindowsSetup.exe", "notes.txt" }) File.WriteAllText(Path.Combine(Root, name), name);
        string controller = Path.Combine(Root, "Controller"); Directory.CreateDirectory(controller);
        string[] files = { "PelnetecController.exe", "PelnetecBrowser.exe", "WebView2Loader.dll", "controller.json", "icon.ico" };
        foreach (string name in files) File.WriteAllText(Path.Combine(controller, name), name);
        // Lists each controller file in files.json with a 64-character hash.
        File.WriteAllText(Path.Combine(controller, "files.json"), "{" + string.Join(", ", files.Select(n => "\"" + n + "\": \"" + new string('a', 64) + "\"")) + "}");
        // Registers the unified service the way install would, with the quoted service executable
        // followed by --service.
        UnifiedInstall.Sc("create", "PelnetecUnifiedHost", "binPath=", Host.Quote(Path.Combine(Root, "UnifiedHostService.exe")) + " --service", "type=", "own", "start=", "auto", "obj=", "LocalSystem");
        UnifiedInstall.Uninstall(Root);
        // Everything unified and host-related is removed, and only the user's notes.txt remains.
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(Root).Select(Path.GetFileName));
        Assert.Null(Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PelnetecUnifiedHost")); Assert.Empty(Host.ServiceRecords(Root));
        Assert.Null(UnifiedInstall.Existing());
    }

    [Fact]
    public void DevicePackageLoadsOnlyTheExactSchema() {
        Directory.CreateDirectory(Root); string path = Path.Combine(Root, "device-package.json");
        // Leaves the closing brace off so that callers can append an extra member before closing
        // the object.
        Func<string, string, string> json = (token, packedAt) => "{\"schema\": 1, \"device_uuid\": \"" + Uuid1 + "\", \"device_token\": \"" + token + "\", \"packed_at\": \"" + packedAt + "\"";
        File.WriteAllText(path, json(Token1, "2026-12-01T10:00+08:00") + "}");
        DevicePackage package = DevicePackage.Load(path);
        Assert.Equal(Uuid1, package.DeviceUuid); Assert.Equal(Token1, package.Token);
        package.Clear(); Assert.Null(package.Token);
        // An extra member, an uppercase token, a +09:00 offset or a timestamp without an offset
        // must each be refused.
        foreach (string bad in new[] { json(Token1, "2026-12-01T10:00+08:00") + ", \"extra\": 1}", json(Token1.ToUpperInvariant(), "2026-12-01T10:00+08:00") + "}", json(Token1, "2026-12-01T10:00+09:00") + "}", json(Token1, "2026-12-01T10:00") + "}" })
            Assert.Throws<InvalidOperationException>(() => DevicePackage.Parse(Encoding.UTF8.GetBytes(bad)));
    }

    [Fact]
    public void DevicePackageReadsOnlyAnIntactAttachedBlock() {
        Directory.CreateDirectory(Root); string path = Path.Combine(Root, "setup.exe");
        byte[] json = Encoding.UTF8.GetBytes("{\"schema\": 1, \"device_uuid\": \"" + Uuid1 + "\", \"device_token\": \"" + Token1 + "\", \"packed_at\": \"2026-12-01T10:00+08:00\"}");
        byte[] hash; using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(json);
        // The layout is 100,000 filler bytes, then the JSON, its 4-byte length, its SHA-256 hash,
        // and the 8-byte ASCII marker at the very end.
        byte[] file = new byte[100000].Concat(json).Concat(BitConverter.GetBytes(json.Length)).Concat(hash).Concat(Encoding.ASCII.GetBytes("PCDEVEX1")).ToArray();
        File.WriteAllBytes(path, file);
        Assert.Equal(json, DevicePackage.ReadAttached(path));
        // The JSON starts at offset 100,000, so flipping the low bit of byte 100,010 changes the
        // JSON and breaks its hash.
        file[100010] ^= 1; File.WriteAllBytes(path, file);
        Assert.Throws<InvalidOperationException>(() => DevicePackage.ReadAttached(path));
    }
}
