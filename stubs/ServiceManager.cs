// Stand-in for the Windows service manager and its WMI view (System.ServiceProcess and
// System.Management), compiled into the programs instead of the framework assemblies when not
// building on Windows, where Mono's versions throw NotImplementedException. The service table lives
// where Windows keeps it, HKLM SYSTEM\CurrentControlSet\Services\<name> (ImagePath, Start 2/3/4,
// ObjectName, DisplayName), plus a Running flag; sc.exe in stubs/ writes the same table. Starting
// and stopping only change the recorded state: no process is launched.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.ServiceProcess {
    /// <summary>
    /// Only two states exist in this stub, while the real enum also has pending and paused states.
    /// </summary>
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public sealed class ServiceController : IDisposable {
        public const string Table = "SYSTEM\\CurrentControlSet\\Services\\";
        readonly string name;
        public ServiceController(string name) { this.name = name; }
        RegistryKey Open(bool write) {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Table + name, write);
            if (key == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            return key;
        }
        public ServiceControllerStatus Status { get { using (RegistryKey key = Open(false)) return Convert.ToInt32(key.GetValue("Running", 0)) == 1 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }
        public void Start() {
            using (RegistryKey key = Open(true)) {
                if (Convert.ToInt32(key.GetValue("Start", 3)) == 4) throw new InvalidOperationException("Cannot start service " + name + " on computer '.'.");
                key.SetValue("Running", 1);
            }
        }
        public void Stop() { using (RegistryKey key = Open(true)) key.SetValue("Running", 0); }
        /// <summary>
        /// This stub checks once and throws at once, unlike the real class, which polls until the
        /// status is reached or the timeout runs out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            if (Status != desired) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }
        public void Dispose() { }
    }

    /// <summary>Runs a service in the console: OnStart, then OnStop once Ctrl+C is pressed.</summary>
    public class ServiceBase {
        public string ServiceName { get; set; }
        public bool CanStop { get; set; }
        public bool AutoLog { get; set; }
        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        public void RequestAdditionalTime(int milliseconds) { }
        public static void Run(ServiceBase service) {
            using (Threading.ManualResetEvent stop = new Threading.ManualResetEvent(false)) {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                service.OnStart(new string[0]);
                stop.WaitOne();
                service.OnStop();
            }
        }
    }
}

namespace System.Management {
    /// <summary>Answers "SELECT … FROM Win32_Service WHERE Name='X' [OR Name='Y']" from the service table.</summary>
    public sealed class ManagementObjectSearcher : IDisposable {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectCollection Get() {
            // The SELECT list is ignored and every Name='…' clause adds a row, so AND is read as
            // OR; WMI would apply the condition and return only the selected properties.
            Match match = Regex.Match(query, @"\bFROM\s+Win32_Service\s+WHERE\s+(.+)$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new NotSupportedException(query);
            List<ManagementObject> rows = new List<ManagementObject>();
            foreach (Match name in Regex.Matches(match.Groups[1].Value, @"Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase))
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceProcess.ServiceController.Table + name.Groups[1].Value)) {
                    if (key == null) continue;
                    bool running = Convert.ToInt32(key.GetValue("Running", 0)) == 1;
                    int start = Convert.ToInt32(key.GetValue("Start", 3));
                    rows.Add(new ManagementObject(new Dictionary<string, object> {
                        { "Name", name.Groups[1].Value }, { "PathName", key.GetValue("ImagePath") }, { "StartName", key.GetValue("ObjectName") },
                        { "StartMode", start == 2 ? "Auto" : start == 4 ? "Disabled" : "Manual" }, { "State", running ? "Running" : "Stopped" }, { "ProcessId", 0u } }));
                }
            return new ManagementObjectCollection(rows);
        }
        public void Dispose() { }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public sealed class ManagementObject {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        public object this[string name] { get { return properties[name]; } }
    }
}
