using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the service table and the website stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh host root in the temp folder for each test; everything a test may leave behind is removed
/// afterwards: the root and its sibling backups, the services and the uninstall entries.
/// </summary>
public abstract class HostTest : IDisposable {
    public const string Token1 = "3f1c9a7e52b04d86a1e07c2d9b5f3a4e6c8d0b2a4f6e8c1a3b5d7f9e0c2a4b6d", Uuid1 = "dev-7c2e41a9-office";
    public const string Token2 = "a4b6d8f0c2e4a6b8d0f2c4e6a8b0d2f4c6e8a0b2d4f6c8e0a2b4d6f8c0e2a4b6", Uuid2 = "dev-19f0b3d2-lab";
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));

    public virtual void Dispose() {
        foreach (string name in new[] { "PcHostBrokerPrototype", "PcHostTransportPrototype", "PelnetecUnifiedHost" }) Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\" + name, false);
        foreach (string key in new[] { GalroNia.Host.RegistryKey, Pelnetec.Unified.UnifiedInstall.RegistryKey }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        foreach (string folder in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(Root) + "*")) Directory.Delete(folder, true);
    }
}
