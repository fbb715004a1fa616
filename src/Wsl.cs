using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// wsl.exe and the Windows parts around it.
static class Wsl
{
    public class Info { public bool Installed, StoreWsl; public string WslVersion = string.Empty; }
    public class Distro { public string Name = string.Empty, State = string.Empty, BasePath = string.Empty; public bool Running, Default; public int Version; }
    public class Build { public string Tag = string.Empty, Name = string.Empty, CudaVer = string.Empty, Url = string.Empty; public long Size; }
    public class Result { public bool Ok; public string Out = string.Empty, Note = string.Empty; }

    public static Func<List<int>> AmdCards = () => new List<int>();
    public static Func<IntPtr> Owner = () => IntPtr.Zero;
    public static string Exe = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative"),
        Environment.GetFolderPath(Environment.SpecialFolder.System) }.Select(d => Path.Combine(d, "wsl.exe")).FirstOrDefault(File.Exists) ?? "wsl.exe";

    // Settings: the real addresses, each overridable by an environment variable.
    // GitHub's releases API (llama.cpp builds and the WSL MSI).
    public static string Api = Env("STALLS_RELEASES_API", "https://api.github.com/repos/");
    // The node installer: a shell script the node setup fetches and runs as root.
    public static string NodeInstaller = Env("STALLS_NODE_INSTALLER", string.Empty);
    // The offline image that InstallImage imports.
    public static string Image = Env("STALLS_IMAGE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stall.tar.gz"));

    const int Long = 3 * 60 * 60 * 1000;
    static readonly Dictionary<string, Process> keep = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);

    static string Env(string k, string d) { return Environment.GetEnvironmentVariable(k) ?? d; }

    static Process Launch(string args)
    {
        ProcessStartInfo si = new ProcessStartInfo(Exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        si.EnvironmentVariables["WSL_UTF8"] = "1";
        return Process.Start(si);
    }

    public static Result Run(string args, int ms, string input, Action<string> log)
    {
        StringBuilder sb = new StringBuilder();
        Process p;
        try { p = Launch(args); }
        catch (Exception e) { return new Result { Out = e.Message }; }
        using (p)
        {
            DataReceivedEventHandler got = (s, e) =>
            {
                if (e.Data == null) return;
                string l = e.Data.Replace("\0", string.Empty);
                lock (sb) sb.Append(l).Append('\n');
                if (log != null) log(l);
            };
            p.OutputDataReceived += got;
            p.ErrorDataReceived += got;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            try
            {
                if (input != null) p.StandardInput.Write(input.Replace("\r\n", "\n"));
                p.StandardInput.Close();
            }
            catch (IOException) { }
            if (!p.WaitForExit(ms))
            {
                try { p.Kill(); } catch { }
                p.WaitForExit();
                lock (sb) return new Result { Out = sb + "Stopped after " + ms / 1000 + " s." };
            }
            p.WaitForExit();
            lock (sb) return new Result { Ok = p.ExitCode == 0, Out = sb.ToString() };
        }
    }

    public static string Arg(string s)
    {
        return "\"" + Regex.Replace(s, "(\\\\*)(\"|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
    }

    public static bool SafeName(string name) { return Regex.IsMatch(name ?? "", "^[A-Za-z0-9_.-]+$"); }

    // The last line that says something: not blank, not a pointer to help, not the code.
    public static string Short(string output)
    {
        string l = (output ?? "").Split('\n').Select(x => x.Trim())
            .LastOrDefault(x => Regex.IsMatch(x, "[A-Za-z]") && !Regex.IsMatch(x, "^(Error code:|For information)", RegexOptions.IgnoreCase));
        return l ?? (output ?? "").Trim();
    }

    public static string Reason(string output)
    {
        Match m = Regex.Match(output ?? "", @"Error code:\s*(\S+)|0x[0-9a-fA-F]{8}");
        return Short(output) + (m.Success && !Short(output).Contains(m.Value) ? " (" + (m.Groups[1].Success ? m.Groups[1].Value : m.Value) + ")" : "");
    }

    public static bool NeedsKernel(string output) { return Regex.IsMatch(output ?? "", "0x800701bc|kernel component|wsl2kernel|NEEDS_KERNEL", RegexOptions.IgnoreCase); }

    public static bool NeedsFeatures(string output)
    {
        return Regex.IsMatch(output ?? "", "0x80370102|0x8007019e|0x80370114|HYPERV_NOT_INSTALLED|Virtual ?Machine ?Platform|optional component|virtuali[sz]ation", RegexOptions.IgnoreCase);
    }

    public static Info Status()
    {
        Info i = new Info { Installed = Run("--status", 60000, null, null).Ok };
        Result v = Run("--version", 60000, null, null);
        Match m = Regex.Match(v.Out, @"^[^:\n]*:\s*(\d+(\.\d+)+)");
        i.StoreWsl = v.Ok && m.Success;
        if (i.StoreWsl) { i.WslVersion = m.Groups[1].Value; i.Installed = true; }
        return i;
    }

    public static List<Distro> List()
    {
        Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (RegistryKey lx = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss"))
                foreach (string g in lx == null ? new string[0] : lx.GetSubKeyNames())
                    using (RegistryKey k = lx.OpenSubKey(g))
                        if (k.GetValue("DistributionName") is string n) paths[n] = ((k.GetValue("BasePath") as string) ?? "").Replace(@"\\?\", "");
        }
        catch { }
        List<Distro> list = new List<Distro>();
        foreach (string l in Run("--list --verbose", 60000, null, null).Out.Split('\n'))
        {
            Match m = Regex.Match(l, @"^\s*(\*?)\s*(\S+)\s+(\S.*?)\s+(\d)\s*$");
            if (!m.Success) continue;
            string n = m.Groups[2].Value, p;
            list.Add(new Distro
            {
                Name = n, State = m.Groups[3].Value, Running = m.Groups[3].Value == "Running", Default = m.Groups[1].Value == "*",
                Version = int.Parse(m.Groups[4].Value), BasePath = paths.TryGetValue(n, out p) ? p : string.Empty
            });
        }
        return list;
    }

    public static List<string[]> Online()
    {
        List<string[]> list = new List<string[]>();
        bool rows = false;
        foreach (string l in Run("--list --online", 120000, null, null).Out.Split('\n'))
        {
            Match m = Regex.Match(l, @"^(\S+)\s+(.*\S)");
            if (rows && m.Success) list.Add(new[] { m.Groups[1].Value, m.Groups[2].Value });
            rows |= l.StartsWith("NAME");
        }
        return list;
    }

    // Keeps a distro on with a process that holds it open.
    public static bool Start(string name)
    {
        Process p;
        lock (keep)
        {
            if (KeptOn(name)) return true;
            try { keep[name] = p = Launch("-d " + Arg(name) + " -u root -- sleep infinity"); }
            catch { return false; }
        }
        return !p.WaitForExit(1000);
    }

    public static bool KeptOn(string name)
    {
        Process p;
        lock (keep) return keep.TryGetValue(name, out p) && !p.HasExited;
    }

    public static void Stop(string name)
    {
        Process p;
        lock (keep)
            if (keep.TryGetValue(name, out p))
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
                keep.Remove(name);
            }
        Kill(name);
    }

    public static void Kill(string name) { Run("--terminate " + Arg(name), 60000, null, null); }

    public static void SetDefault(string name) { Run("--set-default " + Arg(name), 60000, null, null); }

    public static Result Export(string name, string file, Action<string> log) { return Run("--export " + Arg(name) + " " + Arg(file), Long, null, log); }

    public static Result Import(string name, string dir, string file, Action<string> log)
    {
        Directory.CreateDirectory(dir);
        return Run("--import " + Arg(name) + " " + Arg(dir) + " " + Arg(file), Long, null, log);
    }

    public static Result Move(string name, string dir, Action<string> log)
    {
        Stop(name);
        return Run("--manage " + Arg(name) + " --move " + Arg(dir), Long, null, log);
    }

    public static Result Resize(string name, int gb)
    {
        Stop(name);
        return Run("--manage " + Arg(name) + " --resize " + gb + "GB", 600000, null, null);
    }

    // Export, unregister, import under the new name; the copy stays when the import fails.
    public static Result Rename(string name, string newName, string dir, Action<string> log)
    {
        string tar = Path.Combine(Path.GetDirectoryName(dir) ?? Path.GetTempPath(), name + ".rename.tar");
        Directory.CreateDirectory(Path.GetDirectoryName(tar));
        Stop(name);
        Result r = Export(name, tar, log);
        if (r.Ok) r = Delete(name, log);
        else return r;
        if (r.Ok) r = Import(newName, dir, tar, log);
        if (r.Ok) File.Delete(tar);
        else r.Out += "\nThe copy of " + name + " is kept in " + tar;
        return r;
    }

    public static Result Delete(string name, Action<string> log)
    {
        Stop(name);
        return Run("--unregister " + Arg(name), 600000, null, log);
    }

    public static Result InstallDistro(string source, string name, string dir, Action<string> log)
    {
        return Run("--install " + Arg(source) + " --name " + Arg(name) + " --location " + Arg(dir) + " --web-download --no-launch", Long, null, log);
    }

    public static Result InstallImage(string name, string dir, Action<string> log)
    {
        if (!File.Exists(Image)) return new Result { Out = "The offline image " + Image + " is not there." };
        return Import(name, dir, Image, log);
    }

    public static Result Root(string name, string script, Action<string> log, int ms)
    {
        return Run("-d " + Arg(name) + " -u root -- bash -s", ms, script, log);
    }

    // Starts a Windows program elevated, its prompt owned by the active window;
    // -3 when the prompt was declined, -4 when it could not be shown.
    static int Elevated(string exe, string args)
    {
        try
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args)
            { UseShellExecute = true, Verb = "runas", ErrorDialog = true, ErrorDialogParentHandle = Owner() }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Win32Exception e) { return e.NativeErrorCode == 1223 ? -3 : -4; }
    }

    // Turns WSL on and restarts the machine once.
    public static int InstallWsl()
    {
        int code = Elevated(Exe, "--install --no-distribution");
        if (code == 0 || code == 3010)
        {
            try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 30 /c \"Restarting to finish turning on WSL\"") { UseShellExecute = false, CreateNoWindow = true }); }
            catch { }
            code = 0;
        }
        return code;
    }

    public static string ElevatedProblem(int code)
    {
        return code == -3 ? "Windows' permission prompt was declined, so nothing was changed."
            : "This needs administrator rights, and Windows' permission prompt could not be shown.";
    }

    public static Result EnableFeatures(Action<string> log)
    {
        log("Turning on the Windows features WSL needs (Windows asks for permission)...");
        int code = Elevated("dism.exe", "/online /enable-feature /featurename:Microsoft-Windows-Subsystem-Linux /featurename:VirtualMachinePlatform /all /norestart");
        bool ok = code == 0 || code == 3010;
        string say = ok ? "The features are on; they work after a restart." : code < 0 ? ElevatedProblem(code) : "DISM failed with code " + code + ".";
        log(say);
        return new Result { Ok = ok, Out = say };
    }

    static string Arch { get { return Env("PROCESSOR_ARCHITECTURE", "") == "ARM64" ? "arm64" : "x64"; } }

    static WebClient Web()
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        WebClient w = new WebClient();
        w.Headers[HttpRequestHeader.UserAgent] = "Stalls";
        return w;
    }

    static Dictionary<string, object> Latest(string repo)
    {
        using (WebClient w = Web())
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(w.DownloadString(Api + repo + "/releases/latest"));
    }

    static IEnumerable<Dictionary<string, object>> Assets(Dictionary<string, object> rel)
    {
        return ((object[])rel["assets"]).Cast<Dictionary<string, object>>();
    }

    // Installs the MSI of the WSL project's latest release, then restarts WSL.
    public static Result UpdateFromMsi(Action<string> log)
    {
        string file;
        try
        {
            Dictionary<string, object> a = Assets(Latest("microsoft/WSL")).FirstOrDefault(x => ((string)x["name"]).EndsWith("." + Arch + ".msi"));
            if (a == null) return new Result { Note = "the latest WSL release has no " + Arch + " MSI" };
            file = Path.Combine(Path.GetTempPath(), (string)a["name"]);
            log("Downloading " + a["name"] + "...");
            using (WebClient w = Web()) w.DownloadFile((string)a["browser_download_url"], file);
        }
        catch (Exception e) { return new Result { Note = "the WSL release could not be fetched: " + e.Message }; }
        log("Installing it (Windows asks for permission)...");
        int code = Elevated("msiexec.exe", "/i " + Arg(file) + " /passive /norestart");
        if (code != 0 && code != 3010)
            return new Result { Out = "msiexec " + code, Note = code < 0 ? ElevatedProblem(code) : "the WSL installer failed with code " + code };
        Run("--shutdown", 120000, null, log);
        return new Result { Ok = true, Out = "msiexec " + code };
    }

    // The gfx target of an AMD card, from its PCI device id.
    static string Gfx(int id)
    {
        int[] t = { 0x73A0, 0x73BF, 1030, 0x73C0, 0x73DF, 1031, 0x73E0, 0x73FF, 1032, 0x7440, 0x745F, 1100,
                    0x7460, 0x747F, 1101, 0x7480, 0x749F, 1102, 0x7550, 0x755F, 1201, 0x7590, 0x759F, 1200 };
        for (int i = 0; i < t.Length; i += 3) if (id >= t[i] && id <= t[i + 1]) return "gfx" + t[i + 2];
        return "";
    }

    // The builds of llama.cpp's latest release for one OS, by kind as the asset names
    // say (llama-b1234-bin-win-cuda-12.4-x64.zip is "cuda"); an AMD build made for
    // one gfx target counts only when such a card is here.
    static Dictionary<string, Build> Builds(string os, out string page, out string error)
    {
        Dictionary<string, object> rel = Latest("ggml-org/llama.cpp");
        page = rel["html_url"] as string ?? "";
        error = string.Empty;
        List<string> gfx = AmdCards().Select(Gfx).ToList();
        Dictionary<string, Build> map = new Dictionary<string, Build>();
        foreach (Dictionary<string, object> a in Assets(rel))
        {
            string n = (string)a["name"], k = Kind(n, os);
            if (k == null) continue;
            Match g = Regex.Match(n, @"-(gfx\w+)\.");
            if (g.Success && !gfx.Contains(g.Groups[1].Value))
            { error = "no AMD build for this card (device " + string.Join(", ", AmdCards().Select(x => "0x" + x.ToString("X4"))) + ")"; continue; }
            Build b = new Build { Tag = rel["tag_name"] as string ?? "", Name = n, Url = (string)a["browser_download_url"], Size = Convert.ToInt64(a["size"]), CudaVer = Regex.Match(n, @"cuda-([\d.]+)").Groups[1].Value };
            Build o;
            if (!map.TryGetValue(k, out o) || string.CompareOrdinal(b.CudaVer, o.CudaVer) > 0) map[k] = b;
        }
        if (map.ContainsKey(gh.S("KcOeIw=="))) error = string.Empty;
        return map;
    }

    static string Kind(string name, string os)
    {
        Match m = Regex.Match(name, "^llama-b\\d+-bin-" + os + "((?:-[^-]+)*?)-" + Arch + @"(-gfx\w+)?\.(zip|tar\.gz)$");
        if (!m.Success) return null;
        string k = m.Groups[1].Value.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "cpu";
        return k == "hip" || k == "rocm" ? gh.S("KcOeIw==") : k;
    }

    public static Dictionary<string, Build> LinuxBuilds(out string folder)
    {
        string e;
        return Builds("ubuntu", out folder, out e);
    }

    public static Dictionary<string, Build> WindowsBuilds(out string error)
    {
        string page;
        return Builds("win", out page, out error);
    }

    // Fetches a Windows build (and for CUDA its runtime DLLs) into dir; returns llama-server.exe.
    public static string GetWindowsLlama(Build b, string dir, Action<string> log)
    {
        List<string> urls = new List<string> { b.Url };
        if (b.CudaVer != string.Empty)
            urls.AddRange(Assets(Latest("ggml-org/llama.cpp")).Where(a => Regex.IsMatch((string)a["name"], "^cudart-.*cuda-" + Regex.Escape(b.CudaVer) + "-" + Arch + @"\.zip$"))
                .Select(a => (string)a["browser_download_url"]));
        foreach (string u in urls)
        {
            string zip = Path.Combine(dir, Path.GetFileName(new Uri(u).AbsolutePath));
            log("Downloading " + Path.GetFileName(zip) + "...");
            using (WebClient w = Web()) w.DownloadFile(u, zip);
            using (ZipArchive z = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in z.Entries.Where(x => x.Name != string.Empty))
                {
                    string to = Path.Combine(dir, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    e.ExtractToFile(to, true);
                }
            File.Delete(zip);
        }
        return Directory.GetFiles(dir, "llama-server.exe", SearchOption.AllDirectories).First();
    }

    static string Sh(string s) { return "'" + (s ?? "").Replace("'", "'\\''") + "'"; }

    // Root script: fetches a Linux build into ~/.stalls/<kind> (adding cudaLibs for CUDA).
    public static string RuntimeScript(Build b, string cudaLibs)
    {
        string k = Kind(b.Name, "ubuntu") ?? "cpu";
        return "set -e\nd=~/.stalls/" + k + "; t=$(mktemp -d); cd \"$t\"\n"
            + "command -v unzip >/dev/null || { apt-get update -qq && apt-get install -y -qq unzip curl; }\n"
            + "echo 'Downloading " + b.Name + "...'\ncurl -fsSL --retry 3 -o a " + Sh(b.Url) + "\n"
            + (b.Name.EndsWith(".zip") ? "unzip -q a" : "tar xzf a") + "\n"
            + "f=$(find . -name llama-server -type f | head -n1)\n[ -n \"$f\" ] || { echo 'No llama-server in " + b.Name + "'; exit 1; }\n"
            + "rm -rf \"$d\"; mkdir -p \"$d\"; cp -a \"$(dirname \"$f\")\"/. \"$d\"/; chmod +x \"$d/llama-server\"; cd \"$d\"; rm -rf \"$t\"\n"
            + (k == "cuda" ? cudaLibs + "\n" : "")
            + "echo \"" + k + " is in $d\"\n";
    }

    static string NodeEnv(string name, string role, string poolKey, string runtime)
    {
        return "NODE_NAME=" + Sh(name) + "\nNODE_ROLE=" + Sh(role) + "\nPOOL_KEY=" + Sh(poolKey) + "\nNODE_RUNTIME=" + Sh(runtime) + "\n";
    }

    // Node setup, step 1 (before the restart): the node's settings and what its installer needs.
    public static string NodeScript(string name, string role, string poolKey, string runtime)
    {
        return "set -e\nmkdir -p ~/.stalls\ncat > ~/.stalls/node.env <<'EOF'\n" + NodeEnv(name, role, poolKey, runtime) + "EOF\n"
            + "command -v curl >/dev/null || { apt-get update -qq && apt-get install -y -qq curl; }\n"
            + "echo 'Node settings are in ~/.stalls/node.env'\n";
    }

    // Step 2 (after the restart): fetch the node installer and run it.
    public static string NodeInstallScript(string name, string role, string poolKey, string runtime)
    {
        return "set -ea\n" + NodeEnv(name, role, poolKey, runtime) + "u=" + Sh(NodeInstaller) + "\n"
            + "[ -n \"$u\" ] || { echo 'The node installer address is not set (STALLS_NODE_INSTALLER).'; exit 1; }\n"
            + "curl -fsSL --retry 3 -o ~/.stalls/node-install.sh \"$u\"\nbash ~/.stalls/node-install.sh\n";
    }

    // Step 2 for the offline image, which carries the installer itself.
    public static string NodeImageInstallScript(string name, string role, string poolKey, string runtime)
    {
        return "set -ea\n" + NodeEnv(name, role, poolKey, runtime)
            + "[ -f ~/.stalls/node-install.sh ] || { echo 'The image has no ~/.stalls/node-install.sh.'; exit 1; }\nbash ~/.stalls/node-install.sh\n";
    }
}
