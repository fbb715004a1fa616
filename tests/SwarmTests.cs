using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using NUnit.Framework;

public class SwarmTests
{
    static bool Opens(int port)
    {
        try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; }
    }

    static void Click(Control card, string text)
    {
        Ui.Call(Ui.All(card).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);
    }

    static StallsForm Form(out StallsConfig cfg)
    {
        Setup.Fresh();
        StallsForm f = new StallsForm(null);
        cfg = Ui.Get<StallsConfig>(f, "cfg");
        return f;
    }

    [Test]
    public void WindowsStallStartsFromItsCardReachesReadyAndStops()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        // where StallsForm.GetWindowsLlama puts the Windows build
        string data = Path.Combine(Setup.Temp, "data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        string dir = Path.Combine(data, gh.S(""), gh.S("N8CcI/7dNvuNUOqhVA=="), "cpu");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Setup.Repo, "stubs", "llama-server"), Path.Combine(dir, "llama-server.exe"), true);
        Swarm.ForgetFlags();
        Stall s = cfg.Get("win1", gh.S("LMWTKvCHMg=="));
        s.Port = 18301;
        Click(Ui.Call(f, "SwarmCard", s, 800) as Card, "Start");
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("ready"), Swarm.Of(s).Error);
        Assert.That(Swarm.Running(), Does.Contain(s));
        Click(Ui.Call(f, "SwarmCard", s, 800) as Card, "Stop");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("stopped"));
        Ui.Pump(() => !Opens(18301));
        Assert.That(Swarm.Running(), Does.Not.Contain(s));
    }

    [Test]
    public void WindowsStallWithoutItsBuildFailsAndItsCardOffersToGetIt()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Setup.Temp, "empty"));
        Swarm.ForgetFlags();
        Stall s = cfg.Get("win2", gh.S("LMWTKvCHMg=="));
        Card c = Ui.Call(f, "SwarmCard", s, 800) as Card;
        Assert.That(Ui.All(c).OfType<Button>().Any(b => b.Text == "Get the Windows build"), Is.True);
        Click(c, "Start");
        Ui.Pump(() => Swarm.Of(s).State != "starting");
        Assert.That(Swarm.Of(s).State, Is.EqualTo("failed"));
        Assert.That(Swarm.Of(s).Error, Does.Contain("Windows build"));
    }

    [Test]
    public void RouterCardStartOpensThePortAndStopClosesIt()
    {
        StallsConfig cfg;
        StallsForm f = Form(out cfg);
        cfg.Router.Port = 18310;
        Click(Ui.Call(f, "RouterCard", 800) as Card, "Start the router");
        Assert.That(Router.Running && Opens(18310), Is.True, Router.Problem);
        Click(Ui.Call(f, "RouterCard", 800) as Card, "Stop the router");
        Assert.That(Router.Running || Opens(18310), Is.False);
    }
}
