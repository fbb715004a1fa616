using System;
using System.Collections.Generic;

// The model servers that run in stalls.
static class Swarm
{
    public class Server { public string State = "stopped", Error = string.Empty; }

    public static string CudaLibsScript { get; set; } = string.Empty;
    public static Func<string, Action<string>, string> Remake;

    public static Server Of(Stall s) { throw new NotImplementedException(); }
    public static IEnumerable<Stall> Running() { throw new NotImplementedException(); }
    public static void Start(Stall s, StallsConfig cfg, List<Gpu> gpus, Action<string> log) { throw new NotImplementedException(); }
    public static void Stop(Stall s) { throw new NotImplementedException(); }
    public static void StopAll() { throw new NotImplementedException(); }
    public static void ForgetFlags() { throw new NotImplementedException(); }
    public static void EnsureOpens(Stall s, Action<string> log) { throw new NotImplementedException(); }
    public static List<string> Installed(string distro) { throw new NotImplementedException(); }
}
