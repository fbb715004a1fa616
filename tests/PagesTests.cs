using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class PagesTests
{
    static StallsForm Form()
    {
        Setup.Fresh();
        Ui.Answering();
        StallsForm f = new StallsForm(null);
        f.GetType().GetField("info", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(f, new Wsl.Info { Installed = true, StoreWsl = true, WslVersion = "2.3.26.0" });
        Ui.Get<List<Wsl.Distro>>(f, "distros").AddRange(new[] {
            new Wsl.Distro { Name = "Ubuntu", State = "Running", Running = true, Default = true, Version = 2, BasePath = "/d/Ubuntu" },
            new Wsl.Distro { Name = "Debian", State = "Stopped", Version = 2, BasePath = "/d/Debian" } });
        Ui.Get<List<Gpu>>(f, "gpus").Add(new Gpu { Vendor = "NVIDIA", Name = "RTX 4090", TotalMiB = 24576 });
        return f;
    }

    static string Page(StallsForm f, string tag)
    {
        Ui.Call(f, "Show", tag);
        return Ui.TextOf(Ui.Get<Panel>(f, "body"));
    }

    static void Click(Control c, string text)
    {
        Ui.Call(Ui.All(c).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);
    }

    [Test]
    public void OverviewAndInstallsShowTheDistros()
    {
        StallsForm f = Form();
        string o = Page(f, LN.S("NNqYPOmZJOU="));
        Assert.That(o, Does.Contain("version 2.3.26.0").And.Contain("2 installed, 1 running").And.Contain("RTX 4090, 24 GB").And.Contain("Free version"));
        string i = Page(f, LN.S("MsKOOv6cLeE="));
        Assert.That(i, Does.Contain("Ubuntu\nRunning, WSL 2, default\n/d/Ubuntu").And.Contain("Debian\nStopped, WSL 2\n/d/Debian"));
        Assert.That(Ui.All(Ui.Get<Panel>(f, "body")).OfType<Button>().Select(b => b.Text), Is.EqualTo(new[] { "Stop", "Terminal", "More...", "Start", "Terminal", "More..." }));
        Ui.Get<Wsl.Info>(f, "info").Installed = false;
        Page(f, LN.S("MsKOOv6cLeE="));
        Assert.That(Ui.All(Ui.Get<Panel>(f, "body")).OfType<Button>().Single().Text, Is.EqualTo("Install WSL"));
        f.Dispose();
    }

    [Test]
    public void SettingsShowWhatWslConfigReadsAndSaveSaysWhyItFailed()
    {
        StallsForm f = Form();
        WslConfig.FilePath = Path.Combine(Setup.Temp, ".wslconfig");
        File.WriteAllText(WslConfig.FilePath, "[wsl2]\nmemory=8GB\n");
        Page(f, LN.S("KMmJOvaeJuE="));
        Panel body = Ui.Get<Panel>(f, "body");
        TextBox mem = Ui.All(body).OfType<TextBox>().First();
        // WslConfig's patterns are blanked hidden strings here: it reads the default
        Assert.That(mem.Text, Is.EqualTo(WslConfig.Load().Get("wsl2", "memory")));
        mem.Text = "6GB";
        Click(body, "Save");
        // and its Save fails (its temporary file's suffix is blanked)
        Assert.That(Ui.Said.Last(), Does.Contain("Could not save " + WslConfig.FilePath + ": "));
        f.Dispose();
    }

    [Test]
    public void ActivationIsRefusedAndTheLicenceStaysOff()
    {
        StallsForm f = Form();
        Page(f, LN.S("N8WeK/GDJA=="));
        Ui.All(Ui.Get<Panel>(f, "body")).OfType<TextBox>().Single().Text = "AAAA-BBBB-CCCC";
        Click(Ui.Get<Panel>(f, "body"), "Activate");
        Assert.That(Ui.Said.Last(), Does.Contain("Not activated: the key could not be checked"));
        Assert.That(Ui.Get<bool>(f, "licensed"), Is.False);
        Assert.That(Ui.TextOf(Ui.Get<Panel>(f, "body")), Does.Contain("Free version"));
        f.Dispose();
    }

    [Test]
    public void NewInstallRefusesATakenOrUnsafeName()
    {
        Ui.Answering();
        var f = new NewInstallForm(new List<string> { "Ubuntu" }, new List<string[]> { new[] { "Debian", "Debian GNU/Linux" } },
            new List<Gpu>(), Path.Combine(Setup.Temp, "installs"), "pool");
        f.Show();
        TextBox name = Ui.Get<TextBox>(f, "tName");
        foreach (string bad in new[] { "ubuntu", "a b", "" })
        {
            name.Text = bad;
            Click(f, "OK");
            Assert.That(f.DialogResult, Is.Not.EqualTo(DialogResult.OK), bad);
        }
        Assert.That(Ui.Said.Last(), Does.Contain("letters"));
        name.Text = "Box1";
        Click(f, "OK");
        Assert.That(f.DialogResult, Is.EqualTo(DialogResult.OK));
        Assert.That(new[] { f.Source, f.DistroName, f.Folder, f.Kind }, Is.EqualTo(new[] { "image", "Box1", Path.Combine(Setup.Temp, "installs", "Box1"), "" }));
        f.Dispose();
    }
}
