/*
 * Tests the saved configuration, stall lookup and slice totals, the restart check after a
 * virtualisation fix, the operation and prompt dialogs, and the navigation and port forwarding of
 * the main window. The config tests work on StallsConfig objects directly, while the dialog tests
 * call Ui.Answering and queue answers so modal forms close without a user. The remaining tests
 * open a StallsForm and call its private members through Ui reflection helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class ShellTests
{
    [Test]
    public void SettingsSurviveASaveAndLoad()
    {
        Setup.Fresh();
        StallsConfig c = StallsConfig.Load();
        Stall s = c.Get("a", gh.S("LN+R"));
        s.Slices["gpu0"] = 2048;
        s.Model = "/m.gguf";
        c.BackupDir = "/b";
        c.Router.Members.Add(new RouterMember { Name = "far" });
        c.Save();
        StallsConfig d = StallsConfig.Load();
        Assert.That(d.Stalls.Single().Slices["gpu0"], Is.EqualTo(2048));
        Assert.That(d.Stalls[0].Model, Is.EqualTo("/m.gguf"));
        Assert.That(d.BackupDir, Is.EqualTo("/b"));
        Assert.That(d.Router.Members[0].Name, Is.EqualTo("far"));
        // Unreadable content must load as a config with no stalls rather than throw.
        File.WriteAllText(StallsConfig.FilePath, "{ not json");
        Assert.That(StallsConfig.Load().Stalls, Is.Empty);
    }

    [Test]
    public void GetFindsOrAddsAStallWithAFreePortAndPromisedCountsTheOthers()
    {
        StallsConfig c = new StallsConfig();
        Stall a = c.Get("a", gh.S("LN+R"));
        // Get returns the same object for a repeated name and kind, and a second kind under the
        // same name makes a separate stall.
        Assert.That(c.Get("a", gh.S("LN+R")), Is.SameAs(a));
        Stall w = c.Get("a", gh.S("LMWTKvCHMg=="));
        Assert.That(w, Is.Not.SameAs(a));
        Assert.That(w.IsWindows && !a.IsWindows, Is.True);
        // Each new stall gets a port that no other stall and not the router uses.
        Assert.That(w.Port, Is.Not.EqualTo(a.Port));
        Assert.That(new[] { a.Port, w.Port }, Has.None.EqualTo(c.Router.Port));
        Assert.That(a.Runtime, Is.EqualTo(gh.S("OtmJIQ==")));
        a.Slices["g"] = 1024;
        w.Slices["g"] = 512;
        w.Slices["h"] = 256;
        // Promised sums one GPU key's slices over the stalls, leaving out the one passed: 1024 +
        // 512 = 1536 with none left out, 512 once a is left out; the h slice never counts toward
        // g.
        Assert.That(c.Promised("g", null), Is.EqualTo(1536));
        Assert.That(c.Promised("g", a), Is.EqualTo(512));
    }

    [Test]
    public void VirtFixWaitsForARestart()
    {
        StallsConfig c = new StallsConfig();
        c.MarkVirtFix();
        Assert.That(c.VirtFixPending, Is.True);
        Assert.That(c.RestartedSinceVirtFix(), Is.False);
        // A fix time one minute before StallsConfig.Booted means the machine booted after the fix,
        // which RestartedSinceVirtFix counts as a restart.
        c.VirtFixAt = StallsConfig.Booted.AddMinutes(-1);
        Assert.That(c.RestartedSinceVirtFix(), Is.True);
    }

    [Test]
    public void OpFormIsOkOnlyWhenTheWorkDidNotFail()
    {
        Ui.Answering();
        // OpForm.Show runs the work, shows what it logs and the text it returns, and reports Ok; a
        // return starting with the gh.S prefix, or an exception, makes Ok false.
        Assert.That(OpForm.Show(null, "t", log => { log("working"); return "done"; }).Ok, Is.True);
        Assert.That(Ui.Said.Last(), Does.Contain("working").And.Contain("done"));
        Assert.That(OpForm.Show(null, "t", log => gh.S("eg==") + "broke").Ok, Is.False);
        Assert.That(OpForm.Show(null, "t", log => { throw new IOException("gone"); }).Ok, Is.False);
        Assert.That(Ui.Said.Last(), Does.Contain("gone"));
    }

    [Test]
    public void AskGivesTheTextOrNullOnCancel()
    {
        Ui.Answering();
        // The queued handler types into the prompt and presses the named button; Cancel must give
        // null, not the typed text.
        Ui.Answers.Enqueue(f => Ui.Answer(f, "typed", "OK"));
        Assert.That(Ask.Text(null, "t", "p", "x"), Is.EqualTo("typed"));
        Ui.Answers.Enqueue(f => Ui.Answer(f, "typed", "Cancel"));
        Assert.That(Ask.Text(null, "t", "p", "x"), Is.Null);
    }

    [Test]
    public void EachNavEntryOpensItsPage()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        foreach (NavItem n in Ui.All(f).OfType<NavItem>().ToList())
        {
            Ui.Call(n, "OnClick", EventArgs.Empty);
            // DoEvents lets messages left by the click run before the page, selection, body and
            // title are checked.
            Application.DoEvents();
            Assert.That(Ui.Get<string>(f, "page"), Is.EqualTo(n.Tag));
            Assert.That(n.Selected, Is.True);
            Assert.That(Ui.Get<Panel>(f, "body").Controls.Count, Is.GreaterThan(0), (string)n.Tag);
            Assert.That(Ui.Get<Label>(f, "lTitle").Text, Is.Not.Empty, (string)n.Tag);
        }
        f.Close();
    }

    [Test]
    public void RefreshForwardOpensEachRunningNode()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        Wsl.Run("--import n1 " + Path.Combine(Setup.Temp, "n1") + " /dev/null", 30000, null, null);
        Wsl.Start("n1");
        // The pump waits until the form's distros list holds the one new distro, since the node
        // role can only be set on a stall for a distro the form knows.
        Ui.Call(f, "RefreshAll", true);
        Ui.Pump(() => Ui.Get<System.Collections.Generic.List<Wsl.Distro>>(f, "distros").Count == 1);
        // The node role is what makes RefreshForward add a port proxy for n1; deleting stubs.log
        // first keeps the log read afterwards to this call's commands.
        Ui.Get<StallsConfig>(f, "cfg").Get("n1", gh.S("LN+R")).Role = "node";
        File.Delete(Path.Combine(Setup.Temp, "stubs.log"));
        Ui.Call(f, "RefreshForward");
        string log = Path.Combine(Setup.Temp, "stubs.log");
        Ui.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("portproxy add"));
        Assert.That(File.ReadAllText(log), Does.Contain("localport=8081"));
        Wsl.Stop("n1");
        f.Close();
    }
}
