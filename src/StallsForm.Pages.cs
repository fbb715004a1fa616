/*
 * Builds four pages: a summary, one card per WSL distro, .wslconfig values with this program's
 * options, and licence activation. Each page sets its title, may add toolbar actions, then stacks
 * cards down the page with a running y and 16 px gaps. Settings reach WslConfig only on Save,
 * while the program options and the licence key are applied as soon as they change or are
 * activated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class StallsForm : Form
{
    // The first page: WSL, the installs, the GPUs and the licence at a glance.
    void PageOverview()
    {
        Title(gh.S("FNqYPOmZJOU="), "WSL, the Linux installs, the GPUs and the licence on this PC");
        int y = 4;
        Card wc = AddCard("WSL", 0, y, W, 110);
        // When WSL is missing, NoWsl fills the card itself; otherwise the version is shown, with
        // unknown for an empty one.
        if (!NoWsl(wc))
            Txt(wc, "Installed, version " + (info.WslVersion != string.Empty ? info.WslVersion : "unknown")
                + (info.StoreWsl ? string.Empty : " (the old WSL built into Windows)"), 18, 48, W - 36, 22, T.Text);
        y += 110 + 16;
        Card ic = AddCard("Linux installs", 0, y, W, 90);
        Txt(ic, distros.Count + " installed, " + distros.Count(d => d.Running) + " running", 18, 48, W - 36, 22, T.Text);
        y += 90 + 16;
        // The height is 60 px plus 24 per GPU, with at least one row so the no-GPU line fits.
        Card gc = AddCard("GPUs", 0, y, W, 60 + Math.Max(1, gpus.Count) * 24);
        if (gpus.Count == 0) Txt(gc, "No GPU found", 18, 48, W - 36, 22, T.Muted);
        for (int i = 0; i < gpus.Count; i++)
            Txt(gc, gpus[i].Name + ", " + T.Gb(gpus[i].TotalGB), 18, 48 + i * 24, W - 36, 22, T.Text);
        y += gc.Height + 16;
        Card lc = AddCard("Licence", 0, y, W, 90);
        Txt(lc, licensed ? "Licensed" : "Free version: " + licWhy, 18, 48, W - 36, 22, licensed ? T.Text : T.Muted);
    }

    // When WSL is not installed, says so on the card with a button that installs it.
    bool NoWsl(Card c)
    {
        // Returns true when it filled the card, so callers skip their normal content.
        if (info.Installed) return false;
        Txt(c, "WSL is not installed on this PC", 18, 48, W - 260, 22, T.Muted);
        Button(c, "Install WSL", W - 220, 44, gh.S("K96UI/6COA=="), delegate { InstallWsl(); }, 200);
        return true;
    }

    // One card per Linux install, with its buttons.
    void PageInstalls()
    {
        Title(gh.S("F8WTO+fQKPyQQOS6Sws="), "The WSL distros on this PC");
        // Without WSL the page shows only the install card and adds no toolbar actions.
        if (!info.Installed) { NoWsl(AddCard("WSL", 0, 4, W, 110)); return; }
        Action("New install", gh.S("K96UI/6COA=="), delegate { NewInstall(string.Empty); });
        Action("Import backup", gh.S("NcOPI/6c"), delegate { ImportBackup(); });
        int y = 4;
        if (distros.Count == 0) AddCard("No Linux install yet", 0, y, W, 60);
        foreach (Wsl.Distro d in distros)
        {
            Card c = AddCard(d.Name, 0, y, W, 120, d.State + ", WSL " + d.Version + (d.Default ? ", default" : string.Empty));
            if (d.Running) c.Stripe = T.Brand1;
            Txt(c, d.BasePath, 18, 48, W - 36, 22, T.Muted);
            // n copies the name for the handlers below.
            string n = d.Name;
            // Stopping refreshes at once through RefreshAll(false); starting goes through
            // StartDistro instead.
            if (d.Running) Button(c, "Stop", 18, 76, string.Empty, delegate { Wsl.Stop(n); RefreshAll(false); }, 100);
            else Button(c, "Start", 18, 76, gh.S("K96UI/6COA=="), delegate { StartDistro(n); }, 100);
            Button(c, "Terminal", 128, 76, string.Empty, delegate { Terminal(n); }, 100);
            // The sender is the button, so the menu opens just below it.
            Button(c, "More...", 238, 76, string.Empty, delegate(object s, EventArgs e)
            {
                Control b = (Control)s;
                MoreMenu(d).Show(b, new Point(0, b.Height));
            }, 100);
            y += 120 + 16;
        }
    }

    // The [wsl2] values of .wslconfig a user sets most, and this program's two options.
    void PageSettings()
    {
        Title(gh.S("DP+xbuyVNeaKWuKl"), WslConfig.FilePath);
        WslConfig wc = WslConfig.Load();
        string mem = string.Empty;
        try
        {
            // GlobalMemoryStatusEx needs the struct's length set before the call. TotalPhys is in
            // bytes, and 1073741824 bytes are one GiB. Any failure leaves mem empty, and the page
            // still builds.
            MemStatus m = new MemStatus { Length = (uint)Marshal.SizeOf(typeof(MemStatus)) };
            if (GlobalMemoryStatusEx(ref m)) mem = "this PC has " + T.Gb(m.TotalPhys / 1073741824.0);
        }
        catch { }
        Card c = AddCard("WSL 2", 0, 4, W, 200, "Empty means WSL's default");
        List<TextBox> boxes = new List<TextBox>();
        // Each row is a .wslconfig key, its label and a hint; only memory has a hint, the PC's
        // total.
        string[][] rows = { new[] { "memory", "Memory (e.g. 8GB)", mem }, new[] { "processors", "Processors", string.Empty }, new[] { "swap", "Swap (e.g. 4GB)", string.Empty } };
        for (int i = 0; i < rows.Length; i++)
        {
            Txt(c, rows[i][1], 18, 58 + i * 32, 160, 22, T.Text);
            TextBox t = new TextBox { Left = 180, Top = 56 + i * 32, Width = 120, Text = wc.Get("wsl2", rows[i][0]) };
            t.TextChanged += delegate { settingsDirty = true; };
            c.Controls.Add(t);
            boxes.Add(t);
            Txt(c, rows[i][2], 312, 58 + i * 32, W - 330, 22, T.Muted);
        }
        Button(c, "Save", 18, 156, gh.S("K96UI/6COA=="), delegate
        {
            // Writes every box, trimmed, back under wsl2 by the same row index before saving. A
            // save error is shown in a message box rather than thrown.
            for (int i = 0; i < rows.Length; i++) wc.Set("wsl2", rows[i][0], boxes[i].Text.Trim());
            try
            {
                wc.Save();
                MessageBox.Show(this, "Saved. WSL applies it after wsl --shutdown.", string.Empty);
            }
            catch (Exception e) { MessageBox.Show(this, "Could not save " + WslConfig.FilePath + ": " + e.Message, string.Empty); }
        }, 100);
        Card o = AddCard("This program", 0, 220, W, 110);
        CheckBox run = new CheckBox { Left = 18, Top = 46, Width = W - 36, Text = "Start with Windows", Checked = cfg.StartWithWindows, ForeColor = T.Text };
        CheckBox tray = new CheckBox { Left = 18, Top = 74, Width = W - 36, Text = "Minimise to the tray", Checked = cfg.MinimizeToTray, ForeColor = T.Text };
        // Start with Windows is stored, saved and also applied through SetRunAtLogin; the tray
        // option is only stored and saved.
        run.CheckedChanged += delegate { cfg.StartWithWindows = run.Checked; cfg.Save(); SetRunAtLogin(run.Checked); };
        tray.CheckedChanged += delegate { cfg.MinimizeToTray = tray.Checked; cfg.Save(); };
        o.Controls.Add(run);
        o.Controls.Add(tray);
    }

    // The licence state and a key to activate.
    void PageLicence()
    {
        Title(gh.S("F8WeK/GDJA=="), licensed ? "Licensed" : "Free version");
        Card s = AddCard(licensed ? "Licensed" : "Free version", 0, 4, W, 90);
        s.Stripe = licensed ? T.Brand1 : T.Muted;
        Txt(s, licWhy, 18, 48, W - 36, 22, T.Muted);
        Card k = AddCard("Activate", 0, 110, W, 110, "Enter the licence key");
        TextBox key = new TextBox { Left = 18, Top = 52, Width = W - 200 };
        k.Controls.Add(key);
        Button(k, "Activate", W - 170, 50, gh.S("K96UI/6COA=="), delegate
        {
            string why;
            // CheckLicense runs whether or not activation succeeded, so licensed and licWhy are
            // current before the page is shown again.
            bool ok = ToolLic.Activate(key.Text, out why);
            CheckLicense();
            MessageBox.Show(this, ok ? "Activated." : "Not activated: " + why, string.Empty);
            Show(gh.S("N8WeK/GDJA=="), true);
        }, 150);
    }
}
