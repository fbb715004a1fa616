using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class StallsForm : Form
{
    // Opens a page: a page being edited is rebuilt only when forced.
    private void Show(string p, bool force)
    {
        if (!force && settingsDirty && p == page) return;
        settingsDirty = false;
        page = p;
        foreach (NavItem n in navItems)
        {
            n.Selected = (string)n.Tag == p;
            n.Invalidate();
        }
        Control[] old = body.Controls.Cast<Control>().Concat(actions.Controls.Cast<Control>()).ToArray();
        body.Controls.Clear();
        actions.Controls.Clear();
        if (IsHandleCreated) BeginInvoke(new Action(delegate { foreach (Control c in old) c.Dispose(); }));
        body.AutoScrollPosition = Point.Empty;
        builtW = W;
        Title(string.Empty, string.Empty);
        if (p == LN.S("MsKOOv6cLeE=")) PageInstalls();
        else if (p == LN.S("PNyIPQ==")) PageGpus();
        else if (p == LN.S("KNucPPI=")) PageSwarm();
        else if (p == LN.S("KMmJOvaeJuE=")) PageSettings();
        else if (p == LN.S("N8WeK/GDJA==")) PageLicence();
        else PageOverview();
        LayoutHead();
    }

    private void LayoutHead()
    {
        actions.Width = Math.Max(0, Math.Min(head.Width - 300, actions.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal) + 4));
        actions.Left = head.Width - actions.Width - 28;
        lTitle.Width = Math.Max(100, actions.Left - lTitle.Left);
        lSub.Width = Math.Max(100, head.Width - lSub.Left - 28);
    }

    private void Relayout()
    {
        if (W != builtW) Show(page, true);
    }

    private void ApplyNavMode()
    {
        if (nav == null) return;
        compactNav = ClientSize.Width < 1000;
        nav.Width = compactNav ? 72 : 236;
        foreach (NavItem n in navItems)
        {
            n.Width = nav.Width;
            tip.SetToolTip(n, compactNav ? n.AccessibleName : null);
        }
        lWsl.Visible = !compactNav;
        nav.Invalidate();
    }

    private void ShowFromTray()
    {
        base.Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        quitting = true;
        Application.Exit();
    }

    // With MinimizeToTray a close by the user only hides the window.
    private void OnClosing(object sender, FormClosingEventArgs e)
    {
        if (!quitting && cfg.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        Swarm.StopAll();
        Router.Stop();
        tray.Visible = false;
    }

    private void LicensedOnly(string what)
    {
        MessageBox.Show(this, (what != string.Empty ? what + ": " : string.Empty) + "this needs a licence.", APP);
        Show(LN.S("N8WeK/GDJA=="));
    }

    // The current user's Run key starts this exe at sign-in.
    private void SetRunAtLogin(bool on)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            if (on) k.SetValue(APP, "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue(APP, false);
        }
    }

    // Keeps the firewall rule and a port proxy for each running node stall, so its pool reaches it.
    private void RefreshForward()
    {
        List<Stall> nodes = cfg.Stalls.Where(s => s.Role == "node" && distros.Any(d => d.Name == s.Name && (d.Running || Wsl.KeptOn(d.Name)))).ToList();
        new Thread(delegate()
        {
            Os.Run("netsh.exe", "advfirewall firewall delete rule name=\"" + FwRule + "\"", null, 30000);
            Os.Run("netsh.exe", "interface portproxy reset", null, 30000);
            if (nodes.Count == 0) return;
            Os.Run("netsh.exe", "advfirewall firewall add rule name=\"" + FwRule + "\" dir=in action=allow protocol=TCP localport=" + string.Join(",", nodes.Select(s => s.Port.ToString()).ToArray()), null, 30000);
            foreach (Stall s in nodes)
            {
                string ip = Wsl.Run("-d " + Wsl.Arg(s.Name) + " -- hostname -I", 30000, null, null).Out.Trim().Split(' ')[0];
                Os.Run("netsh.exe", "interface portproxy add v4tov4 listenport=" + s.Port + " listenaddress=0.0.0.0 connectport=" + s.Port + " connectaddress=" + ip, null, 30000);
            }
        }) { IsBackground = true }.Start();
    }

    private void Title(string title, string sub)
    {
        lTitle.Text = title;
        lSub.Text = sub;
    }

    // A button in the page's head.
    private void Action(string text, string style, EventHandler click)
    {
        System.Windows.Forms.Button b = MakeButton(text, style, click, 0);
        b.Margin = new Padding(8, 6, 0, 0);
        actions.Controls.Add(b);
    }

    // The width of a card that fills the page.
    private int W { get { return Math.Max(420, body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth); } }

    private Card AddCard(string title, int x, int y, int w, int h, string sub = null)
    {
        Card c = new Card(title, sub) { Left = body.Padding.Left + x, Top = y, Width = w, Height = h };
        body.Controls.Add(c);
        return c;
    }

    private void Txt(Control parent, string text, int x, int y, int w, int h, Color fore, Font font = null)
    {
        parent.Controls.Add(new Label { Text = text, Left = x, Top = y, Width = w, Height = h, ForeColor = fore, Font = font ?? parent.Font, UseMnemonic = false });
    }

    private void Button(Control parent, string text, int x, int y, string style, EventHandler click, int width)
    {
        System.Windows.Forms.Button b = MakeButton(text, style, click, width);
        b.Left = x;
        b.Top = y;
        parent.Controls.Add(b);
    }

    private System.Windows.Forms.Button MakeButton(string text, string style, EventHandler click, int width)
    {
        bool primary = style == gh.S("K96UI/6COA==");
        System.Windows.Forms.Button b = new System.Windows.Forms.Button
        {
            Text = text, Height = 32, FlatStyle = FlatStyle.Flat, UseMnemonic = false, Cursor = Cursors.Hand,
            BackColor = primary ? T.Brand1 : T.Hover, ForeColor = primary ? Color.White : T.Text
        };
        b.FlatAppearance.BorderSize = 0;
        if (width > 0) b.Width = width;
        else b.Width = TextRenderer.MeasureText(text, b.Font).Width + 28;
        b.Click += click;
        return b;
    }
}
