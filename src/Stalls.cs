/*
 * Defines router settings with member entries that carry connection fields and an enabled flag,
 * plus a helper that runs an external process and returns its combined output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

class RouterMember
{
    public string Name = string.Empty;
    public string Url = string.Empty;
    public string Key = string.Empty;
    public string Model = string.Empty;
    public bool On = true;
}
class RouterSettings
{
    public bool Network;
    public bool AutoStart;
    public int Port = 8080;
    public int TimeoutSec = 900;
    public int Rounds = 2;
    public string Mode = Strings.Decode("Q5hSV43aYzL341qXwJg=");
    public string Master = string.Empty;
    public string ApiKey = string.Empty;
    public List<string> Off = new List<string>();
    public List<RouterMember> Members = new List<RouterMember>();
}

static class Os
{
    // Runs a process and returns its output
    public static string Run(string exe, string args, string cwd, int ms)
    {
        // Any exception, such as a missing executable, is returned as its message text rather than
        // thrown.
        try
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, args);
            si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.WorkingDirectory = cwd ?? string.Empty;
            using (Process p = Process.Start(si))
            {
                // Both streams are read asynchronously before waiting, so a child that fills one
                // pipe cannot stall the wait.
                Task<string> err = p.StandardError.ReadToEndAsync();
                Task<string> o = p.StandardOutput.ReadToEndAsync();
                // On timeout the process is killed, and the Results below wait for its streams to
                // close.
                if (!p.WaitForExit(ms)) p.Kill();
                // Standard output comes first, followed by the error text.
                return o.Result + err.Result;
            }
        }
        catch (Exception ex) { return ex.Message; }
    }
}
