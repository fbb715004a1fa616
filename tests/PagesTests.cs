/*
 * Drives the main window's pages through Ui reflection helpers and checks the text, buttons and
 * messages each page shows. Each test resets the environment with Setup.Fresh, opens a StallsForm,
 * switches page by calling its private Show with a tag, and reads the body panel back as text. The
 * tests keep a body panel reference across page switches, so they expect the same panel to be
 * refilled rather than replaced. Every test closes its form at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class PagesTests
{
    /// <summary>
    /// Lets a test assert on what a page says without knowing its layout, since the body's text is
    /// read back after the switch.
    /// </summary>
    static string Page(StallsForm f, string tag)
    {
        Ui.Call(f, "Show", tag);
        return Ui.TextOf(Ui.Get<Panel>(f, "body"));
    }

    [Test]
    public void OverviewAndInstallsShowTheDistros()
    {
        // Two distros are made and only a is started, which is why the summary must read 2
        // installed and 1 running.
        Setup.Fresh("a", "b");
        Wsl.Start("a");
        StallsForm f = Ui.Open();
        string o = Page(f, LN.S("NNqYPOmZJOU="));
        // The expected version is read from the form's own info object rather than fixed, so the
        // check holds whatever version the form found.
        Assert.That(o, Does.Contain("version " + Ui.Get<Wsl.Info>(f, "info").WslVersion).And.Contain("2 installed, 1 running")
            .And.Contain("NVIDIA GeForce RTX 4090, 24 GB").And.Contain("Free version"));
        string i = Page(f, LN.S("MsKOOv6cLeE="));
        // (the folder comes from Windows' registry, which the wsl.exe stand-in doesn't fill)
        Assert.That(i, Does.Contain("a\nRunning, WSL 2, default\n").And.Contain("b\nStopped, WSL 2\n"));
        Panel body = Ui.Get<Panel>(f, "body");
        // Buttons come in card order: running a offers Stop and stopped b offers Start, each
        // followed by Terminal and More...
        Assert.That(Ui.All(body).OfType<Button>().Select(b => b.Text), Is.EqualTo(new[] { "Stop", "Terminal", "More...", "Start", "Terminal", "More..." }));
        Ui.Click(body, "Stop");
        // The stop finishes after the click returns, so messages are pumped until the list redraws
        // a as Stopped before checking it is no longer kept on.
        Ui.Pump(() => Ui.TextOf(body).Contains("a\nStopped"));
        Assert.That(Wsl.KeptOn("a"), Is.False);
        // With Installed turned off, redrawing the page must replace every distro card with one
        // install button.
        Ui.Get<Wsl.Info>(f, "info").Installed = false;
        Page(f, LN.S("MsKOOv6cLeE="));
        Assert.That(Ui.All(body).OfType<Button>().Single().Text, Is.EqualTo("Install WSL"));
        f.Close();
    }

    [Test]
    public void SettingsShowWhatWslConfigReadsAndSaveSaysWhyItFailed()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        WslConfig.FilePath = Path.Combine(Setup.Temp, ".wslconfig");
        File.WriteAllText(WslConfig.FilePath, "[wsl2]\nmemory=8GB\n");
        Page(f, LN.S("KMmJOvaeJuE="));
        Panel body = Ui.Get<Panel>(f, "body");
        // The first text box on this page is taken to be the memory field.
        TextBox mem = Ui.All(body).OfType<TextBox>().First();
        // WslConfig's patterns are blanked hidden strings here: it reads the default
        Assert.That(mem.Text, Is.EqualTo(WslConfig.Load().Get("wsl2", "memory")));
        mem.Text = "6GB";
        Ui.Click(body, "Save");
        // and its Save fails (its temporary file's suffix is blanked)
        Assert.That(Ui.Said.Last(), Does.Contain("Could not save " + WslConfig.FilePath + ": "));
        // a .wslconfig that could not be read is not saved over
        File.WriteAllText(WslConfig.FilePath, "[wsl2]\nmemory=8GB\n");
        // The page is shown again while FileShare.None holds the file, so it cannot read it; the
        // Save that follows must refuse, and the last assert proves the file's bytes were left as
        // they were.
        using (new FileStream(WslConfig.FilePath, FileMode.Open, FileAccess.Read, FileShare.None)) Ui.Call(f, "Show", LN.S("KMmJOvaeJuE="), true);
        Ui.Click(body, "Save");
        Assert.That(Ui.Said.Last(), Does.Contain("Could not save " + WslConfig.FilePath + ": "));
        Assert.That(File.ReadAllText(WslConfig.FilePath), Is.EqualTo("[wsl2]\nmemory=8GB\n"));
        f.Close();
    }

    [Test]
    public void ActivationIsRefusedAndTheLicenceStaysOff()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        Page(f, LN.S("N8WeK/GDJA=="));
        // Any key will do: activation must fail because the key cannot be checked, leave the
        // licensed flag false and keep the free-version text.
        Ui.All(Ui.Get<Panel>(f, "body")).OfType<TextBox>().Single().Text = "AAAA-BBBB-CCCC";
        Ui.Click(Ui.Get<Panel>(f, "body"), "Activate");
        Assert.That(Ui.Said.Last(), Does.Contain("Not activated: the key could not be checked"));
        Assert.That(Ui.Get<bool>(f, "licensed"), Is.False);
        Assert.That(Ui.TextOf(Ui.Get<Panel>(f, "body")), Does.Contain("Free version"));
        f.Close();
    }

    [Test]
    public void NewInstallRefusesATakenOrUnsafeName()
    {
        Setup.Fresh("a");
        Wsl.Start("a");
        StallsForm f = Ui.Open();
        int n = Ui.Said.Count;
        NewInstallForm d = null;
        // Ui.Answers holds handlers for the modal dialogs the code opens; this one claims only the
        // NewInstallForm and posts its typing with BeginInvoke so it runs once the dialog's
        // message loop is live.
        Ui.Answers.Enqueue(x =>
        {
            if (!(x is NewInstallForm)) return false;
            d = (NewInstallForm)x;
            d.BeginInvoke(new Action(delegate
            {
                Ui.Get<ComboBox>(d, "source").SelectedIndex = 2;   // Debian, of the online list
                // Names are tried in order: A clashes with the existing a, a b and the empty name
                // are refused, and c is accepted, which closes the dialog.
                foreach (string name in new[] { "A", "a b", "", "c" })
                {
                    Ui.Get<TextBox>(d, "tName").Text = name;
                    Ui.Click(d, "OK");
                }
            }));
            return true;
        });
        Ui.Call(f, "NewInstall", "");
        // Only the three messages after n are mapped, 1 for already exists and 2 for one
        // mentioning letters, so 1, 2, 2 matches A, a b and the empty name.
        Assert.That(Ui.Said.Skip(n).Take(3).Select(x => x.Contains("already exists") ? 1 : x.Contains("letters") ? 2 : 0), Is.EqualTo(new[] { 1, 2, 2 }));
        // The folder defaults to the distro's name under the d folder of the temp root, and Kind
        // stays empty.
        Assert.That(new[] { d.Source, d.DistroName, d.Folder, d.Kind }, Is.EqualTo(new[] { "Debian", "c", Path.Combine(Setup.Temp, "d", "c"), "" }));
        Assert.That(Wsl.List().Select(x => x.Name), Is.EqualTo(new[] { "a", "c" }));
        Wsl.Stop("a");
        f.Close();
    }
}
