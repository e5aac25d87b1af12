// Stand-in for Windows' icacls.exe: this file system has no Windows ACLs, so it only checks that the
// path exists (exit 2 otherwise, as icacls does) and that each option is one icacls knows.
using System;
using System.IO;
using System.Linq;

static class Icacls {
    static int Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine("usage: icacls <path> /option…"); return 87; }
        if (!File.Exists(args[0]) && !Directory.Exists(args[0])) { Console.Error.WriteLine(args[0] + ": The system cannot find the file specified."); return 2; }
        string[] known = { "/inheritance:e", "/inheritance:d", "/inheritance:r", "/grant", "/grant:r", "/setowner", "/remove", "/T", "/C", "/Q" };
        string bad = args.Skip(1).FirstOrDefault(a => a.StartsWith("/") && !known.Contains(a));
        if (bad != null) { Console.Error.WriteLine("Invalid parameter \"" + bad + "\""); return 87; }
        Console.WriteLine("processed file: " + args[0]);
        Console.WriteLine("Successfully processed 1 files; Failed processing 0 files");
        return 0;
    }
}
