/*
 * Builds the GPU page and the swarm page, plus small control helpers. The GPU page draws one
 * GpuBar per GPU, a column of eligible stalls and, for the picked stall, an editor with a
 * checkbox, slider and label per GPU. Bars, sliders and the stall's Slices dictionary stay in step
 * through SliceChanged, SyncSliders and the sliders field. Slice edits are written through
 * SaveSoon's shared timer. The swarm page stacks a router card and one card per model stall, and
 * each card calls Show again when the router or its server changes. The picked field carries the
 * chosen stall from one build of the page to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal partial class StallsForm : Form {
  /// <summary>
  /// Lays cards out top to bottom, with y as the running offset: an optional licence card, the bar
  /// card, then the stall column beside the editor. With no GPUs it stops after a rescan card, so
  /// picked and sliders are left untouched.
  /// </summary>
  void PageGpus() {
    Title(gh.S("HPyoPb/WYeGPXeazVA=="), gh.S("HMWLK7+VIPGLFPaiRhSlOh/UaH7MYSPGgGT8khfluFNbuW4Ln3EP1iM8yoFn9ZxZ4/xCGO9FEKF7XpViJcmeavrMTuK2U+T1UFSgeAOUKTXZ3DjtimDlilakpkoerHwYyCJ9+pc1gZ8s8IBap7FHWr90DMovE8VjP8jVNeOJQPn7RRO9dhSkMgrAdnbUlCD5jk+j"));
    Action(gh.S(""), gh.S("NcOPI/6c"), delegate {
      if (!licensed) { LicensedOnly(gh.S("")); return; }
      // Finds the first unused numbered name: with stalls already named prefix plus 1 and prefix
      // plus 2, n ends at 3.
      int n = 1;
      while (cfg.Stalls.Any(x => x.Name == gh.S("DMWTKvCHMrI=") + n)) n++;
      // cfg.Get gets that name and the same kind string the eligibility filter below matches, so
      // the new stall is listed and becomes picked.
      Stall s = cfg.Get(gh.S("DMWTKvCHMrI=") + n, gh.S("LMWTKvCHMg=="));
      cfg.Save();
      picked = s;
      Show(gh.S("PNyIPQ==")); });
    Action(gh.S(""), gh.S("NcOPI/6c"), delegate {
      if (!licensed) { LicensedOnly(gh.S("HPyobuycKPGGRw==")); return; }
      ShareEvenly(); });
    Action(gh.S(""), gh.S("NcOPI/6c"), delegate { RescanGpus(); });
    int W = this.W; int y = 4;
    if (!licensed) {
      Card lc = AddCard(gh.S(""), 0, y, W, 116);
      lc.Stripe = T.Brand1;
      Txt(lc, gh.S(""), 18, 46, W - 280, 60, T.Muted);
      Button(lc, gh.S(""), W - 250, 46, gh.S("K96UI/6COA=="), delegate { Show(gh.S("N8WeK/GDJA==")); }, 220);
      y += 116 + 16;
    }
    if (gpus.Count == 0) {
      Card c0 = AddCard(gh.S(""), 0, y, W, 130);
      Txt(c0, gh.S(""), 18, 50, W - 40, 40, T.Muted);
      Button(c0, gh.S(""), 18, 88, gh.S("K96UI/6COA=="), delegate { RescanGpus(); }, 140);
      return;
    }
    // A stall is listed when it has that kind string, or when its name matches a Linux install,
    // compared without regard to case.
    List<Stall> eligible = cfg.Stalls.Where(s => s.Kind == gh.S("LMWTKvCHMg==") || distros.Any(d => d.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
    // Keeps the previous pick only while it is still eligible. Otherwise it falls back to the
    // first eligible stall, or to null when the list is empty, which leaves out the editor.
    if (picked == null || !eligible.Contains(picked)) picked = eligible.FirstOrDefault();

    // one bar per GPU
    List<GpuBar> bars = new List<GpuBar>();
    // The height leaves 60 px plus 80 px per bar: with 2 GPUs that is 220. yy starts at 48 and
    // steps by the same 80.
    Card bc = AddCard(gh.S("GM2PKuw="), 0, y, W, 60 + gpus.Count * 80,
      string.Concat(gpus.Count, gh.S(""), T.Gb(gpus.Sum(x => x.TotalGB)), gh.S("")));
    int yy = 48;
    foreach (Gpu g in gpus) {
      // Bars are editable only when licensed; each gets cfg and the picked stall so it can draw
      // and change slices itself.
      GpuBar bar = new GpuBar { Gpu = g, Cfg = cfg, Editable = licensed, Selected = picked, Left = 18, Top = yy, Width = W - 36 };
      // A change on one bar can alter what the others draw, so every bar repaints. The bars list
      // is complete by then because user edits come after the loop. SyncSliders copies the new
      // amounts into the editor, and SaveSoon batches the write.
      bar.SliceChanged += delegate(Stall s) { foreach (GpuBar b in bars) b.Invalidate(); SyncSliders(); SaveSoon(); };
      bar.SlicePicked += delegate(Stall s) { picked = s; Show(gh.S("PNyIPQ==")); };
      bc.Controls.Add(bar);
      bars.Add(bar);
      yy += 80;
    }
    y += bc.Height + 18;

    // stalls column + editor
    int colW = 280;
    // At least 220 px tall, otherwise 60 px plus 38 per row; rows are 34 px high with a 4 px gap.
    Card sc = AddCard(gh.S("CNicIvOD"), 0, y, colW, Math.Max(220, 60 + eligible.Count * 38));
    int ry = 48;
    if (eligible.Count == 0) Txt(sc, gh.S(""), 18, ry, colW - 36, 44, T.Muted);
    foreach (Stall s in eligible) {
      // Tag holds the stall, and the hover colour marks the picked row.
      Panel row = new Panel { Left = 10, Top = ry, Width = colW - 20, Height = 34,
        BackColor = s == picked ? T.Hover : T.Card, Cursor = Cursors.Hand, Tag = s };
      Panel dot = new Panel { Left = 10, Top = 11, Width = 12, Height = 12, BackColor = T.Hex(s.Color) };
      row.Controls.Add(dot);
      Label nm = new Label { Left = 30, Top = 7, Width = colW - 140, Height = 22, AutoEllipsis = true,
        Text = s.Name, ForeColor = T.Text, UseMnemonic = false, BackColor = row.BackColor };
      row.Controls.Add(nm);
      // Slices are kept in MiB, so the sum is divided by 1024: slices of 4096 and 2048 give 6144,
      // shown as 6 GB.
      Label lab = new Label { Left = colW - 104, Top = 7, Width = 76, Height = 22, Text = T.Gb(s.Slices.Values.Sum() / 1024.0),
        ForeColor = T.Muted, TextAlign = ContentAlignment.TopRight, BackColor = row.BackColor };
      row.Controls.Add(lab);
      // The row and both labels share one handler, so a click anywhere but the dot picks the
      // stall.
      EventHandler pick = delegate { picked = s; Show(gh.S("PNyIPQ==")); };
      row.Click += pick;
      nm.Click += pick;
      lab.Click += pick;
      // The dot opens a colour picker instead, only when licensed. The choice is stored as an HTML
      // colour string and saved at once.
      dot.Click += delegate {
        if (!licensed) return;
        using (var cd = new ColorDialog { Color = T.Hex(s.Color), FullOpen = true }) {
          if (cd.ShowDialog(this) == DialogResult.OK) { s.Color = ColorTranslator.ToHtml(cd.Color); cfg.Save(); Show(gh.S("PNyIPQ==")); }
        }
      };
      sc.Controls.Add(row);
      ry += 38;
    }
    if (picked != null) {
      int ex = W - colW - 18;
      // Under 200px there is no room for slider + GB label side by side, so each GPU stacks.
      bool narrow = ex - 400 < 200;
      // The height grows per GPU by the same row pitch the loop uses. Example at W 880: ex is 880
      // - 280 - 18 = 582, so narrow is true, and 3 GPUs give max(220, 130 + 198) = 328.
      Card ec = AddCard(picked.Name, colW + 18, y, ex, Math.Max(220, 130 + gpus.Count * (narrow ? 66 : 56)),
        picked.IsWindows ? gh.S("") : gh.S(""));
      ec.Stripe = T.Hex(picked.Color);
      // sliders

      sliders.Clear();
      // sliders was emptied just above, so it maps only the controls of this build; SyncSliders
      // walks it later.
      int sy = 52; int cw = ec.Width;
      foreach (Gpu g in gpus) {
        long cur;
        // A GPU missing from Slices leaves cur at 0, so its checkbox starts unchecked and its
        // slider disabled.
        picked.Slices.TryGetValue(g.Key, out cur);
        CheckBox en = new CheckBox { Left = 18, Top = sy + 4, Width = narrow ? cw - 36 : 250, Height = 24,
          Text = g.Name, Checked = cur > 0, ForeColor = T.Text, Enabled = licensed, AutoEllipsis = true, BackColor = T.Card };
        // Slider steps are 256 MiB: a 24576 MiB GPU gives a maximum of 96. The maximum is at least
        // 1 even below 256 MiB, and the start value is clamped to it.
        TrackBar tb = new TrackBar { Left = narrow ? 18 : 270, Top = narrow ? sy + 28 : sy, Width = narrow ? cw - 160 : cw - 400,
          Minimum = 0, Maximum = (int)Math.Max(1, g.TotalMiB / 256), TickStyle = TickStyle.None,
          Value = (int)Math.Min(g.TotalMiB / 256, cur / 256), Enabled = licensed && cur > 0, BackColor = T.Card };
        Label lv = new Label { Left = cw - 136, Top = narrow ? sy + 32 : sy + 4, Width = 120, Height = 22,
          Text = T.Gb(cur / 1024.0) + gh.S("e4Pd") + T.Gb(g.TotalGB), ForeColor = T.Muted, TextAlign = ContentAlignment.TopRight, BackColor = T.Card };
        // gl and setting are fresh in each pass of the loop, so each GPU's handlers act on their
        // own GPU and their own flag.
        Gpu gl = g;
        // Set while CheckedChanged moves the slider, so that ValueChanged does not overwrite the
        // exact default with a value rounded to 256.
        bool setting = false;
        en.CheckedChanged += delegate {
          if (setting) return;
          // others is what cfg.Promised returns for this GPU with the picked stall passed in.
          long others = cfg.Promised(gl.Key, picked);
          // Checking offers half the GPU, or less when others leave less, but never under 1024
          // MiB. With 8192 total and 6144 others, min(2048, 4096) gives 2048; with 8000 others,
          // 192 is raised to 1024. Unchecking stores 0 and keeps the key.
          long def = en.Checked ? Math.Max(1024, Math.Min(gl.TotalMiB - others, gl.TotalMiB / 2)) : 0;
          if (en.Checked && def <= 0) def = gl.TotalMiB / 2;
          picked.Slices[gl.Key] = def;
          tb.Enabled = en.Checked;
          // The position is capped at the slider maximum because def need not fit the 256 MiB
          // steps.
          setting = true; tb.Value = (int)Math.Min(tb.Maximum, def / 256); setting = false;
          lv.Text = T.Gb(def / 1024.0) + gh.S("e4Pd") + T.Gb(gl.TotalGB);
          foreach (GpuBar b in bars) b.Invalidate();
          SaveSoon();
        };
        tb.ValueChanged += delegate {
          if (setting) return;
          // Converts the position back to MiB as a long: position 10 stores 2560.
          long mi = tb.Value * 256L;
          picked.Slices[gl.Key] = mi;
          lv.Text = T.Gb(mi / 1024.0) + gh.S("e4Pd") + T.Gb(gl.TotalGB);
          // cfg.Promised with null instead of the picked stall is compared with the GPU's memory,
          // and the label's colour changes when the result is larger.
          lv.ForeColor = cfg.Promised(gl.Key, null) > gl.TotalMiB ? T.Bad : T.Muted;
          foreach (GpuBar b in bars) b.Invalidate();
          SaveSoon();
        };
        // Stored as slider, label, checkbox; SyncSliders reads the first two.
        sliders[gl.Key] = Tuple.Create(tb, lv, en);
        ec.Controls.Add(en);
        ec.Controls.Add(tb);
        ec.Controls.Add(lv);
        sy += narrow ? 66 : 56;
      }
      // Measures the note's wrapped height at the editor's inner width so the card can grow to
      // hold it.
      Size m = TextRenderer.MeasureText(gh.S(""), T.F(8.75f), new Size(cw - 36, 1000), TextFormatFlags.WordBreak);
      int srcH = m.Height + 6;
      // Only grows the card, never shrinks it below the height set when it was created.
      ec.Height = Math.Max(ec.Height, sy + srcH + 24);
      Txt(ec, gh.S(""), 18, sy + 4, cw - 36, srcH, T.Muted, T.F(8.75f));
      // Only a Windows stall gets a remove button, placed in 46 px added at the bottom. Removing
      // it clears picked, so the next build falls back to the first eligible stall.
      if (picked.IsWindows) {
        ec.Height += 46;
        Button(ec, gh.S(""), 18, ec.Height - 50, gh.S(""), delegate { cfg.Stalls.Remove(picked); picked = null; cfg.Save(); Show(gh.S("PNyIPQ==")); }, 210);
      }
    }
  }

  /// <summary>
  /// Copies the picked stall's slices into the editor after a bar changed them. Keys of GPUs no
  /// longer listed are skipped; the position is cur/256 capped at the slider maximum, and it is
  /// written only when it differs.
  /// </summary>
  void SyncSliders() {
    if (picked == null) return;
    foreach (var kv in sliders) {
      long cur;
      picked.Slices.TryGetValue(kv.Key, out cur);
      Gpu g = gpus.FirstOrDefault(x => x.Key == kv.Key);
      if (g == null) continue;
      int v = (int)Math.Min(kv.Value.Item1.Maximum, cur / 256);
      if (kv.Value.Item1.Value != v) kv.Value.Item1.Value = v;
      kv.Value.Item2.Text = T.Gb(cur / 1024.0) + gh.S("e4Pd") + T.Gb(g.TotalGB);
    }
  }

  /// <summary>
  /// Every call restarts a 700 ms countdown, so changes made 200 ms apart produce one save 700 ms
  /// after the last. The timer is created once and kept in saveTimer; it stops itself before
  /// saving, so each burst saves once.
  /// </summary>
  void SaveSoon() {
    if (saveTimer == null) {
      saveTimer = new Timer { Interval = 700 };
      saveTimer.Tick += delegate {
        saveTimer.Stop();
        cfg.Save();
      };
    }
    saveTimer.Stop();
    saveTimer.Start();
  }

  /// <summary>
  /// For each GPU, shares all but 512 MiB among the stalls already holding a positive slice on it,
  /// rounded down to a multiple of 256; other stalls stay out. Example: 24576 MiB and 3 sharers
  /// give 24064 / 3 = 8021, stored as 7936 each.
  /// </summary>
  void ShareEvenly() {
    foreach (Gpu g in gpus) {
      List<Stall> sharing = cfg.Stalls.Where(s => { long v; return s.Slices.TryGetValue(g.Key, out v) && v > 0; }).ToList();
      if (sharing.Count == 0) continue;
      long each = (g.TotalMiB - 512) / sharing.Count;
      each = each / 256 * 256;
      foreach (Stall s in sharing) s.Slices[g.Key] = each;
    }
    cfg.Save();
    Show(gh.S("PNyIPQ=="));
  }

  /// <summary>
  /// Unlicensed users get only an upsell card. Otherwise the toolbar gets stop-all and a start
  /// action that skips stalls with no model file, then the cards stack down the page.
  /// </summary>
  void PageSwarm() {
    Title(gh.S("CNucPPI="), gh.S(""));
    if (!licensed) {
      Card pc = AddCard(gh.S(""), 0, 4, this.W, 130);
      pc.Stripe = T.Brand1;
      Txt(pc, gh.S(""), 18, 46, this.W - 280, 66, T.Muted);
      Button(pc, gh.S(""), this.W - 250, 50, gh.S("K96UI/6COA=="), delegate { Show(gh.S("N8WeK/GDJA==")); }, 220);
      return;
    }
    Action(gh.S(""), gh.S("NcOPI/6c"), delegate { Swarm.StopAll(); });
    Action(gh.S("CNicPOvQIP6P"), gh.S("K96UI/6COA=="), delegate {
      foreach (Stall s in SwarmStalls().Where(x => x.Model != string.Empty))
        Swarm.Start(s, cfg, gpus, null);
    });
    List<Stall> swarm = SwarmStalls();
    int W = this.W; int y = 4;
    // With no model stalls, a card offers a new install, and the page ends there unless remote
    // members exist.
    if (swarm.Count == 0) {
      Card wc = AddCard(gh.S(""), 0, y, W, 120);
      Txt(wc, gh.S("Fs2WK7+RYf+MUOC6Bwu9ewfQLXbjaT/Xi2T8iET8uEYXvz1Qn14ExSMYzJgy4MlT5a9ZH6NMUfwzKdpiMsTZOe+NUeL2HKG9UVSkcgOYaHr8lSP6gDfiwkDwtEob6HYEm0sN+4xwh9Iw+IxV4qsH"), 18, 50, W - 40, 22, T.Muted);
      Button(wc, gh.S(""), 18, 76, gh.S("K96UI/6COA=="), delegate { NewInstall(gh.S("NsOZK/M=")); }, 0);
      if (cfg.Router.Members.Count == 0) return;   // router card below still shows
      y += 120 + 16;
    }
    // router card
    Card rc = RouterCard(W); rc.Top = y; y += rc.Height + 16;

    // Each card is built at top 0 and then moved down, with 16 px between cards.
    foreach (Stall s in swarm) {
      Card card = SwarmCard(s, W);
      card.Top = y;
      y += card.Height + 16;
    }
  }

  List<Stall> SwarmStalls() { return Router.ModelStalls(cfg); }

  // The router: its state, start and stop, its settings, the remote members and the last jobs.
  Card RouterCard(int w) {
    // Builds top down with y as the running offset and sets the height from the final y. Most
    // edits go straight into cfg.Router and are saved; changes to the mode and the members, and
    // the router's Changed event, call Show again.
    RouterSettings R = cfg.Router;
    Card c = AddCard("Router", 0, 0, w, 100, Router.Running ? "Running at " + Router.Url : "Stopped");
    // Queues the rebuild on the form's thread with BeginInvoke. The Parent check skips a card that
    // has been removed, and the catch drops the call when BeginInvoke throws.
    Action ch = delegate { try { BeginInvoke(new Action(delegate { if (c.Parent != null) Show(page); })); } catch { } };
    Router.Changed += ch;
    // Changed belongs to the Router class, not the card, so without this the handler would stay
    // attached after the card is disposed.
    c.Disposed += delegate { Router.Changed -= ch; };
    int y = 50;
    if (Router.Problem != string.Empty) { Txt(c, Router.Problem, 18, y, w - 36, 36, T.Bad); y += 40; }
    // One button toggles: it stops a running router, or else starts it and shows the error text
    // when Start returns false. The config is saved either way.
    Button(c, Router.Running ? "Stop the router" : "Start the router", 18, y, Router.Running ? "" : gh.S("K96UI/6COA=="), delegate {
      string err;
      if (Router.Running) Router.Stop();
      else if (!Router.Start(cfg, out err)) MessageBox.Show(this, err, APP);
      cfg.Save(); }, 0);
    string master = Router.MasterNow(cfg);
    Txt(c, "Master now: " + (master != string.Empty ? master : "none ready"), 200, y + 8, w - 220, 22, T.Muted);
    y += 44;
    Txt(c, "Mode", 18, y + 4, 70, 22, T.Text);
    ComboBox mode = new ComboBox { Left = 90, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    foreach (string m in Router.Modes) mode.Items.Add(Router.ModeName(m));
    // A saved mode that is not in Router.Modes gives index -1, which leaves nothing selected.
    mode.SelectedIndex = Array.IndexOf(Router.Modes, R.Mode);
    // Maps back to the mode key by the same index the names were added in.
    mode.SelectedIndexChanged += delegate { R.Mode = Router.Modes[mode.SelectedIndex]; cfg.Save(); Show(page, true); };
    c.Controls.Add(mode);
    Txt(c, Router.ModeHelp(R.Mode), 310, y + 4, w - 330, 40, T.Muted);
    y += 46;
    Num(c, "Rounds", 18, y, 1, 10, R.Rounds, v => R.Rounds = v);
    Num(c, "Port", 230, y, 1, 65535, R.Port, v => R.Port = v);
    y += 36;
    Check(c, "Open to the network (with an API key)", 18, y, R.Network, v => R.Network = v);
    Check(c, "Start the router with this program", 330, y, R.AutoStart, v => R.AutoStart = v);
    y += 32;
    if (R.ApiKey != string.Empty) {
      Txt(c, "API key", 18, y + 4, 70, 22, T.Text);
      c.Controls.Add(new TextBox { Left = 90, Top = y, Width = 380, Text = R.ApiKey, ReadOnly = true });
      y += 34;
    }
    Txt(c, "Remote members", 18, y, 300, 22, T.Text);
    y += 26;
    // Walks a copy of the list, and each Remove button captures its own member.
    foreach (RouterMember m in R.Members.ToList()) {
      Txt(c, m.Name + "   " + m.Url, 18, y + 6, w - 170, 22, T.Muted);
      Button(c, "Remove", w - 140, y, "", delegate { R.Members.Remove(m); cfg.Save(); Show(page, true); }, 110);
      y += 36;
    }
    Txt(c, "Name", 18, y, 150, 18, T.Muted); Txt(c, "Address", 176, y, 260, 18, T.Muted); Txt(c, "Key", 444, y, 160, 18, T.Muted);
    y += 20;
    TextBox mn = new TextBox { Left = 18, Top = y, Width = 150 }, mu = new TextBox { Left = 176, Top = y, Width = 260 }, mk = new TextBox { Left = 444, Top = y, Width = 160 };
    // Typing only marks the settings dirty; nothing is stored until Add.
    foreach (TextBox b in new[] { mn, mu, mk }) { c.Controls.Add(b); b.TextChanged += delegate { settingsDirty = true; }; }
    Button(c, "Add", 612, y - 3, "", delegate {
      // A name and an address are required after trimming; the key may stay empty.
      if (mn.Text.Trim() == string.Empty || mu.Text.Trim() == string.Empty) return;
      R.Members.Add(new RouterMember { Name = mn.Text.Trim(), Url = mu.Text.Trim(), Key = mk.Text.Trim() });
      cfg.Save(); Show(page, true); }, 80);
    y += 40;
    Txt(c, "Last jobs", 18, y, 300, 22, T.Text);
    y += 26;
    List<Router.Job> jobs;
    // Copies at most five jobs while holding the list's lock, then builds the rows from that copy.
    lock (Router.History) jobs = Router.History.Take(5).ToList();
    if (jobs.Count == 0) { Txt(c, "none yet", 18, y, 300, 22, T.Muted); y += 24; }
    foreach (Router.Job j in jobs) {
      // Each row shows time, state, mode name, master, seconds to one decimal, the question and
      // any error in brackets, and an error also changes the colour.
      Txt(c, j.At.ToString("HH:mm:ss") + "  " + j.State + "  " + Router.ModeName(j.Mode) + "  master " + j.Master + "  " + j.Seconds.ToString("0.0") + " s  "
        + j.Question + (j.Error != string.Empty ? "  (" + j.Error + ")" : string.Empty), 18, y, w - 36, 22, j.Error != string.Empty ? T.Bad : T.Muted);
      y += 24;
    }
    c.Height = y + 14;
    return c;
  }

  // One model stall: its server's state, model file, port, context and slices, and whether the router uses it.
  Card SwarmCard(Stall s, int w) {
    // Polls the server once a second. shown is state plus error at build time, and a change calls
    // Show while the card is still placed; the timer is disposed with the card.
    Swarm.Server sv = Swarm.Of(s);
    string shown = sv.State + sv.Error;
    // Both starting and ready count as on, so the button stops a server that is still coming up
    // instead of starting it again.
    bool on = sv.State == "starting" || sv.State == "ready";
    Card c = AddCard(s.Name, 0, 0, w, 100, s.IsWindows ? "On Windows" : "In its distro, runtime " + s.Runtime);
    c.Stripe = T.Hex(s.Color);
    Timer tm = new Timer { Interval = 1000 };
    tm.Tick += delegate { if (c.Parent != null && sv.State + sv.Error != shown) Show(page); };
    tm.Start();
    c.Disposed += delegate { tm.Dispose(); };
    int y = 52;
    Txt(c, sv.State + (sv.Error != string.Empty ? ": " + sv.Error : string.Empty), 18, y, w - 36, 22,
      sv.State == "failed" ? T.Bad : sv.State == "ready" ? T.Brand1 : T.Muted);
    y += 28;
    Txt(c, "Model: " + (s.Model != string.Empty ? s.Model : "none chosen"), 18, y + 6, w - 200, 22, T.Text);
    Button(c, "Model file...", w - 170, y, "", delegate {
      using (OpenFileDialog d = new OpenFileDialog { Filter = "GGUF models (*.gguf)|*.gguf|All files|*.*" })
        if (d.ShowDialog(this) == DialogResult.OK) { s.Model = d.FileName; cfg.Save(); Show(page, true); } }, 150);
    y += 40;
    Num(c, "Port", 18, y, 1, 65535, s.Port, v => s.Port = v);
    // Context is bounded from 512 to 1048576, and Num clamps a saved value into that range.
    Num(c, "Context", 230, y, 512, 1048576, s.Ctx, v => s.Ctx = v);
    y += 36;
    // Lists only GPUs where the stall holds a positive slice, with the MiB amount shown in GB.
    List<string> sl = gpus.Where(g => { long m; return s.Slices.TryGetValue(g.Key, out m) && m > 0; }).Select(g => g.Name + " " + T.Gb(s.Slices[g.Key] / 1024.0)).ToList();
    Txt(c, "Slices: " + (sl.Count == 0 ? "none, it runs on the CPU" : string.Join(", ", sl)), 18, y, w - 36, 22, T.Muted);
    y += 28;
    // Off holds the names the router skips; Remove then Add on unchecking keeps at most one entry
    // per name.
    Check(c, "The router uses it", 18, y, !cfg.Router.Off.Contains(s.Name), v => { cfg.Router.Off.Remove(s.Name); if (!v) cfg.Router.Off.Add(s.Name); });
    y += 34;
    Button(c, on ? "Stop" : "Start", 18, y, on ? "" : gh.S("K96UI/6COA=="), delegate {
      if (on) Swarm.Stop(s); else Swarm.Start(s, cfg, gpus, null);
      Show(page, true); }, 100);
    // Shown only for a Windows stall when Swarm.WindowsExe returns null; an empty BuildForPc
    // result is passed on as null.
    if (s.IsWindows && Swarm.WindowsExe() == null)
      Button(c, "Get the Windows build", 130, y, "", delegate { string k = BuildForPc(); GetWindowsLlama(k != string.Empty ? k : null); Show(page, true); }, 200);
    // Leaves 48 px below the last row of buttons.
    c.Height = y + 48;
    return c;
  }

  /// <summary>
  /// The start value is clamped into min..max before it is assigned, because NumericUpDown throws
  /// for a value outside its range. Each change calls set, marks the settings dirty and goes
  /// through SaveSoon.
  /// </summary>
  void Num(Control p, string label, int x, int y, int min, int max, int value, Action<int> set) {
    Txt(p, label, x, y + 4, 70, 22, T.Text);
    NumericUpDown n = new NumericUpDown { Left = x + 72, Top = y, Width = 100, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
    n.ValueChanged += delegate { set((int)n.Value); settingsDirty = true; SaveSoon(); };
    p.Controls.Add(n);
  }

  /// <summary>
  /// Unlike Num, each change here is saved at once.
  /// </summary>
  void Check(Control p, string text, int x, int y, bool value, Action<bool> set) {
    CheckBox b = new CheckBox { Left = x, Top = y, Width = 300, Height = 24, Text = text, Checked = value, ForeColor = T.Text };
    b.CheckedChanged += delegate { set(b.Checked); cfg.Save(); };
    p.Controls.Add(b);
  }
}
