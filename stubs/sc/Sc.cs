// Stand-in for Windows' sc.exe: create, config, privs, failure and delete over the service table
// that stubs/ServiceManager.cs reads (HKLM SYSTEM\CurrentControlSet\Services\<name>). Exit codes as
// Windows gives them: 1073 for a service that already exists, 1060 for a missing one.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

/// <summary>
/// Parses option= value pairs case-insensitively, then creates, updates or deletes the service's
/// registry key; delete runs after the key handle closes.
/// </summary>
static class Sc {
    static int Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine("usage: sc <create|config|privs|failure|delete> <name> [option= value]…"); return 87; }
        string path = "SYSTEM\\CurrentControlSet\\Services\\" + args[1];
        Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i + 1 < args.Length; i += 2) options[args[i].TrimEnd('=')] = args[i + 1];
        using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(path, true)) {
            if (args[0] == "create") {
                if (existing != null) { Console.WriteLine("[SC] CreateService FAILED 1073:\n\nThe specified service already exists."); return 1073; }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path)) {
                    key.SetValue("ImagePath", options["binPath"]);
                    key.SetValue("ObjectName", options.ContainsKey("obj") ? options["obj"] : "LocalSystem");
                    key.SetValue("DisplayName", options.ContainsKey("DisplayName") ? options["DisplayName"] : args[1]);
                    key.SetValue("Start", StartType(options.ContainsKey("start") ? options["start"] : "demand"));
                    // Windows keeps a service's run state outside its registry key; this stub
                    // stores a Running value of 0 instead.
                    key.SetValue("Running", 0);
                }
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if (existing == null) { Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service."); return 1060; }
            if (args[0] == "config") { if (options.ContainsKey("start")) existing.SetValue("Start", StartType(options["start"])); }
            else if (args[0] == "privs" && args.Length == 3) existing.SetValue("RequiredPrivileges", args[2].Split('/'));
            else if (args[0] == "failure") existing.SetValue("FailureActions", string.Join(" ", args, 2, args.Length - 2));
            else if (args[0] != "delete") { Console.Error.WriteLine("sc: unknown command " + args[0]); return 87; }
        }
        if (args[0] == "delete") Registry.LocalMachine.DeleteSubKeyTree(path);
        Console.WriteLine("[SC] " + args[0] + " SUCCESS");
        return 0;
    }

    static int StartType(string start) {
        switch (start) {
            case "auto": return 2;
            case "demand": return 3;
            case "disabled": return 4;
            default: throw new ArgumentException("start= " + start);
        }
    }
}
