/*
 * Small modal windows for the actions. OpForm runs a work delegate on a background thread and
 * streams its log lines into a read-only box through BeginInvoke, and it can only be closed once
 * the final message is shown. Ask.Text collects one line of text. NewInstallForm lays out its rows
 * top to bottom and copies its fields to public members only when they pass its checks.
 * VirtFixForm explains the virtualisation fix and records whether the user asked to install again.
 * Callers read each result from public fields after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// A modal window that runs a piece of work on a background thread, shows each
// line it logs and then the message it returns. It closes only when the work is done.
class OpForm : Form
{
    /// <summary>
    /// Set on the worker thread before the final message is posted. Because closing stays blocked
    /// until that post runs, the value is final once Show returns.
    /// </summary>
    public bool Ok;
    readonly TextBox box;
    readonly Button close;

    OpForm(string title)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 360);
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = T.Bg;
        ForeColor = T.Text;
        box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = T.Card, ForeColor = T.Text, Font = T.F(9f) };
        close = new Button { Text = "Close", Enabled = false, Dock = DockStyle.Bottom, Height = 34 };
        close.Click += delegate { Close(); };
        // The Fill box is added before the bottom-docked button, so the button takes its strip
        // first and the box fills the rest. Swapping the two Add calls would let the box cover the
        // button.
        Controls.Add(box);
        Controls.Add(close);
        // Cancels every close while the button is disabled, including the title-bar button and
        // Alt+F4. The button is enabled only after the work's result has been posted.
        FormClosing += (s, e) => e.Cancel = !close.Enabled;
    }

    void Log(string line)
    {
        // Runs on the worker thread, so the append is queued onto the UI thread instead of
        // touching the box directly. Lines appear in the order they were logged.
        BeginInvoke(new Action(delegate { box.AppendText(line + Environment.NewLine); }));
    }

    // Returns after the user closes it. A message that starts with the failure mark, or a throw, is not Ok.
    public static OpForm Show(IWin32Window owner, string title, Func<Action<string>, string> work)
    {
        OpForm f = new OpForm(title);
        // The worker starts from Shown, when the window handle already exists, so its BeginInvoke
        // calls have a handle to post to.
        f.Shown += delegate
        {
            // A background thread, so a running job does not keep the process alive after the app
            // exits.
            new Thread(delegate()
            {
                string msg;
                // A null result counts as an empty message, which is Ok. Only a message starting
                // with the failure mark counts as failed.
                try { msg = work(f.Log) ?? string.Empty; f.Ok = !msg.StartsWith(gh.S("eg==")); }
                catch (Exception e) { msg = gh.S("eg==") + e.Message; f.Ok = false; }
                f.BeginInvoke(new Action(delegate
                {
                    f.box.AppendText(Environment.NewLine + msg);
                    f.close.Enabled = true;
                    f.close.Focus();
                }));
            }) { IsBackground = true }.Start();
        };
        // Blocks until the user closes the window. The form is disposed but still returned, so the
        // caller can read Ok, which is a plain field.
        f.ShowDialog(owner);
        f.Dispose();
        return f;
    }
}

static class Ask
{
    // A line of text from the user; null on Cancel.
    public static string Text(IWin32Window owner, string title, string prompt, string initial)
    {
        // The using disposes the dialog after its text has been read.
        using (Form f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(440, 134), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
        {
            TextBox t = new TextBox { Text = initial ?? string.Empty, Left = 14, Top = 58, Width = 412 };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 262, Top = 94, Width = 78 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 348, Top = 94, Width = 78 };
            // UseMnemonic is off so an & in the prompt, for example one inside a name, shows
            // literally.
            f.Controls.Add(new Label { Text = prompt, Left = 14, Top = 12, Width = 412, Height = 40, UseMnemonic = false });
            f.Controls.AddRange(new Control[] { t, ok, cancel });
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            // Closing with the title-bar button also yields Cancel and so null. OK returns the
            // text untrimmed, even when it is empty.
            return f.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
        }
    }
}

// Asks what to install: the source, a name, a folder, and what the install is for.
class NewInstallForm : Form
{
    /// <summary>
    /// These stay empty until Check passes and fills them.
    /// </summary>
    public string Source = string.Empty, DistroName = string.Empty, Folder = string.Empty, Kind = string.Empty;
    public string Role = string.Empty, PoolKey = string.Empty, Runtime = string.Empty;
    /// <summary>
    /// Null when no builds were typed.
    /// </summary>
    public List<string> Builds;
    /// <summary>
    /// The caller's list of existing names, used for case-insensitive clash checks.
    /// </summary>
    readonly List<string> taken;
    /// <summary>
    /// Each row holds an id in element 0, which becomes Source, and a display name in element 1.
    /// The combo's items are shifted by one because item 0 is the offline image.
    /// </summary>
    readonly List<string[]> online;
    readonly ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox tName = new TextBox(), tFolder = new TextBox(), tRole = new TextBox(), tPool = new TextBox(), tRuntime = new TextBox(), tBuilds = new TextBox();
    readonly RadioButton rPlain = new RadioButton { Text = "A plain Linux install", Checked = true },
        rNode = new RadioButton { Text = "A node (joins a pool)" }, rModel = new RadioButton { Text = "A model stall (runs model servers)" };
    /// <summary>
    /// Top of the next row; Row advances it.
    /// </summary>
    int y = 14;

    public NewInstallForm(List<string> distroNames, List<string[]> online, List<Gpu> gpus, string defaultDir, string poolKey)
    {
        taken = distroNames;
        this.online = online;
        Text = "New Linux install";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        source.Items.Add("The offline image (no download)");
        foreach (string[] o in online) source.Items.Add(o[1] + " (" + o[0] + ")");
        source.SelectedIndex = 0;
        Row("Source", source, 370);
        // Picks the first StallN whose name is not taken, ignoring case. With Stall1 and stall2
        // taken, the default is Stall3.
        int n = 1;
        while (taken.Any(x => x.Equals("Stall" + n, StringComparison.OrdinalIgnoreCase))) n++;
        // The default folder ends in exactly one separator: "D:\VMs\\" becomes "D:\VMs\". last
        // holds the name the folder was last built from.
        string dir = defaultDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, last = "Stall" + n;
        tName.Text = last;
        // Example: Stall3 gives D:\VMs\Stall3, and typing Box makes it D:\VMs\Box. After a hand
        // edit or Browse, the folder no longer equals dir plus last, so it stays put; last is
        // still updated.
        tFolder.Text = dir + last;
        // the folder follows the name until it is changed by hand
        tName.TextChanged += delegate { if (tFolder.Text == dir + last) tFolder.Text = dir + tName.Text.Trim(); last = tName.Text.Trim(); };
        Row("Name", tName, 370);
        // Placed at the current y before Row advances it, so the button sits beside the 280-wide
        // folder box, which ends at 410.
        Button browse = new Button { Text = "Browse...", Left = 416, Top = y, Width = 84 };
        Row("Folder", tFolder, 280);
        browse.Click += delegate
        {
            // The current name is appended to the chosen folder, so picking D:\VMs gives
            // D:\VMs\Stall3.
            using (FolderBrowserDialog fd = new FolderBrowserDialog { Description = "Folder for the new install" })
                if (fd.ShowDialog(this) == DialogResult.OK) tFolder.Text = Path.Combine(fd.SelectedPath, tName.Text.Trim());
        };
        Controls.Add(browse);
        // All three radio buttons share the form as their container, so they form one exclusive
        // group.
        Row("For", rPlain, 370);
        Row(string.Empty, rNode, 370);
        Row("Role", tRole, 200);
        tPool.Text = poolKey;
        Row("Pool key", tPool, 370);
        tRuntime.Text = gh.S("OtmJIQ==");
        Row("Runtime", tRuntime, 200);
        Row(string.Empty, rModel, 370);
        Row("Builds", tBuilds, 370);
        Row(string.Empty, new Label { Height = 36, ForeColor = SystemColors.GrayText, Text = "Comma-separated; empty asks after the install. GPUs here: "
            + (gpus.Count == 0 ? "none" : string.Join(", ", gpus.Select(g => g.Name).ToArray())) }, 370);
        // Every change of choice flips rNode or rModel, so hooking those two is enough even when
        // rPlain is picked.
        EventHandler kind = delegate
        {
            tRole.Enabled = tPool.Enabled = tRuntime.Enabled = rNode.Checked;
            tBuilds.Enabled = rModel.Checked;
        };
        rNode.CheckedChanged += kind;
        rModel.CheckedChanged += kind;
        kind(null, null);
        // OK has no DialogResult of its own, so the dialog stays open until Check passes.
        Button ok = new Button { Text = "OK", Left = 330, Top = y + 6, Width = 80 },
            cancel = new Button { Text = "Cancel", Left = 420, Top = y + 6, Width = 80, DialogResult = DialogResult.Cancel };
        ok.Click += delegate
        {
            string why = Check();
            if (why != null) MessageBox.Show(this, why, Text);
            else DialogResult = DialogResult.OK;
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new Size(520, y + 42);
    }

    /// <summary>
    /// Puts an optional label at x 14 and the control at x 130, then advances y by the control's
    /// height or 30, whichever is larger. The 36-high hint label advances it by 36.
    /// </summary>
    void Row(string label, Control c, int w)
    {
        if (label != string.Empty) Controls.Add(new Label { Text = label, Left = 14, Top = y + 3, Width = 110 });
        c.Left = 130;
        c.Top = y;
        c.Width = w;
        Controls.Add(c);
        y += c.Height > 30 ? c.Height : 30;
    }

    // Why the fields can't be used, or null once they are copied to the public fields.
    string Check()
    {
        string name = tName.Text.Trim(), dir = tFolder.Text.Trim();
        if (!Wsl.SafeName(name)) return "The name may use letters, digits, _, - and . only.";
        if (taken.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase))) return "A Linux install named " + name + " already exists.";
        // Rejects relative paths and invalid characters; it does not check whether the folder
        // exists or is empty.
        if (dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(dir)) return "The folder must be a full path.";
        if (rNode.Checked && tRuntime.Text.Trim() == string.Empty) return "A node needs a runtime.";
        // Item 0 maps to "image"; item i maps to the id in online row i-1.
        Source = source.SelectedIndex == 0 ? "image" : online[source.SelectedIndex - 1][0];
        DistroName = name;
        Folder = dir;
        Kind = rNode.Checked ? "node" : rModel.Checked ? gh.S("NsOZK/M=") : string.Empty;
        Role = tRole.Text.Trim();
        PoolKey = tPool.Text.Trim();
        Runtime = tRuntime.Text.Trim();
        // Example: " Q4, q4 ,,F16" gives [q4, f16]. The text is split, trimmed, lowercased, blanks
        // are dropped and duplicates removed.
        List<string> b = tBuilds.Text.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x != string.Empty).Distinct().ToList();
        Builds = b.Count > 0 ? b : null;
        return null;
    }
}

// Says why WSL 2 could not run and how to switch virtualisation on.
class VirtFixForm : Form
{
    /// <summary>
    /// Set only by the Install again button.
    /// </summary>
    public bool MakeInstall;

    public VirtFixForm(StallsConfig cfg, string why)
    {
        Text = "Switch virtualisation on";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 250);
        string text = why + "\n\nTo switch it on:\n"
            + "1. Restart this PC and open its firmware setup (usually Del, F2 or F10 while it starts).\n"
            + "2. Turn on Intel Virtualization Technology (VT-x) or AMD SVM Mode, often under CPU or Advanced.\n"
            + "3. Save, let Windows start, and install a stall again.";
        // The hint is added only when features were marked changed after the moment Windows last
        // started.
        if (cfg.FeaturesChangedAt > StallsConfig.Booted)
            text += "\n\nWindows features were just turned on: restart this PC first, they only work after a restart.";
        Controls.Add(new Label { Left = 14, Top = 14, Width = 532, Height = 180, Text = text, UseMnemonic = false });
        Button again = new Button { Text = "Install again", Left = 326, Top = 210, Width = 120 },
            close = new Button { Text = "Close", Left = 456, Top = 210, Width = 90, DialogResult = DialogResult.Cancel };
        // Closes without a DialogResult; the caller reads MakeInstall instead.
        again.Click += delegate { MakeInstall = true; Close(); };
        Controls.Add(again);
        Controls.Add(close);
        CancelButton = close;
    }
}
