using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

// The settings, kept as one JSON file.
class StallsConfig
{
    public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StallsForm.APP, "settings.json");

    public string Theme = string.Empty;
    public RouterSettings Router = new RouterSettings();
    public List<Stall> Stalls = new List<Stall>();
    public string BackupDir = string.Empty;
    public string InstallDir = string.Empty;
    public bool VirtFixPending;
    public string VirtFixKind = string.Empty;
    public bool StartWithWindows;
    public bool MinimizeToTray;

    public static StallsConfig Load() { throw new NotImplementedException(); }
    public void Save() { throw new NotImplementedException(); }
    public Stall Get(string name, string kind) { throw new NotImplementedException(); }
    public long Promised(string gpuKey, Stall except) { throw new NotImplementedException(); }
    public void MarkVirtFix() { throw new NotImplementedException(); }
    public bool RestartedSinceVirtFix() { throw new NotImplementedException(); }
    public void MarkFeaturesChanged() { throw new NotImplementedException(); }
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
    [ScriptIgnore] public bool IsWindows { get { throw new NotImplementedException(); } }
}
