/*
 * Runs the longer setup jobs: turning on virtualisation features, starting stalls marked to start
 * automatically, installing node and model-stall software inside a distro as root, and deleting
 * and reinstalling a distro. The long steps run inside OpForm.Show with a log callback and return
 * a message string. Afterwards the stall record from cfg.Get is updated and saved, and the lists
 * are reloaded through RefreshAll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;

internal partial class StallsForm : Form
{
    // ---- virtualisation features -------------------------------------------

    // Enable what's missing; nothing is changed when everything is already on.
    string FeaturesOff(Action<string> log)
    {
        // Sets virtProblem and the cfg mark before checking, so both stay set even on the early
        // return.
        virtProblem = true; cfg.MarkVirtFix();
        var before = VirtState.Check();
        // VmpOn is compared with true, so an unknown (null) state counts as not on and leads to
        // enabling.
        if (before.VmpOn == true && before.HypervisorRunning) virtWhy = gh.S("");
        if (before.VmpOn == true && before.HypervisorRunning)
            return gh.S("") + (before.HypervisorRunning ? gh.S("") : gh.S(""))
                  + gh.S("");
        // Comparing with false lets the log wording tell a state known to be off from an unknown
        // one.
        log(gh.S("DP+xbq3QIvONWuqiBwu9exnIN34=") + (before.VmpOn == false ? gh.S("") : gh.S("")) + gh.S(""));
        var res = Wsl.EnableFeatures(log);
        // Only a successful enable is recorded in cfg.
        if (res.Ok) cfg.MarkFeaturesChanged();
        return gh.S("eg==") + (res.Ok ? gh.S("") : gh.S("") + Wsl.Short(res.Out) + gh.S(""));
    }

    // ---- start stalls that should be running -------------------------------

    // Start the stalls set to start automatically; unlicensed, at most two run at once.
    void AutoStartInstalls()
    {
        // running counts installs that are already up or kept on; those are also left out as
        // candidates.
        int running = distros.Count(x => x.Running || Wsl.KeptOn(x.Name));
        var started = new List<string>(); var held = new List<string>();
        foreach (var pick in distros.Where(x => !x.Running && !Wsl.KeptOn(x.Name)
                                             && cfg.Get(x.Name, gh.S("LN+R")).AutoStart))
        {
            // Unlicensed, at most two run: with one already running and three candidates, the
            // first starts and the other two are held and named in a warning balloon.
            if (!licensed && running >= 2) { held.Add(pick.Name); continue; }
            // Counts only the starts that Wsl.Start reports as done.
            if (Wsl.Start(pick.Name)) { started.Add(pick.Name); running++; }
        }
        if (started.Count > 0)
        {
            // Balloon failures are ignored, so a tray problem does not stop the refresh.
            try { tray.ShowBalloonTip(3000, gh.S(""), gh.S("CNicPOuVJajD") + string.Join(gh.S("d4w="), started.ToArray()), ToolTipIcon.Info); }
            catch { }
            RefreshSoon();
        }
        // RefreshForward runs whether or not anything started.
        RefreshForward();
        if (held.Count > 0)
        {
            try { tray.ShowBalloonTip(5000, gh.S(""), gh.S("") + string.Join(gh.S("d4w="), held.ToArray()), ToolTipIcon.Warning); }
            catch { }
        }
    }

    void RefreshSoon()
    {
        // One-shot: three seconds later the first tick stops and disposes the timer, then
        // refreshes.
        var t = new System.Windows.Forms.Timer { Interval = 3000 };
        t.Tick += (s, e) => { t.Stop(); t.Dispose(); RefreshAll(false); };
        t.Start();
    }

    /// <summary>
    /// Runs two root scripts in one OpForm: node setup with a 300000 ms (five-minute) limit, a
    /// restart with 2 s and 4 s pauses, then the install with a three-hour limit. Install output
    /// lines are matched against two patterns to pick up a password and a page for the final
    /// message; a failure reports the output's last line.
    /// </summary>
    void SetupNode(string name, string role, string poolKey, string runtime, bool fromImage = false)
    {
        var run = OpForm.Show(this, gh.S("") + name, log =>
        {
            log(gh.S(""));
            // 1. Node setup as root.
            Wsl.Result r = Wsl.Root(name, Wsl.NodeScript(name, role, poolKey, runtime), log, 300000);
            if (!r.Ok) return gh.S("eg==") + r.Out.Trim();
            // Restart the distro before installing.
            Wsl.Stop(name); Thread.Sleep(2000); Wsl.Start(name); Thread.Sleep(4000);
            // 2. Install, after the restart.
            log(fromImage ? gh.S("") : gh.S(""));
            string pw = string.Empty, page = string.Empty;
            r = Wsl.Root(name, fromImage
                    ? Wsl.NodeImageInstallScript(name, role, poolKey, runtime)
                    : Wsl.NodeInstallScript(name, role, poolKey, runtime),
                t => { log(t);
                       var m = Regex.Match(t, gh.S(""));
                       if (m.Success) pw = m.Groups[1].Value;
                       var pm = Regex.Match(t, gh.S(""));
                       if (pm.Success) page = pm.Value; },
                3 * 60 * 60 * 1000);
            if (!r.Ok) return gh.S("eviVK7+eLvaGFOy4VAyodgfZf37cdD7SgyHx3Bc=") + r.Out.Trim().Split(new char[] { '\n' }).Last();
            return gh.S("") + name + gh.S("e82Obv7Q") + role + gh.S("dQ==")
                + (page != string.Empty ? gh.S("") + page + gh.S("dQ==") : string.Empty)
                + (pw != string.Empty ? gh.S("e+2ZI/aeYeKCR/ahSAqtIEs=") + pw
                                        + gh.S("") : string.Empty)
                + gh.S("");
        });
        // The stall record is updated even when the run failed; only AutoStart depends on success.
        var stall = cfg.Get(name, gh.S("LN+R")); stall.Role = gh.S("");
        // A node that installed fine starts automatically.
        if (run.Ok) stall.AutoStart = true;
        cfg.Save(); RefreshAll(false);
        // Offer to start with Windows so the node comes back after sign-in.
        if (run.Ok && !cfg.StartWithWindows
            && MessageBox.Show(this, name + gh.S("") + name + gh.S(""),
                   gh.S(""), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // Choosing to start with Windows also turns on minimise to tray.
            cfg.StartWithWindows = true; cfg.MinimizeToTray = true; cfg.Save();
            SetRunAtLogin(true);
        }
    }

    // Delete a stall's distro, then install it again.
    string RemakeStall(string name, Action<string> log)
    {
        // Reinstall at the same place.
        var distro = Wsl.List().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Reuses the distro's BasePath when it is listed with one, otherwise DefaultDir plus the
        // name.
        string dir = (distro != null && distro.BasePath != string.Empty) ? distro.BasePath : Path.Combine(DefaultDir(), name);
        var del = Wsl.Delete(name, log);
        // The delete must succeed, or nothing is installed.
        if (!del.Ok) return gh.S("GMOIIvvQL/2XFPezShe/f0vIZTuPdT/Emir8lV/tvQo=") + name + gh.S("YYw=") + Wsl.Short(del.Out);
        var inst = Wsl.InstallDistro(gh.S(""), name, dir, log);
        if (!inst.Ok)
        {
            // Missing virtualization features: show the fix page instead of an error.
            if (Wsl.NeedsFeatures(inst.Out) || Wsl.NeedsKernel(inst.Out)
                || Regex.IsMatch(inst.Out, gh.S(""), RegexOptions.IgnoreCase))
            {
                // ShowVirtFix is queued with BeginInvoke onto the form's thread while this method
                // returns.
                try { BeginInvoke((Action)(() => ShowVirtFix(gh.S("DP+xbq3QIvONWuqiBwu9exnILTHBICXKmje1tnSk+VkU7A==") + name + gh.S(""), gh.S("NsOZK/M=")))); }
                catch { }
                return gh.S("");   // the fix page explains it; no dialog on top
            }
        }
        if (!inst.Ok) return gh.S("GMOIIvvQL/2XFOi3TB3p") + name + gh.S("e82aL/aee7I=") + Wsl.Short(inst.Out);
        // Show the new empty stall now; the caller continues.
        try { BeginInvoke((Action)(() => RefreshAll(false))); } catch { }
        // null means success, an empty string a failure already shown through ShowVirtFix, and any
        // other text an error to display.
        return null;
    }

    // Installs the chosen runtimes inside the stall as root.
    // kinds == null asks for a choice first.
    bool SetupModelStall(string name, List<string> kinds)
    {
        // Swarm.ForgetFlags runs before anything is asked or installed.
        Swarm.ForgetFlags();
        if (kinds == null)
        {
            string csv = Ask.Text(this, gh.S("CMmJbuqAYf6PVei3CRu5ag=="),
                gh.S("") + name + gh.S(""),
                gpus.Any(g => g.Vendor == gh.S("")) ? gpus.Any(g => g.Vendor != gh.S(""))
                    ? gh.S("ONmZL7OGNP6IVes=") : gh.S("") : gh.S(""));
            if (csv == null) return false;
            // The choices are split on commas, trimmed, lowercased, kept only if they are one of
            // four accepted kinds, and deduplicated. Cancel (null) or no valid kind returns false.
            kinds = csv.Split(new char[] { ',' }).Select(x => x.Trim().ToLowerInvariant())
                       .Where(x => x == gh.S("") || x == gh.S("") || x == gh.S("KcOeIw==") || x == gh.S("ONyI")).Distinct().ToList();
            if (kinds.Count == 0) return false;
        }
        var run = OpForm.Show(this, gh.S("CMmJbuqAYf6PVei3CRu5akvVY34=") + name, log =>
        {
            try { Swarm.EnsureOpens(cfg.Get(name, gh.S("LN+R")), log); }
            catch (Exception e) { return gh.S("eg==") + e.Message; }
            string folder;
            Dictionary<string, Wsl.Build> map;
            try { map = Wsl.LinuxBuilds(out folder); }
            catch (Exception e) { return gh.S("eu+SO/OUYfyMQKW3VBPpXQLIRSvNIDfNgWT5ilbluAQYvG1JzDADx2o4wYV9uA==") + e.Message; }
            log(gh.S("") + folder);

            // The chosen kinds first, then the extra blocks, in order.
            var order = new List<string>(kinds);
            // Extras not already chosen are appended in a fixed order.
            foreach (string extra in new string[] { gh.S(""), gh.S(""), gh.S("ONyI") })
                if (!order.Contains(extra)) order.Add(extra);
            bool anyOk = false;
            foreach (string kind in order)
            {
                // Once any kind has installed, the first extra ends the loop, so extras run only
                // while every chosen kind has failed and stop at the first that installs.
                if (anyOk && !kinds.Contains(kind)) break;   // extras follow choices only
                Wsl.Build b;
                // A kind with no build in the map is logged and skipped.
                if (!map.TryGetValue(kind, out b))
                { log(gh.S("D8SUPb+CJP6GVfazBxCoaUvSYn7jaT/Xi2Q=") + kind + gh.S("e86IJ/OU") + (kinds.Contains(kind) ? gh.S("") : gh.S("dQ=="))); continue; }
                log(gh.S("") + kind + gh.S("YYw=") + b.Name + gh.S("e4Q=") + T.Bytes(b.Size) + gh.S("cg==") + (kind == gh.S("") ? gh.S("") + b.CudaVer + gh.S("") : string.Empty));
                // Each runtime script runs as root with a three-hour limit; a failure is logged
                // and the next kind is tried.
                var r = Wsl.Root(name, Wsl.RuntimeScript(b, CudaLibs()), log, 3 * 60 * 60 * 1000);
                if (!r.Ok) { log(kind + gh.S("") + Wsl.Short(r.Out) + gh.S("")); continue; }
                anyOk = true;
            }
            // The result reports what Swarm.Installed finds in the distro, not which scripts
            // succeeded.
            var have = Swarm.Installed(name);
            var stall = cfg.Get(name, gh.S("LN+R")); stall.Role = gh.S("NsOZK/M=");   // a model stall
            // Runtime is replaced by the first installed kind only while it still holds the value
            // compared here.
            if (stall.Runtime == gh.S("OtmJIQ==") && have.Count > 0) stall.Runtime = have[0];   // show what's actually there
            cfg.Save();
            if (have.Count == 0) return gh.S("") + name + gh.S("");
            return gh.S("") + name + gh.S("YYw=") + string.Join(gh.S("d4w="), have.ToArray()) + gh.S("dYy6J+mVYfuXFMKGcli6dgLfaC2DICXKliq1hxfltk4eoD0B0TAV2mZ09oEm6oQa+71KG+E=");
        });
        RefreshAll(false); return run.Ok;
    }

    // The Linux build for this PC's GPU, chosen by vendor.
    string BuildForPc()
    {
        // Picks one of two build keys by whether any GPU has the vendor compared here.
        return gpus.Any(g => g.Vendor == gh.S("")) ? gh.S("") : gh.S("");
    }

    static string CudaLibs()
    {
        // A non-empty Swarm.CudaLibsScript is used instead of the embedded resource.
        if (Swarm.CudaLibsScript != string.Empty) return Swarm.CudaLibsScript;
        try
        {
            // GetManifestResourceStream returns null for a missing resource and StreamReader then
            // throws; the catch turns that, or any read failure, into an empty string.
            using (var s = typeof(StallsForm).Assembly.GetManifestResourceStream(gh.S("")))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }
        catch { return string.Empty; }
    }
}
