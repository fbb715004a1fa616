using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

// The settings, kept as one JSON file.
class StallsConfig
{
    public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StallsForm.APP, "settings.json");
    static readonly string[] Colors = { "#6C5CE7", "#00B894", "#E17055", "#0984E3", "#FDCB6E", "#E84393", "#00CEC9", "#A29BFE" };

    public string Theme = string.Empty;
    public RouterSettings Router = new RouterSettings();
    public List<Stall> Stalls = new List<Stall>();
    public string BackupDir = string.Empty;
    public string InstallDir = string.Empty;
    public bool VirtFixPending;
    public string VirtFixKind = string.Empty;
    public DateTime VirtFixAt, FeaturesChangedAt;
    public bool StartWithWindows;
    public bool MinimizeToTray;

    public static StallsConfig Load()
    {
        try { return new JavaScriptSerializer().Deserialize<StallsConfig>(File.ReadAllText(FilePath)) ?? new StallsConfig(); }
        catch { return new StallsConfig(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
    }

    // The stall of that name and kind; a new one, with a free port and a colour, when there is none.
    // A new Windows stall is a model stall.
    public Stall Get(string name, string kind)
    {
        Stall s = Stalls.FirstOrDefault(x => x.Name == name && x.Kind == kind);
        if (s != null) return s;
        int port = 8081;
        while (port == Router.Port || Stalls.Any(x => x.Port == port)) port++;
        s = new Stall { Name = name, Kind = kind, Port = port, Color = Colors[Stalls.Count % Colors.Length], Runtime = gh.S("OtmJIQ==") };
        if (s.IsWindows) s.Role = gh.S("NsOZK/M=");
        Stalls.Add(s);
        return s;
    }

    // The MiB of that GPU already promised to the stalls other than `except`.
    public long Promised(string gpuKey, Stall except)
    {
        long sum = 0, v;
        foreach (Stall s in Stalls)
            if (s != except && s.Slices.TryGetValue(gpuKey, out v)) sum += v;
        return sum;
    }

    public void MarkVirtFix() { VirtFixPending = true; VirtFixAt = DateTime.UtcNow; }

    public void MarkFeaturesChanged() { FeaturesChangedAt = DateTime.UtcNow; }

    public bool RestartedSinceVirtFix() { return Booted > VirtFixAt; }

    // When Windows last started, from the time it has been up.
    public static DateTime Booted { get { return DateTime.UtcNow.AddMilliseconds(-(uint)Environment.TickCount); } }
}

class Stall
{
    public string Name = string.Empty;
    public string Kind = string.Empty;
    public string Role = string.Empty;
    public bool AutoStart;
    public string Model = string.Empty;
    public int Port;
    public int Ctx = 16384;
    public string Color = string.Empty;
    public string Runtime = string.Empty;
    public Dictionary<string, long> Slices = new Dictionary<string, long>();

    // The stalls added on the GPUs page run on Windows itself.
    [ScriptIgnore] public bool IsWindows { get { return Kind == gh.S("LMWTKvCHMg=="); } }
}
