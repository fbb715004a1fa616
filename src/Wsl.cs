using System;
using System.Collections.Generic;

// wsl.exe and the Windows parts around it.
static class Wsl
{
    public class Info { public bool Installed, StoreWsl; public string WslVersion = string.Empty; }
    public class Distro { public string Name = string.Empty, State = string.Empty, BasePath = string.Empty; public bool Running, Default; public int Version; }
    public class Build { public string Tag = string.Empty, Name = string.Empty, CudaVer = string.Empty, Url = string.Empty; public long Size; }
    public class Result { public bool Ok; public string Out = string.Empty, Note = string.Empty; }

    public static Func<List<int>> AmdCards = () => new List<int>();
    public static Func<IntPtr> Owner = () => IntPtr.Zero;
    public static string Exe = "wsl.exe";

    public static Info Status() { throw new NotImplementedException(); }
    public static List<Distro> List() { throw new NotImplementedException(); }
    public static void Kill(string name) { throw new NotImplementedException(); }
    public static Dictionary<string, Build> WindowsBuilds(out string error) { throw new NotImplementedException(); }
    public static Dictionary<string, Build> LinuxBuilds(out string folder) { throw new NotImplementedException(); }
    public static string GetWindowsLlama(Build b, string dir, Action<string> log) { throw new NotImplementedException(); }
    public static bool KeptOn(string name) { throw new NotImplementedException(); }
    public static bool Start(string name) { throw new NotImplementedException(); }
    public static void Stop(string name) { throw new NotImplementedException(); }
    public static string Arg(string name) { throw new NotImplementedException(); }
    public static void SetDefault(string name) { throw new NotImplementedException(); }
    public static Result Run(string args, int ms, string input, Action<string> log) { throw new NotImplementedException(); }
    public static Result Export(string name, string file, Action<string> log) { throw new NotImplementedException(); }
    public static Result Import(string name, string dir, string file, Action<string> log) { throw new NotImplementedException(); }
    public static Result Move(string name, string dir, Action<string> log) { throw new NotImplementedException(); }
    public static Result Resize(string name, int gb) { throw new NotImplementedException(); }
    public static Result Rename(string name, string newName, string dir, Action<string> log) { throw new NotImplementedException(); }
    public static Result Delete(string name, Action<string> log) { throw new NotImplementedException(); }
    public static bool SafeName(string name) { throw new NotImplementedException(); }
    public static string Short(string output) { throw new NotImplementedException(); }
    public static int InstallWsl() { throw new NotImplementedException(); }
    public static string ElevatedProblem(int code) { throw new NotImplementedException(); }
    public static List<string[]> Online() { throw new NotImplementedException(); }
    public static Result InstallImage(string name, string dir, Action<string> log) { throw new NotImplementedException(); }
    public static Result InstallDistro(string source, string name, string dir, Action<string> log) { throw new NotImplementedException(); }
    public static bool NeedsKernel(string output) { throw new NotImplementedException(); }
    public static bool NeedsFeatures(string output) { throw new NotImplementedException(); }
    public static string Reason(string output) { throw new NotImplementedException(); }
    public static Result UpdateFromMsi(Action<string> log) { throw new NotImplementedException(); }
    public static Result EnableFeatures(Action<string> log) { throw new NotImplementedException(); }
    public static Result Root(string name, string script, Action<string> log, int ms) { throw new NotImplementedException(); }
    public static string NodeScript(string name, string role, string poolKey, string runtime) { throw new NotImplementedException(); }
    public static string NodeInstallScript(string name, string role, string poolKey, string runtime) { throw new NotImplementedException(); }
    public static string NodeImageInstallScript(string name, string role, string poolKey, string runtime) { throw new NotImplementedException(); }
    public static string RuntimeScript(Build b, string cudaLibs) { throw new NotImplementedException(); }
}
