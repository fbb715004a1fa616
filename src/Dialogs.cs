using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// A modal window that runs a piece of work on a background thread, shows each
// line it logs and then the message it returns. It closes only when the work is done.
class OpForm : Form
{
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
        Controls.Add(box);
        Controls.Add(close);
        FormClosing += (s, e) => e.Cancel = !close.Enabled;
    }

    void Log(string line)
    {
        BeginInvoke(new Action(delegate { box.AppendText(line + Environment.NewLine); }));
    }

    // Returns after the user closes it. A message that starts with the failure mark, or a throw, is not Ok.
    public static OpForm Show(IWin32Window owner, string title, Func<Action<string>, string> work)
    {
        OpForm f = new OpForm(title);
        f.Shown += delegate
        {
            new Thread(delegate()
            {
                string msg;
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
        using (Form f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(440, 134), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
        {
            TextBox t = new TextBox { Text = initial ?? string.Empty, Left = 14, Top = 58, Width = 412 };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 262, Top = 94, Width = 78 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 348, Top = 94, Width = 78 };
            f.Controls.Add(new Label { Text = prompt, Left = 14, Top = 12, Width = 412, Height = 40, UseMnemonic = false });
            f.Controls.AddRange(new Control[] { t, ok, cancel });
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return f.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
        }
    }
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
