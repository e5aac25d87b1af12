using System;
using System.IO;
using System.Linq;
using System.Text;
using GalroNia;
using Microsoft.Win32;
using Pelnetec.Unified;
using TelroBex;
using Xunit;

/// <summary>Jobs 1–6: the host set up, connected, recovered and removed through the stand-ins.</summary>
public class HostJobsTests : HostTest {
    /// <summary>What the setup window does with the chosen folder.</summary>
    void Setup() { string selected = Host.DirectoryPath(Root); Program.OfferRecovery(selected); Host.Install(Host.Root, selected); }
    /// <summary>
    /// Joins each service record's start mode and state with a slash, giving entries such as
    /// "Auto/Running". The tests always expect two entries, one per host service.
    /// </summary>
    string[] States() { return Host.ServiceRecords(Root).Select(r => r["startmode"] + "/" + r["state"]).ToArray(); }
    /// <summary>
    /// Sorts by ordinal rather than by culture so that the expected arrays are fixed. For example,
    /// "卸载.exe" comes after "host-settings.json" because its characters' codes are above ASCII.
    /// </summary>
    string[] Names(string folder) { return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }
    /// <summary>
    /// Builds a device package in memory with schema 1 and a packed_at carrying an offset.
    /// DevicePackageLoadsOnlyTheExactSchema shows that this is the only timestamp form Parse
    /// accepts.
    /// </summary>
    static DevicePackage Package(string uuid, string token) { return DevicePackage.Parse(Encoding.UTF8.GetBytes("{\"schema\": 1, \"device_uuid\": \"" + uuid + "\", \"device_token\": \"" + token + "\", \"packed_at\": \"2026-12-01T10:00+08:00\"}")); }

    [Fact]
    public void ConnectBindsTheResolvedDeviceAndRestartsTheHost() {
        Setup();
        // Resolve turns Token1 into the identity that Activate binds. Afterwards the stored token
        // and device must be Token1 and Uuid1, and both services must be running again.
        var identity = Host.Resolve(Token1); Host.Activate(Root, Token1, identity);
        Assert.Equal(Token1, AgentState.Token(Root)); Assert.Equal(Uuid1, AgentState.Device(Root));
        Assert.Equal(new[] { "Auto/Running", "Auto/Running" }, States());
        // A token that passes the 64-hex format rule but is not a known device must still be
        // refused by Resolve, with the invalid-token message.
        Assert.Contains("设备令牌无效", Assert.Throws<InvalidOperationException>(() => Host.Resolve(new string('0', 64))).Message);
    }

