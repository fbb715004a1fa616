/*
 * Exercises starting and stopping stalls and the router, through their cards on the main window
 * and through Swarm directly. Form resets the environment, turns on automatic dialog answers,
 * builds a StallsForm that is never opened with Ui.Open, and hands back its config so tests edit
 * the stalls the form sees. A start is awaited by pumping until Swarm.Of(s).State leaves starting,
 * and a port is taken as closed once a TCP connect to it fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

public class SwarmTests
{
    /// <summary>
    /// True only if a loopback TCP connection succeeds; any exception counts as closed.
    /// </summary>
    static bool Opens(int port)
    {
        try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; }
    }

    static StallsForm Form(out StallsConfig cfg)
    {
        Setup.Fresh();
        Ui.Answering();
        StallsForm f = new StallsForm(null);
        cfg = Ui.Get<StallsConfig>(f, "cfg");
        return f;
    }

    [Test]
    public void WindowsStallStartsFromItsCardReachesReadyAndStops()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        // XDG_DATA_HOME points into the temp root, so the Windows build is unpacked into, and
        // found in, a folder the test owns.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Setup.Temp, "data"));
        Setup.Releases();
        // where StallsForm.GetWindowsLlama puts it; its kind choice rests on hidden strings
        string error, dir = Directory.CreateDirectory(Path.Combine(Setup.Temp, "data", gh.S(""), gh.S("N8CcI/7dNvuNUOqhVA=="))).FullName;
        Wsl.GetWindowsLlama(Wsl.WindowsBuilds(out error)["cpu"], dir, l => { });
        Swarm.ForgetFlags();
        // the GPUs page's first action adds it; both pages are licensed, so the try begins behind that check
        typeof(StallsForm).GetField("licensed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, true);
        Ui.Call(f, "Show", gh.S("PNyIPQ=="), true);
        // Clicking the page's first action creates the Windows stall, which Single then finds in
        // the config.
        Ui.Call(Ui.Get<FlowLayoutPanel>(f, "actions").Controls[0], "OnClick", EventArgs.Empty);
        Stall s = cfg.Stalls.Single(x => x.IsWindows);
        // A fixed port keeps the later TCP checks aimed at this stall.
        s.Port = 18301;
        // Each call redraws the page and finds this stall's card by its first control's text, so
        // every click goes to a card of the current page.
        Func<Card> card = () => {
            Ui.Call(f, "Show", gh.S("KNucPPI="), true);
            return Ui.All(Ui.Get<Panel>(f, "body")).OfType<Card>().Single(c => c.Controls[0].Text == s.Name);
        };
        Ui.Click(card(), "Start");
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("ready"), Swarm.Of(s).Error);
        Assert.That(Swarm.Running(), Does.Contain(s));
        Ui.Click(card(), "Stop");
        // Stop sets the state at once, but the port can close later, hence the pump before
        // checking Running.
        Assert.That(Swarm.Of(s).State, Is.EqualTo("stopped"));
        Ui.Pump(() => !Opens(18301));
        Assert.That(Swarm.Running(), Does.Not.Contain(s));
    }

    [Test]
    public void WindowsStallWithoutItsBuildFailsAndItsCardOffersToGetIt()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        // An empty data folder means no Windows build: the card must offer to get it and a start
        // must fail naming the build.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Setup.Temp, "empty"));
        Swarm.ForgetFlags();
        Stall s = cfg.Get("win2", gh.S("LMWTKvCHMg=="));
        // SwarmCard builds the card straight from the stall without showing any page.
        Card c = Ui.Call(f, "SwarmCard", s, 800) as Card;
        Assert.That(Ui.All(c).OfType<Button>().Any(b => b.Text == "Get the Windows build"), Is.True);
        Ui.Click(c, "Start");
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("failed"));
        Assert.That(Swarm.Of(s).Error, Does.Contain("Windows build"));
    }

    [Test]
    public void ModelStallSetUpRunsItsBuildOnItsSlicesAndStops()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        Assert.That(Wsl.InstallDistro("Ubuntu", "d1", Path.Combine(Setup.Temp, "vhd"), null).Ok, Is.True);
        Setup.Releases();
        // SetupModelStall puts the cpu build into d1 and records cpu as its runtime; the last
        // message said becomes the failure reason.
        Assert.That(Ui.Call(f, "SetupModelStall", "d1", new List<string> { "cpu" }), Is.True, Ui.Said.LastOrDefault());
        Stall s = cfg.Get("d1", gh.S("LN+R"));
        Assert.That(s.Runtime, Is.EqualTo("cpu"));
        s.Port = 18302;
        // Only g1 gets a slice, so the launch line must select device index 1 and pass the 4096
        // slice as the tensor split with -ngl 999, while g0 with the same total is left out.
        s.Slices["g1"] = 4096;
        var gpus = new List<Gpu> { new Gpu { Key = "g0", TotalMiB = 8192 }, new Gpu { Key = "g1", TotalMiB = 8192 } };
        var log = new List<string>();
        Swarm.ForgetFlags();
        // The log callback runs off the test thread, so the list is locked both when adding and
        // when searching.
        Swarm.Start(s, cfg, gpus, l => { lock (log) log.Add(l); });
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("ready"), Swarm.Of(s).Error);
        lock (log) Assert.That(log.Any(l => l.Contains("CUDA_VISIBLE_DEVICES=1 ") && l.Contains("cpu/llama-server") && l.Contains("-ngl 999 --tensor-split 4096")), Is.True);
        Swarm.Stop(s);
        Ui.Pump(() => !Opens(18302));
    }

    [Test]
    public void StallWhoseDistroCannotOpenGoesThroughRemake()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        Wsl.InstallDistro("Ubuntu", "d2", Path.Combine(Setup.Temp, "vhd2"), null);
        // Removing the folder under STALLS_WSL_HOME leaves d2 registered but unable to open.
        Directory.Delete(Path.Combine(Environment.GetEnvironmentVariable("STALLS_WSL_HOME"), "d2"), true);   // it no longer opens
        Stall s = cfg.Get("d2", gh.S("LN+R"));
        // RemakeStall deletes it and installs it again; from a blanked source here, so that fails
        Swarm.Start(s, cfg, null, null);
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("failed"));
        // The failed remake must still leave d2 unregistered.
        Assert.That(Wsl.List().Any(d => d.Name == "d2"), Is.False);
        // null from Remake: go on
        var made = new List<string>();
        // A Remake hook that records the name and returns null lets the start continue past the
        // remake, so it then fails for lack of a build.
        Swarm.Remake = (n, l) => { made.Add(n); return null; };
        Swarm.Start(s, cfg, null, null);
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(made, Is.EqualTo(new[] { "d2" }));
        Assert.That(Swarm.Of(s).Error, Does.StartWith("no llama.cpp build"));
    }

    [Test]
    public void RouterCardStartOpensThePortAndStopClosesIt()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        cfg.Router.Port = 18310;
        // RouterCard is built again for each click so its button matches the router's current
        // state; Router.Problem explains a failed start.
        Ui.Click(Ui.Call(f, "RouterCard", 800) as Card, "Start the router");
        Assert.That(Router.Running && Opens(18310), Is.True, Router.Problem);
        Ui.Click(Ui.Call(f, "RouterCard", 800) as Card, "Stop the router");
        Assert.That(Router.Running || Opens(18310), Is.False);
    }
}
