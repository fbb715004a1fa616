using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

// The model servers that run in stalls.
static class Swarm
{
    // A stall's server: stopped, starting, ready or failed, and what went wrong.
    public class Server { public string State = "stopped", Error = string.Empty, Last = string.Empty; public Stall Stall; public Process P; public object Run; }

    public static string CudaLibsScript { get; set; } = string.Empty;
    public static Func<string, Action<string>, string> Remake;

    static readonly Dictionary<string, Server> servers = new Dictionary<string, Server>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, List<string>> builds = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    static string winExe;

    public static Server Of(Stall s)
    {
        lock (servers)
        {
            Server v;
            if (!servers.TryGetValue(s.Name, out v)) servers[s.Name] = v = new Server();
            v.Stall = s;
            return v;
        }
    }

    public static IEnumerable<Stall> Running()
    {
        lock (servers) return servers.Values.Where(v => v.State == "starting" || v.State == "ready").Select(v => v.Stall).ToList();
    }

    // Starts the stall's server in the background and waits there until it answers /health.
    public static void Start(Stall s, StallsConfig cfg, List<Gpu> gpus, Action<string> log)
    {
        log = log ?? delegate { };
        Stop(s);
        Server v = Of(s);
        object run = new object();
        lock (v) { v.Run = run; v.State = "starting"; v.Error = v.Last = string.Empty; }
        new Thread(delegate()
        {
            try
            {
                Process p = new Process { StartInfo = Info(s, gpus ?? new List<Gpu>(), log) };
                DataReceivedEventHandler line = (o, e) => { if (e.Data == null) return; v.Last = e.Data; log(e.Data); };
                p.OutputDataReceived += line; p.ErrorDataReceived += line;
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                lock (v) { if (v.Run != run) { Kill(p); return; } v.P = p; }
                DateTime end = DateTime.Now.AddMinutes(10);
                while (!p.HasExited && !Healthy(s.Port))
                {
                    if (DateTime.Now > end) { Kill(p); Set(v, run, "failed", "no answer on /health for 10 minutes"); return; }
                    Thread.Sleep(300);
                }
                if (!p.HasExited) { Set(v, run, "ready", string.Empty); log(s.Name + " is ready on port " + s.Port); }
                p.WaitForExit();
                Set(v, run, "failed", "the server ended: " + v.Last);
            }
            catch (Exception e) { Set(v, run, "failed", e.Message); log(e.Message); }
        }) { IsBackground = true }.Start();
    }

    // How the stall's server is started: on its port with its context and model, on the GPUs of its slices.
    static ProcessStartInfo Info(Stall s, List<Gpu> gpus, Action<string> log)
    {
        var mine = gpus.Where(g => { long m; return s.Slices.TryGetValue(g.Key, out m) && m > 0; }).ToList();
        string vis = string.Join(",", mine.Select(g => gpus.Where(x => x.Vendor == g.Vendor).ToList().IndexOf(g)));
        string args = " --host 0.0.0.0 --port " + s.Port + " -c " + s.Ctx
            + (mine.Count == 0 ? " -ngl 0" : " -ngl 999 --tensor-split " + string.Join(",", mine.Select(g => s.Slices[g.Key])));
        string[] env = { "CUDA_VISIBLE_DEVICES", "HIP_VISIBLE_DEVICES", "GGML_VK_VISIBLE_DEVICES" };
        ProcessStartInfo si;
        if (s.IsWindows)
        {
            string exe = WindowsExe();
            if (exe == null) throw new Exception("the Windows build of llama.cpp is not here yet: get it first");
            si = new ProcessStartInfo(exe, (s.Model != string.Empty ? "-m \"" + s.Model + "\"" : string.Empty) + args);
            foreach (string e in env) si.EnvironmentVariables[e] = vis;
        }
        else
        {
            EnsureOpens(s, log);
            string kind = s.Runtime == gh.S("OtmJIQ==") ? Installed(s.Name).FirstOrDefault() : s.Runtime;
            if (kind == null) throw new Exception("no llama.cpp build in " + s.Name + ": install one first");
            // a Windows path as the distro mounts it
            string model = Regex.Replace(s.Model, @"^([A-Za-z]):\\", m => "/mnt/" + m.Groups[1].Value.ToLowerInvariant() + "/").Replace('\\', '/');
            // -e: bash gets the line as one argument, quotes kept; killing wsl.exe ends the server
            si = new ProcessStartInfo(Wsl.Exe, "-d " + Wsl.Arg(s.Name) + " -u root -e bash -c \"" + string.Join(" ", env.Select(e => e + "=" + vis))
                + " exec ~/.stalls/" + kind + "/llama-server" + (model != string.Empty ? " -m '" + model.Replace("'", "'\\''") + "'" : string.Empty) + args + "\"");
        }
        si.UseShellExecute = false; si.CreateNoWindow = true;
        si.RedirectStandardOutput = si.RedirectStandardError = true;
        log(si.FileName + " " + si.Arguments);
        return si;
    }

    static void Set(Server v, object run, string state, string error)
    {
        lock (v) if (v.Run == run) { v.State = state; v.Error = error; }
    }

    static bool Healthy(int port)
    {
        try
        {
            var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/health");
            rq.Proxy = null; rq.Timeout = 3000;
            using (var r = (HttpWebResponse)rq.GetResponse()) return r.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    static void Kill(Process p)
    {
        try { p.Kill(); } catch { }
    }

    public static void Stop(Stall s)
    {
        Server v = Of(s);
        Process p;
        lock (v) { v.Run = null; p = v.P; v.P = null; v.State = "stopped"; v.Error = string.Empty; }
        if (p != null) Kill(p);
    }

    public static void StopAll()
    {
        List<Server> all;
        lock (servers) all = servers.Values.ToList();
        foreach (Server v in all) Stop(v.Stall);
    }

    public static void ForgetFlags()
    {
        lock (builds) builds.Clear();
        winExe = null;
    }

    // The distro must start and run a command; if it can't, it is made again.
    public static void EnsureOpens(Stall s, Action<string> log)
    {
        log = log ?? delegate { };
        if (Wsl.Root(s.Name, "true", log, 120000).Ok) return;
        log(s.Name + " does not open: making it again");
        lock (builds) builds.Remove(s.Name);
        string err = Remake(s.Name, log);
        if (err != null) throw new Exception(err);
    }

    // The llama.cpp builds in the distro: the folders of ~/.stalls that hold an executable llama-server.
    public static List<string> Installed(string distro)
    {
        lock (builds) if (builds.ContainsKey(distro)) return builds[distro];
        var r = Wsl.Root(distro, "cd ~/.stalls 2>/dev/null && for d in */; do [ -x \"$d/llama-server\" ] && echo \"build:${d%/}\"; done; true", null, 60000);
        var list = r.Out.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("build:")).Select(x => x.Substring(6)).ToList();
        if (r.Ok) lock (builds) builds[distro] = list;
        return list;
    }

    // The Windows build of llama-server that StallsForm.GetWindowsLlama put in place, or null.
    public static string WindowsExe()
    {
        if (winExe != null && File.Exists(winExe)) return winExe;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), gh.S(""), gh.S("N8CcI/7dNvuNUOqhVA=="));
        return winExe = !Directory.Exists(dir) ? null
            : Directory.GetFiles(dir, "llama-server.exe", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
    }
}