    [Fact]
    public void SetupInstallsVerifiedPayloadServicesAndEntry() {
        Setup();
        // VerifyCore throws on any hash mismatch, so passing here means that the installed payload
        // matches its manifest. Pending false means that no half-done install marker remains.
        Host.VerifyCore(Root); Assert.False(Host.Pending(Root));
        Assert.Equal(new[] { "HostManager.exe", "PcHostBroker.exe", "PcHostTransport.exe", "host-files.json", "host-settings.json", "卸载.exe" }, Names(Root));
        Assert.Equal(new[] { "Auto/Running", "Auto/Running" }, States());
        Assert.Equal(Root, Host.ExistingDirectory());
        // The uninstall entry must point at the uninstaller inside Root, wrapped in quotes because
        // the path may contain spaces.
        using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(Host.RegistryKey)) Assert.Equal("\"" + Path.Combine(Root, "卸载.exe") + "\"", entry.GetValue("UninstallString"));
        // While one install is registered, installing into another folder is refused with the
        // message naming the original folder.
        Assert.Contains("原安装目录", Assert.Throws<InvalidOperationException>(() => Host.Install(Host.Root, Root + "-elsewhere")).Message);
    }

    [Fact]
    public void SetupRefusesANonEmptyNewFolder() {
        Directory.CreateDirectory(Root); File.WriteAllText(Path.Combine(Root, "mine.txt"), "");
        Assert.Contains("空目录", Assert.Throws<InvalidOperationException>(() => Setup()).Message);
        // The refusal must happen before anything is written: the user's file is alone and no
        // uninstall entry exists.
        Assert.Equal(new[] { "mine.txt" }, Names(Root)); Assert.Null(Host.ExistingDirectory());
    }

    [Fact]
    public void SetupRefusesAChangedPayloadAndLeavesNothingInstalled() {
        string source = Root + "-source"; Directory.CreateDirectory(source); Host.CopyPayload(Host.Root, source);
        // Appending one byte to a copied executable makes its hash differ from the manifest, so
        // Install must refuse the source.
        File.AppendAllText(Path.Combine(source, "PcHostTransport.exe"), "x");
        Assert.Contains("安装包校验失败", Assert.Throws<InvalidOperationException>(() => Host.Install(source, Root)).Message);
        // Names(Root) would throw if Root were missing, so this also requires Root to exist but be
        // empty, with no services and no entry.
        Assert.Empty(Names(Root)); Assert.Empty(Host.ServiceRecords(Root)); Assert.Null(Host.ExistingDirectory());
    }

    [Fact]
    public void DedicatedSetupInstallsAndActivatesOnlyTheWebsitesDevice() {
        // The package's uuid does not match the device that Token1 resolves to. The refusal must
        // come before Root is even created, which the next line checks.
        Assert.Contains("不一致", Assert.Throws<InvalidOperationException>(() => Host.InstallDedicated(Host.Root, Root, Package(Uuid2, Token1))).Message);
        Assert.False(Directory.Exists(Root));
        Host.InstallDedicated(Host.Root, Root, Package(Uuid1, Token1));
        Assert.Equal(Uuid1, AgentState.Device(Root)); Assert.Equal(Token1, AgentState.Token(Root));
        Assert.Equal(new[] { "Auto/Running", "Auto/Running" }, States());
        // A second dedicated install with a different device is refused, and the device bound
        // first is kept.
        Assert.Contains("已绑定其他设备", Assert.Throws<InvalidOperationException>(() => Host.InstallDedicated(Host.Root, Root, Package(Uuid2, Token2))).Message);
        Assert.Equal(Uuid1, AgentState.Device(Root));
    }

    [Fact]
    public void RecoverRestoresTheBackupOnlyWhenItIsIntact() {
        // Prepare takes a backup and marks the folder as pending. Recover must then restore
        // settings overwritten after the backup and clear the marker.
        Setup(); Host.Prepare(Root); Assert.True(Host.Pending(Root));
        string settings = Path.Combine(Root, "host-settings.json"), before = File.ReadAllText(settings);
        File.WriteAllText(settings, "{}");
        Host.Recover(Root);
        Assert.False(Host.Pending(Root)); Assert.Equal(before, File.ReadAllText(settings)); Host.VerifyCore(Root);
        Host.Prepare(Root); File.WriteAllText(settings, "{}");
        // The backup folder's path is read from the "backup" field of host-pending.json. Damaging
        // a file inside it must make Recover refuse, leaving both the marker and the broken
        // settings untouched.
        string backup = LocalProtocol.Text(Host.Read(Path.Combine(Root, "host-pending.json")), "backup");
        File.AppendAllText(Path.Combine(backup, "卸载.exe"), "x");
        Assert.Contains("备份校验失败", Assert.Throws<InvalidOperationException>(() => Host.Recover(Root)).Message);
        Assert.True(Host.Pending(Root)); Assert.Equal("{}", File.ReadAllText(settings));
    }

    [Fact]
    public void InstallStepsFinishOnlyWhatWasPreparedAndAbortUndoesIt() {
        Directory.CreateDirectory(Root);
        // Finish without a preceding Prepare is refused, and so is a second Prepare while one is
        // still pending.
        Assert.Contains("没有未完成的安装", Assert.Throws<InvalidOperationException>(() => Host.Finish(Root, null, true)).Message);
        Host.Prepare(Root); Host.CopyPayload(Host.Root, Root);
        Assert.Contains("上次安装未完成", Assert.Throws<InvalidOperationException>(() => Host.Prepare(Root)).Message);
        // Abort must remove the payload copied after Prepare along with the pending marker,
        // leaving Root empty.
        Host.Abort(Root);
        Assert.Empty(Names(Root)); Assert.False(Host.Pending(Root));
        // Finishing with false as the last argument is expected to leave both services
        // Manual/Stopped and to register no uninstall entry.
        Host.Prepare(Root); Host.CopyPayload(Host.Root, Root); Host.Finish(Root, null, false);
        Assert.False(Host.Pending(Root)); Assert.Equal(new[] { "Manual/Stopped", "Manual/Stopped" }, States()); Assert.Null(Host.ExistingDirectory());
    }

    [Fact]
    public void UninstallRemovesTheHostAndKeepsOtherFilesAndBackups() {
        Setup(); Host.Activate(Root, Token1, Host.Resolve(Token1));
        File.WriteAllText(Path.Combine(Root, "notes.txt"), "mine");
        Host.Prepare(Root);
        // Uninstall is refused while a prepared step is pending, until Recover clears it.
        Assert.Contains("请先恢复", Assert.Throws<InvalidOperationException>(() => Host.Uninstall(Root)).Message);
        Host.Recover(Root);
        Host.Uninstall(Root);
        // Uninstall removes only host files, so the user's notes.txt stays, and it removes the
        // services and the entry.
        Assert.Equal(new[] { "notes.txt" }, Names(Root)); Assert.Empty(Host.ServiceRecords(Root)); Assert.Null(Host.ExistingDirectory());
        // Two backup folders named after Root must survive in the temp folder. HostTest.Dispose
        // later deletes them because its pattern matches Root's name as a prefix.
        Assert.Equal(2, Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(Root) + "-host-backup-*").Length);
    }
}
