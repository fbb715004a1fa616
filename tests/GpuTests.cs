using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

public class GpuTests
{
    [Test]
    public void FindGivesTheCardsNvidiaSmiReportsWithTheirSizes()
    {
        List<Gpu> g = Gpus.Find();
        Assert.That(g.Select(x => x.Vendor + "|" + x.Name + "|" + x.TotalMiB + "|" + x.UsedMiB), Is.EqualTo(new[] {
            "NVIDIA|NVIDIA GeForce RTX 4090|24564|1843", "NVIDIA|NVIDIA GeForce RTX 3060|12288|512" }));
        // 12288 MiB divided by 1024 gives exactly 12.0 GB.
        Assert.That(g[1].TotalGB, Is.EqualTo(12.0));
    }

    [Test]
    public void LikeCardsGetKeysOfTheirOwnAndNoDevicesMeansNoCards()
    {
        string data = Path.Combine(Setup.Temp, "gpus.csv");
        try
        {
            // The variable is cleared in the finally block so that later tests get the default
            // cards again.
            Environment.SetEnvironmentVariable("STALLS_NVIDIA_GPUS", data);
            File.WriteAllText(data, "A, 8192, 1\nB, 4096, 2\nA, 8192, 3\n");
            // When names repeat, the second A gets the key A#2 and the first keeps its bare name.
            Assert.That(Gpus.Find().Select(x => x.Key), Is.EqualTo(new[] { "A", "B", "A#2" }));
            File.WriteAllText(data, "");
            Assert.That(Gpus.Find(), Is.Empty);
        }
        finally { Environment.SetEnvironmentVariable("STALLS_NVIDIA_GPUS", null); }
    }

    [Test]
    public void ARunThatOutlivesItsTimeoutIsStoppedWithWhatItSaid()
    {
        DateTime start = DateTime.Now;
        // exec turns the shell into the sleep itself, so there is one process to stop at 500 ms,
        // and the line it printed before that is still returned.
        Assert.That(Os.Run("sh", "-c \"echo up; exec sleep 10\"", null, 500), Is.EqualTo("up\n"));
        Assert.That(DateTime.Now - start, Is.LessThan(TimeSpan.FromSeconds(5)));
    }

    // Stall a holds 0-4096 MiB of an 8192 MiB card, b the next 2048; 1 px is 10.24 MiB.
    static GpuBar Bar(bool editable, List<string> said)
    {
        StallsConfig cfg = new StallsConfig();
        foreach (string n in new[] { "a", "b" })
        {
            Stall s = new Stall { Name = n, Color = "#3366cc" };
            s.Slices["k"] = n == "a" ? 4096 : 2048;
            cfg.Stalls.Add(s);
        }
        GpuBar bar = new GpuBar { Gpu = new Gpu { Key = "k", Name = "card", TotalMiB = 8192 }, Cfg = cfg, Editable = editable, Width = 801 };
        bar.SliceChanged += s => said.Add("changed " + s.Name);
        bar.SlicePicked += s => said.Add("picked " + s.Name);
        return bar;
    }

    static void Mouse(GpuBar bar, string what, int x)
    {
        typeof(GpuBar).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 40, 0) });
    }

    static long Slice(GpuBar bar, int n) { return bar.Cfg.Stalls[n].Slices["k"]; }

    [Test]
    public void DraggingASlicesEndChangesItInStepsUpToWhatTheOthersLeave()
    {
        List<string> said = new List<string>();
        GpuBar bar = Bar(true, said);
        // At 10.24 MiB a pixel, a's end at 4096 MiB lies at 400 px, so pressing at 402 grabs it.
        Mouse(bar, "Down", 402);
        Mouse(bar, "Move", 452);
        Assert.That(Slice(bar, 0), Is.EqualTo(4608));
        // 790 px would be about 8090 MiB, but b holds 2048, so a stops at 8192 - 2048 = 6144.
        Mouse(bar, "Move", 790);
        Assert.That(Slice(bar, 0), Is.EqualTo(6144));
        Mouse(bar, "Move", 3);
        Assert.That(Slice(bar, 0), Is.EqualTo(256));
        Mouse(bar, "Up", 3);
        // There is one event for each move that changed the slice, and releasing the button raises
        // none.
        Assert.That(said, Is.EqualTo(new[] { "changed a", "changed a", "changed a" }));
        Assert.That(Slice(bar, 1), Is.EqualTo(2048));
    }

    [Test]
    public void ABarThatIsNotEditableDoesNotDragButAClickPicks()
    {
        List<string> said = new List<string>();
        GpuBar bar = Bar(false, said);
        // 401 px is just past a's end at 400 px, so the click falls in b and picks it.
        Mouse(bar, "Down", 401);
        Mouse(bar, "Move", 500);
        Mouse(bar, "Up", 500);
        Assert.That(Slice(bar, 0), Is.EqualTo(4096));
        Assert.That(said, Is.EqualTo(new[] { "picked b" }));
    }

    [Test]
    public void ShareEvenlySplitsEachCardBetweenTheStallsThatUseIt()
    {
        Setup.Fresh();
        StallsForm f = Ui.Open();
        List<Gpu> gpus = Ui.Get<List<Gpu>>(f, "gpus");   // the first refresh found them
        StallsConfig cfg = Ui.Get<StallsConfig>(f, "cfg");
        Stall[] s = new[] { "w1", "w2", "w3" }.Select(n => cfg.Get(n, gh.S("LMWTKvCHMg=="))).ToArray();
        s[0].Slices[gpus[0].Key] = 1024;
        s[0].Slices[gpus[1].Key] = 512;
        s[1].Slices[gpus[0].Key] = 20000;
        s[2].Slices[gpus[1].Key] = 256;
        s[2].Slices[gpus[0].Key] = 0;
        Ui.Call(f, "ShareEvenly");
        // Card 0 is shared by w1 and w2, and card 1 by w1 and w3. w3's 0 on card 0 counts as not
        // using it and stays 0, and w2's 20000 comes down to the same share as w1's.
        Assert.That(s.Select(x => string.Join(",", x.Slices.Values)), Is.EqualTo(new[] { "11776,5888", "11776", "5888,0" }));
        // There is one bar for each of the two cards found.
        Assert.That(Ui.All(f).OfType<GpuBar>().Count(), Is.EqualTo(2));
        f.Close();
    }
}
