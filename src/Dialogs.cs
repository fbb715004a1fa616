using System;
using System.Collections.Generic;
using System.Windows.Forms;

// A modal window that runs a piece of work and shows its lines and its result.
class OpForm : Form
{
    public bool Ok;
    public static OpForm Show(IWin32Window owner, string title, Func<Action<string>, string> work) { throw new NotImplementedException(); }
}

static class Ask
{
    public static string Text(IWin32Window owner, string title, string prompt, string initial) { throw new NotImplementedException(); }
}

class NewInstallForm : Form
{
    public string Source = string.Empty, DistroName = string.Empty, Folder = string.Empty, Kind = string.Empty;
    public string Role = string.Empty, PoolKey = string.Empty, Runtime = string.Empty;
    public List<string> Builds;
    public NewInstallForm(List<string> distroNames, List<string[]> online, List<Gpu> gpus, string defaultDir, string poolKey) { }
}

class VirtFixForm : Form
{
    public bool MakeInstall;
    public VirtFixForm(StallsConfig cfg, string why) { }
}
