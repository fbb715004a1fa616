using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

// Puts the stand-ins of stubs/ on PATH and keeps every file the program
// writes in a folder of this run's own.
[SetUpFixture]
public class Setup
{
    public static string Repo, Temp;
    static int machines;
    static System.Diagnostics.Process releases;

    [OneTimeSetUp]
    public void Before()
    {
        Repo = TestContext.CurrentContext.TestDirectory;
        while (!File.Exists(Path.Combine(Repo, "Stalls.csproj"))) Repo = Path.GetDirectoryName(Repo);
        Temp = Path.Combine(Path.GetTempPath(), "stalls-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("STALLS_STUB_LOG", Path.Combine(Temp, "stubs.log"));
        Fresh();
    }

    // The releases stand-in, started once, with Wsl pointed at it.
    public static void Releases()
    {
        if (releases == null)
        {
            releases = System.Diagnostics.Process.Start("python3", Path.Combine(Repo, "stubs", "releases.py") + " 18101");
            System.Threading.Thread.Sleep(1000);
        }
        Wsl.Api = "http://127.0.0.1:18101/repos/";
    }

    [OneTimeTearDown]
    public void After()
    {
        if (releases != null) releases.Kill();
        try { Directory.Delete(Temp, true); } catch { }
    }

    // A new machine with these distros and no settings; in a folder of its own, as an
    // earlier test's window may still be running wsl.exe in the last one.
    public static void Fresh(params string[] distros)
    {
        Environment.SetEnvironmentVariable("STALLS_WSL_HOME", Path.Combine(Temp, "wsl" + ++machines));
        StallsConfig.FilePath = Path.Combine(Temp, "settings.json");
        File.Delete(StallsConfig.FilePath);
        foreach (string n in distros) Assert.That(Wsl.InstallDistro("Debian", n, Path.Combine(Temp, "d", n), null).Ok, Is.True);
    }
}

// Drives the program's windows: answers its dialogs, pumps its messages and
// reaches its private members.
static class Ui
{
    // Each answer is tried on every dialog that is open; one that returns true is used up.
    public static readonly Queue<Func<Form, bool>> Answers = new Queue<Func<Form, bool>>();
    // The text of every dialog closed here.
    public static readonly List<string> Said = new List<string>();
    static Timer timer;

    public static void Answering()
    {
        if (timer != null) return;
        timer = new Timer { Interval = 100 };
        timer.Tick += delegate { Answer(); };
        timer.Start();
    }

    static void Answer()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f is StallsForm || !f.Visible) continue;
            if (Answers.Count > 0 && Answers.Peek()(f)) { Answers.Dequeue(); continue; }
            Button close = All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Close");
            if (f is OpForm ? close != null && close.Enabled : f.GetType().Name.Contains("MessageBox"))
            {
                // Mono's MessageBox draws its text itself: read it from its field
                FieldInfo m = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Said.Add(TextOf(f) + (m != null ? "\n" + m.GetValue(f) : string.Empty));
                f.Close();
            }
        }
    }

    public static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (Control kk in All(k)) yield return kk;
        }
    }

    public static string TextOf(Control c)
    {
        return string.Join("\n", new[] { c.Text }.Concat(All(c).Where(k => k is Label || k is TextBoxBase).Select(k => k.Text)));
    }

    public static void Pump(Func<bool> until, int ms = 20000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        Assert.That(until(), Is.True, "timed out");
    }

    public static object Call(object target, string name, params object[] args)
    {
        MethodInfo m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    // A text typed into a dialog's box, then its button clicked.
    public static bool Answer(Form f, string text, string button)
    {
        TextBox t = All(f).OfType<TextBox>().FirstOrDefault();
        Button b = All(f).OfType<Button>().FirstOrDefault(x => x.Text == button);
        if (t == null || b == null) return false;
        t.Text = text;
        b.PerformClick();
        return true;
    }

    public static void Click(Control c, string text)
    {
        Call(All(c).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);
    }

    // The main window as Program starts it, shown, with its first refresh done; new installs go into this run's folder.
    public static StallsForm Open(string page = null)
    {
        Answering();
        StallsForm f = new StallsForm(page);
        Get<StallsConfig>(f, "cfg").InstallDir = Path.Combine(Setup.Temp, "d");
        f.Show();
        Pump(() => !Get<bool>(f, "refreshing") && Get<Wsl.Info>(f, "info").Installed);
        Application.DoEvents();
        return f;
    }
}
