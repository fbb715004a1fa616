/*
 * Handlers behind the install list's buttons and menu items. Each asks for its input on the UI
 * thread and runs the long WSL call inside OpForm.Show, so the log streams into a modal window. It
 * then reads OpForm.Ok and refreshes the list. Settings changes go through cfg and are saved at
 * once; renames and deletes touch the matching stall entry only after success. NewInstall may
 * update WSL first, tries the offline image, can fall back to an online source and then hands off
 * to node or model setup, while virtualisation trouble leads to ShowVirtFix, which can loop back
 * into NewInstall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security;
using System.Threading;
using System.Windows.Forms;

internal partial class StallsForm : Form
{
    // ---- actions ----

    // Without a licence, starting a further stall is refused once two are
    // already running (or kept on).
    private void StartDistro(string name)
    {
        if (!licensed)
        {
            // Kept-on installs count even when they are stopped. With two already counted, a third
            // is refused, but starting one that is already running passes.
            int running = distros.Count(x => x.Running || Wsl.KeptOn(x.Name));
            bool already = distros.Any(x => x.Name == name && x.Running);
            if (running >= 2 && !already)
            {
                LicensedOnly("");
                return;
            }
        }
        Wsl.Start(name);
        // The refresh runs 1.5 s after the start call on the UI thread, so the window is blocked
        // for that time.
        Thread.Sleep(1500);
        RefreshAll(false);
    }

    private void Terminal(string name)
    {
        try
        {
            // Opens a new tab in the existing terminal window using the profile named after the
            // install. If that launch throws, the fallback starts Wsl.Exe directly.
            Process.Start(new ProcessStartInfo("wt.exe", "-w 0 nt -p " + Wsl.Arg(name)) { UseShellExecute = true });
        }
        catch
        {
            // If the fallback also fails, the error text is shown.
            try { Process.Start(new ProcessStartInfo(Wsl.Exe, gh.S("dsjd") + Wsl.Arg(name)) { UseShellExecute = true }); }
            catch (Exception e) { MessageBox.Show(this, e.Message, ""); }
        }
    }

    private ContextMenuStrip MoreMenu(Wsl.Distro d)
    {
        ContextMenuStrip m = new ContextMenuStrip();
        // The handlers capture the name rather than the Distro object.
        string n = d.Name;
        // Disabled when this install is already the default.
        m.Items.Add(" default", null, delegate { Wsl.SetDefault(n); RefreshAll(false); }).Enabled = !d.Default;
        // cfg.Get adds an entry with a free port when none exists, so building the menu can add
        // one to cfg.Stalls in memory.
        ToolStripMenuItem auto = new ToolStripMenuItem(" with WellaVel") { Checked = cfg.Get(n, gh.S("LN+R")).AutoStart, CheckOnClick = true };
        auto.CheckedChanged += delegate
        {
            cfg.Get(n, gh.S("LN+R")).AutoStart = auto.Checked;
            cfg.Save();
            Show(gh.S("MsKOOv6cLeE="), true);
        };
        m.Items.Add(auto);
        m.Items.Add(" backup...", null, delegate { Backup(n); });
        m.Items.Add(" move...", null, delegate { Move(n); });
        m.Items.Add(" resize...", null, delegate { Resize(n); });
        m.Items.Add(" rename...", null, delegate { Rename(n); });
        // Offered only for version 1 installs.
        if (d.Version == 1)
            m.Items.Add(" move to WSL2...", null, delegate
            {
                OpForm.Show(this, "Moving " + n + gh.S("e9iSbsijDbLR"), delegate(Action<string> log)
                {
                    // Allows up to one hour, which is 3,600,000 ms.
                    Wsl.Result r = Wsl.Run("--set-version " + Wsl.Arg(n) + gh.S("e54="), 3600000, null, log);
                    return r.Ok ? "Done - it now accepts snapshots and Docker"
                        : gh.S("eg==") + r.Out.Trim();
                });
                RefreshAll(true);
            });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(" run as model stall here (downloads the phi3 model once, ~2.2 GB)", null, delegate { SetupModelStall(n, null); });
        m.Items.Add(" run as inference node here (connect it to a pool)", null, delegate { SetupNode(n, "", PoolKeyFromWellaVel(), gh.S("OtmJIQ=="), false); });
        m.Items.Add(gh.S("GMONN7+ZNeHDWuS7Qg=="), null, delegate { Clipboard.SetText(n); });
        m.Items.Add(new ToolStripSeparator());
        ToolStripItem del = m.Items.Add(" delete", null, delegate { Delete(n); });
        del.ForeColor = T.Bad;
        return m;
    }

    private void Backup(string n)
    {
        // Starts in the last backup folder, or in Documents the first time.
        string dir = cfg.BackupDir != string.Empty ? cfg.BackupDir : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        using (SaveFileDialog sd = new SaveFileDialog
        {
            Title = "Back up " + n,
            Filter = "WSL backup (*.tar)|*.tar|All files (*.*)|*.*",
            FileName = n + gh.S("BA==") + DateTime.Now.ToString(gh.S("ItWEN7K9DL+HUA==")) + gh.S("ddicPA=="),
            InitialDirectory = dir
        })
        {
            if (sd.ShowDialog(this) != DialogResult.OK) return;
            // The folder is remembered before the export runs, even if the export then fails.
            cfg.BackupDir = Path.GetDirectoryName(sd.FileName);
            cfg.Save();
            string file = sd.FileName;
            OpForm.Show(this, "Backup of " + n, delegate(Action<string> log)
            {
                log(gh.S("DP+xbuyELuKQFA==") + n + gh.S("e9uVJ/OVYfuXFOa5VxGsaUvVeXA="));
                Wsl.Result r = Wsl.Export(n, file, log);
                // The file size is read only after a successful export and formatted by T.Bytes.
                return r.Ok ? gh.S("CM2LK/vKYQ==") + file + gh.S("e4Q=") + T.Bytes(new FileInfo(file).Length) + gh.S("cg==") : gh.S("eg==") + r.Out.Trim();
            });
        }
        RefreshAll(false);
    }

    private void ImportBackup()
    {
        // Disposed in finally rather than by using, because of the early returns.
        OpenFileDialog of = new OpenFileDialog { Title = "Choose a backup (.tar)", Filter = "WSL backup (*.tar)|*.tar|All files (*.*)|*.*" };
        try
        {
            if (of.ShowDialog(this) != DialogResult.OK) return;
            // Suggests the file name without its extension, minus any character outside letters,
            // digits, ., _ and -. For example, "My backup (2).tar" gives "Mybackup2".
            string name = Ask.Text(this, "Import a copy", "Name for the imported copy:",
                System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(of.FileName), "[^A-Za-z0-9._-]", string.Empty));
            if (name == null) return;
            // The name clash check ignores case, matching how NewInstallForm checks names.
            if (!Wsl.SafeName(name) || distros.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show(this, "Pick a leftover-free name (letters, digits, _, -, .)", ""); return; }
            // The copy always goes under DefaultDir, in a folder named after the copy.
            string dir = Path.Combine(DefaultDir(), name);
            string file = of.FileName;
            OpForm.Show(this, "Import " + name, delegate(Action<string> log)
            {
                Wsl.Result r = Wsl.Import(name, dir, file, log);
                return r.Ok ? name + gh.S("e8WObv2RIvnPFOyiVFitcxjXLTfBIA==") + dir : gh.S("eg==") + r.Out.Trim();
            });
            RefreshAll(true);
        }
        finally { of.Dispose(); }
    }

    private void Move(string n)
    {
        using (FolderBrowserDialog fd = new FolderBrowserDialog { Description = "Folder on the internal SSD to move " + n + " to" })
        {
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            // The install's own name is appended to the chosen folder.
            string dir = Path.Combine(fd.SelectedPath, n);
            OpForm.Show(this, gh.S("FsOLK78=") + n, delegate(Action<string> log)
            {
                Wsl.Result r = Wsl.Move(n, dir, log);
                return r.Ok ? "Moved to " + dir : gh.S("eg==") + r.Out.Trim();
            });
            RefreshAll(true);
        }
    }

    private void Resize(string n)
    {
        string gb = Ask.Text(this, "Size of the VHDX ceiling", "New disk size for " + n + " in GB (whole number, larger only):", gh.S("bp3P"));
        int size;
        // Cancel returns null and makes TryParse fail, so the method ends silently. Non-numbers
        // and sizes under 8 also end it without a message.
        if (!int.TryParse(gb, out size) || size < 8) return;
        OpForm.Show(this, gh.S("CcmOJ+WVYQ==") + n, delegate(Action<string> log)
        {
            Wsl.Result r = Wsl.Resize(n, size);
            // When the failure output matches the pattern, a fixed explanation replaces it.
            return r.Ok ? n + gh.S("e8+cIL+eLuXDU/e5UFi9dUs=") + size + gh.S("e+u/YA==")
                : gh.S("eg==") + (System.Text.RegularExpressions.Regex.IsMatch(r.Out,
                    gh.S("doGQL/GRJvefQeu9SRe+dBfVYyjObDjG"), System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    ? "the distro never ran it will be grown automatically the first time it starts?"
                    : r.Out.Trim());
        });
    }

    private void Rename(string n)
    {
        string nn = Ask.Text(this, gh.S("CcmTL/KV"), "New name for " + n + gh.S("YQ=="), n);
        if (nn == null || nn == n) return;
        if (!Wsl.SafeName(nn) || distros.Any(x => x.Name.Equals(nn, StringComparison.OrdinalIgnoreCase)))
        { MessageBox.Show(this, "Use letters, digits, _, - and . and a name not already taken.", ""); return; }
        Wsl.Distro d = distros.First(x => x.Name == n);
        // The new folder sits beside the old one: D:\WSL\Old\ becomes D:\WSL\New. With no base
        // path, it goes under DefaultDir.
        string dir = d.BasePath != string.Empty
            ? Path.Combine(Path.GetDirectoryName(d.BasePath.TrimEnd('\\')) ?? DefaultDir(), nn)
            : Path.Combine(DefaultDir(), nn);
        OpForm f = OpForm.Show(this, gh.S("CcmTL/KVYQ==") + n, delegate(Action<string> log)
        {
            log("Shutting it down first - a distro cannot be renamed while it is running...");
            Wsl.Result r = Wsl.Rename(n, nn, dir, log);
            return r.Ok ? n + " is now " + nn : gh.S("eg==") + r.Out.Trim();
        });
        // The stall entry follows the rename only when the rename succeeded.
        if (f.Ok)
        {
            Stall st = cfg.Stalls.FirstOrDefault(x => x.Name == n && x.Kind == gh.S("LN+R"));
            if (st != null) { st.Name = nn; cfg.Save(); }
        }
        RefreshAll(true);
    }

    private void Delete(string n)
    {
        string conf = Ask.Text(this, gh.S("H8mRK+uVYQ==") + n, "This removes " + n + " and ALL its contents. Type its name to confirm:", string.Empty);
        if (conf == null) return;
        // The typed text must match exactly, including case.
        if (conf != n) { MessageBox.Show(this, "The name did not match - nothing was deleted.", ""); return; }
        Stall st = cfg.Stalls.FirstOrDefault(x => x.Name == n && x.Kind == gh.S("LN+R"));
        // The stall's swarm is stopped before the delete runs.
        if (st != null) Swarm.Stop(st);
        OpForm f = OpForm.Show(this, gh.S("H8mRK+uVYQ==") + n, delegate(Action<string> log)
        {
            Wsl.Result r = Wsl.Delete(n, log);
            return r.Ok ? n + gh.S("e9ucPb+UJP6GQOCyCQ==") : gh.S("eg==") + Wsl.Short(r.Out);
        });
        // The entry is removed only when the delete succeeded.
        if (st != null && f.Ok) { cfg.Stalls.Remove(st); cfg.Save(); }
        RefreshAll(true);
    }

    // ---- creating a new stall ----

    private string DefaultDir()
    {
        // A saved install folder always wins.
        if (cfg.InstallDir != string.Empty) return cfg.InstallDir;
        try
        {
            string sys = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? gh.S("GJah")).ToUpperInvariant();
            // Tries fixed, ready drives from most free space down. It skips the system drive and
            // any name longer than a root such as "D:\", and needs over 64 GiB free
            // (68,719,476,736 bytes). The first match wins.
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                                       .OrderByDescending(x => x.AvailableFreeSpace))
                if (d.Name.ToUpperInvariant() != sys && d.Name.Length <= 3 && d.AvailableFreeSpace > 64L * 1024 * 1024 * 1024)
                    return Path.Combine(d.Name, gh.S("F82fBvqCJQ=="), gh.S("DP+x"));
        }
        catch { }
        // Used when no drive qualifies or the drive scan throws.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), gh.S("F82fBvqCJQ=="), gh.S("DP+x"));
    }

    // A node stall joins the pool its WellaVel is already in, read from the
    // WellaVel config when it can be found.
    private static string PoolKeyFromWellaVel()
    {
        try
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                gh.S("F82fBvqCJQ=="), gh.S("KMmJOvaeJuHNXeu/"));
            // The first line with the prefix gives the key: everything after its first nine
            // characters, trimmed. A missing or unreadable file gives an empty key.
            foreach (string l in File.ReadAllLines(p))
                if (l.StartsWith(gh.S("L/ySIfO7JOve"))) return l.Substring(9).Trim();
        }
        catch { }
        return string.Empty;
    }

    private void InstallWsl()
    {
        if (MessageBox.Show(this,
            "This turns on Windows' own floor for running a stall " +
            "(the WSL component, or WSL 2 where the licence allows) and restarts this machine once. " +
            "It is open source, signed by Microsoft, APLv2, and it runs on a standard Home Windows licence.",
            "", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return;
        // Codes -3 and -4 are described by Wsl.ElevatedProblem, 0 is success, and any other code
        // is shown as Windows' answer.
        int code = Wsl.InstallWsl();
        if (code == -3 || code == -4)
        {
            MessageBox.Show(this, Wsl.ElevatedProblem(code) +
                (code == -4 ? "" : string.Empty), "");
            return;
        }
        MessageBox.Show(this, code == 0
            ? "Windows has restarted this machine. When it is back, open Stalls again and install a stall."
            : "The Windows feature could not be turned on (Windows said " + code + "). It needs Windows Pro/Enterprise, or Home with virtualisation switched on in the BIOS.", "");
        RefreshAll(true);
    }

    // Install from the offline image first; when that fails for a reason other
    // than a missing kernel or missing features, fall back to the online list.
    private void NewInstall(string kind)
    {
        // Without WSL, the feature is switched on instead and nothing is installed.
        if (!info.Installed) { InstallWsl(); return; }
        // The online list is fetched once and kept in the field for later installs.
        if (online == null)
        {
            Cursor = Cursors.WaitCursor;
            online = Wsl.Online();
            Cursor = Cursors.Default;
        }
        using (NewInstallForm f = new NewInstallForm(distros.Select(d => d.Name).ToList(), online, gpus, DefaultDir(), PoolKeyFromWellaVel()))
        {
            if (f.ShowDialog(this) != DialogResult.OK) return;
            string src = f.Source;
            string name = f.DistroName;
            string dir = f.Folder;
            bool image = src == "image";
            // An install not on the current WSL package is updated inside the job before anything
            // is installed.
            bool oldWsl = !info.StoreWsl;
            // Cleared before the run and read after the window closes to decide whether to offer
            // the fix.
            virtProblem = false;
            // Remember what this install was for: a virtualisation fix and a
            // restart may come before it is retried.
            cfg.VirtFixKind = kind;
            // One waiting popup that grows lines as the install works through it.
            OpForm op = OpForm.Show(this, gh.S("EsKOOv6cLbI=") + name, delegate(Action<string> log)
            {
                if (oldWsl)
                {
                    // A non-null result is a failure message and ends the job.
                    string up = ModernWsl(log);
                    if (up != null) return up;
                }
                if (image)
                {
                    Wsl.Result r = Wsl.InstallImage(name, dir, log);
                    // When the kernel is missing and no install of that name was registered, WSL
                    // is updated and the image is tried exactly once more.
                    if (!r.Ok && Wsl.NeedsKernel(r.Out) && !Wsl.List().Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        log("Fetching Microsoft's own WSL 2 from github.com/microsoft/WSL - signed, APLv2 - and registering the Linux kernel it needs...");
                        string up = ModernWsl(log);
                        if (up != null) return up;
                        r = Wsl.InstallImage(name, dir, log);
                    }
                    // An empty message marks the run as Ok.
                    if (r.Ok) { log(name + " is now running on " + dir + gh.S("coI=")); return string.Empty; }
                    // If an install of that name got registered despite the failure, the failure
                    // is reported rather than installing a second time under the same name.
                    if (Wsl.List().Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return gh.S("eg==") + r.Out.Trim();
                    if (Wsl.NeedsFeatures(r.Out)) return FeaturesOff(log);
                    if (Wsl.NeedsKernel(r.Out))
                        return gh.S("evuuAr+DNfuPWKW1RhandR+cfyvBIAbxv2Snxl7mql4aoHEdn38Pknc8zIVnyKoUq45IDbtBA7YzM9xoM8eOObvEVPr/Vui8SgetcxSYYDTYiCzygyn/hRPThmpe5Dke02kzjosi2NIi84Rf6fY=");
                    // Do not fall through to the next source silently: say why.
                    log("Windows said: " + Wsl.Reason(r.Out) + " - trying the next source...");
                    // Switches to the online source named Ubuntu for the code below.
                    image = false;
                    src = "Ubuntu";
                }
                log("Downloading and installing " + src + gh.S("e8qPIfLQDPuARuqlSB69NEWS"));
                Wsl.Result r2 = Wsl.InstallDistro(src, name, dir, log);
                if (!r2.Ok && Wsl.NeedsFeatures(r2.Out)) return FeaturesOff(log);
                if (!r2.Ok) return gh.S("eg==") + Wsl.Short(r2.Out);
                log(name + " is now running on " + dir + gh.S("coI="));
                return string.Empty;
            });
            // On failure, the list is refreshed and the fix window is offered if a virtualisation
            // problem was flagged.
            if (!op.Ok)
            {
                RefreshAll(true);
                // most immediate cause: virtualisation off in the BIOS
                if (virtProblem) ShowVirtFix("Enable virtualisation", kind);
                return;
            }
            // keep a stall entry for the new distro, with the role it was installed for
            Stall st = cfg.Get(name, gh.S("LN+R"));
            // The role is node, the model value, or empty for a plain install. The entry is saved
            // before setup begins.
            st.Role = f.Kind == "node" ? "node"
                : (f.Kind == gh.S("NsOZK/M=") ? gh.S("NsOZK/M=") : string.Empty);
            cfg.Save();
            if (f.Kind == "node")
            {
                SetupNode(name, f.Role, f.PoolKey, f.Runtime, image);
            }
            else if (f.Kind == gh.S("NsOZK/M="))
            {
                // Null builds leave the choice to the setup step.
                SetupModelStall(name, f.Builds);
            }
            else
            {
                MessageBox.Show(this, name + gh.S("e8WObvaeMuaCWOmzQ1bpVRvZY37GdCKCpyHni17muEZbuHJO0nEK1yMtyoM1uKVT5alVXrpTFLA9"), "");
            }
            RefreshAll(true);
        }
    }

    // Updates WSL from Microsoft's release package, then checks that the
    // current WSL package is the one now in use.
    private string ModernWsl(Action<string> log)
    {
        log("Going to Microsoft's ACTUAL UPDATE: the official updater registers a newer WSL core + kernel (the driver this Windows uses), then we update the .msi and restart the service.");
        // On failure, the note is reported, or a stock phrase when the note is empty.
        Wsl.Result u = Wsl.UpdateFromMsi(log);
        if (!u.Ok)
            return gh.S("eg==") + (u.Note != string.Empty ? u.Note : "no reason was given") + gh.S("VqakIerQIvONFOS6VBfpahnZfi2PVSHGkjDwxmDblQoUoj0a13VB/XUx14Au/Z4a+71KG+MABap2CpVyJdHZK/yNVODx");
        Wsl.Info after = Wsl.Status();
        // The form's info is replaced so later checks see the updated status.
        info = after;
        if (!after.StoreWsl)
            return "WSL was updated, but Windows still does not report the current WSL package - restart this machine and try again.";
        log("Now running WSL " + after.WslVersion + gh.S("coI="));
        // Null tells the caller to carry on.
        return null;
    }

    // After a restart for a virtualisation fix, checks whether a WSL 2 distro
    // runs now, and offers the fix again when it does not.
    private void AfterVirtRestart()
    {
        // Runs off the UI thread, since each probe may take up to two minutes.
        new Thread(delegate()
        {
            bool works = false;
            try
            {
                // Probes at most two version 2 installs by running true inside each; the first
                // success is enough.
                foreach (Wsl.Distro d in Wsl.List().Where(x => x.Version == 2).Take(2))
                {
                    Wsl.Result r = Wsl.Run(gh.S("dsjd") + Wsl.Arg(d.Name) + " exec true", 120000, null, null);
                    if (r.Ok) { works = true; break; }
                }
            }
            catch { }
            bool restarted = cfg.RestartedSinceVirtFix();
            try
            {
                // BeginInvoke throws when the window has no handle, and that throw is swallowed.
                BeginInvoke(new Action(delegate
                {
                    if (works)
                    {
                        cfg.VirtFixPending = false;
                        cfg.Save();
                        try { tray.ShowBalloonTip(4000, "WSL", "WSL 2 runs now - install a stall again and it should work.", ToolTipIcon.Info); }
                        catch { }
                    }
                    else
                    {
                        // The pending flag is cleared only when Windows restarted after the fix
                        // was marked; otherwise it stays pending.
                        if (restarted)
                        { cfg.VirtFixPending = false; cfg.Save(); }
                        ShowVirtFix("WSL/WellaVel setup still failed - enable virtualisation, restart, then install a stall again", cfg.VirtFixKind);
                    }
                }));
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    private void ShowVirtFix(string why, string kind)
    {
        // The extra reason is appended once and then cleared.
        why = why + virtWhy;
        virtWhy = string.Empty;
        bool retry;
        using (VirtFixForm f = new VirtFixForm(cfg, why))
        {
            f.ShowDialog(this);
            retry = f.MakeInstall;
        }
        // Install again reopens NewInstall with the same kind, so a failed retry can lead back
        // here.
        if (retry) NewInstall(kind);
    }
}
