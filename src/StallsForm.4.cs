using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal partial class StallsForm : Form {
  void PageGpus() {
    Title(gh.S("HPyoPb/WYeGPXeazVA=="), gh.S("HMWLK7+VIPGLFPaiRhSlOh/UaH7MYSPGgGT8khfluFNbuW4Ln3EP1iM8yoFn9ZxZ4/xCGO9FEKF7XpViJcmeavrMTuK2U+T1UFSgeAOUKTXZ3DjtimDlilakpkoerHwYyCJ9+pc1gZ8s8IBap7FHWr90DMovE8VjP8jVNeOJQPn7RRO9dhSkMgrAdnbUlCD5jk+j"));
    Action(gh.S(""), gh.S("NcOPI/6c"), delegate {
      if (!licensed) { LicensedOnly(gh.S("")); return; }
      int n = 1;
      while (cfg.Stalls.Any(x => x.Name == (gh.S("DMWTKvCHMrI=")) + n)) n++;
      Stall s = cfg.Get((gh.S("DMWTKvCHMrI=")) + n, gh.S("LMWTKvCHMg=="));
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
    List<Stall> eligible = cfg.Stalls.Where(s => s.Kind == (gh.S("LMWTKvCHMg==")) || distros.Any(d => d.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
    if (picked == null || !eligible.Contains(picked)) picked = eligible.FirstOrDefault();

    // one bar per GPU
    List<GpuBar> bars = new List<GpuBar>();
    Card bc = AddCard(gh.S("GM2PKuw="), 0, y, W, 60 + gpus.Count * 80,
      string.Concat(gpus.Count, gh.S(""), T.Gb(gpus.Sum(x => x.TotalGB)), gh.S("")));
    int yy = 48;
    foreach (Gpu g in gpus) {
      GpuBar bar = new GpuBar { Gpu = g, Cfg = cfg, Editable = licensed, Selected = picked, Left = 18, Top = yy, Width = W - 36 };
      bar.SliceChanged += delegate(Stall s) { foreach (GpuBar b2 in bars) b2.Invalidate(); SyncSliders(); SaveSoon(); };
      bar.SlicePicked += delegate(Stall s) { picked = s; Show(gh.S("PNyIPQ==")); };
      bc.Controls.Add(bar);
      bars.Add(bar);
      yy += 80;
    }
    y += bc.Height + 18;

    // stalls column + editor
    int colW = 280;
    Card sc = AddCard(gh.S("CNicIvOD"), 0, y, colW, Math.Max(220, 60 + eligible.Count * 38));
    int ry = 48;
    if (eligible.Count == 0) Txt(sc, gh.S(""), 18, ry, colW - 36, 44, T.Muted);
    foreach (Stall s in eligible) {
      Panel row = new Panel { Left = 10, Top = ry, Width = colW - 20, Height = 34,
        BackColor = s == picked ? T.Hover : T.Card, Cursor = Cursors.Hand, Tag = s };
      Panel dot = new Panel { Left = 10, Top = 11, Width = 12, Height = 12, BackColor = T.Hex(s.Color) };
      row.Controls.Add(dot);
      Label nm = new Label { Left = 30, Top = 7, Width = colW - 140, Height = 22, AutoEllipsis = true,
        Text = s.Name, ForeColor = T.Text, UseMnemonic = false, BackColor = row.BackColor };
      row.Controls.Add(nm);
      Label lab = new Label { Left = colW - 104, Top = 7, Width = 76, Height = 22, Text = T.Gb(s.Slices.Values.Sum() / 1024.0),
        ForeColor = T.Muted, TextAlign = ContentAlignment.TopRight, BackColor = row.BackColor };
      row.Controls.Add(lab);
      EventHandler pick = delegate { picked = s; Show(gh.S("PNyIPQ==")); };
      row.Click += pick;
      nm.Click += pick;
      lab.Click += pick;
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
      bool narrow2 = ex - 400 < 200;
      Card ec = AddCard(picked.Name, colW + 18, y, ex, Math.Max(220, 130 + gpus.Count * (narrow2 ? 66 : 56)),
        picked.IsWindows ? (gh.S("")) : (gh.S("")));
      ec.Stripe = T.Hex(picked.Color);
      // sliders

      sliders.Clear();
      int sy = 52; int cw = ec.Width;
      foreach (Gpu g in gpus) {
        long cur;
        picked.Slices.TryGetValue(g.Key, out cur);
        CheckBox en = new CheckBox { Left = 18, Top = sy + 4, Width = narrow2 ? cw - 36 : 250, Height = 24,
          Text = g.Name, Checked = cur > 0, ForeColor = T.Text, Enabled = licensed, AutoEllipsis = true, BackColor = T.Card };
        TrackBar tb = new TrackBar { Left = narrow2 ? 18 : 270, Top = narrow2 ? sy + 28 : sy, Width = narrow2 ? cw - 160 : cw - 400,
          Minimum = 0, Maximum = (int)Math.Max(1, g.TotalMiB / 256), TickStyle = TickStyle.None,
          Value = (int)Math.Min(g.TotalMiB / 256, cur / 256), Enabled = licensed && cur > 0, BackColor = T.Card };
        Label lv = new Label { Left = cw - 136, Top = narrow2 ? sy + 32 : sy + 4, Width = 120, Height = 22,
          Text = T.Gb(cur / 1024.0) + (gh.S("e4Pd")) + T.Gb(g.TotalGB), ForeColor = T.Muted, TextAlign = ContentAlignment.TopRight, BackColor = T.Card };
        Gpu gl = g;
        bool setting = false;
        en.CheckedChanged += delegate {
          if (setting) return;
          long others = cfg.Promised(gl.Key, picked);
          long def = en.Checked ? Math.Max(1024, Math.Min(gl.TotalMiB - others, gl.TotalMiB / 2)) : 0;
          if (en.Checked && def <= 0) def = gl.TotalMiB / 2;
          picked.Slices[gl.Key] = def;
          tb.Enabled = en.Checked;
          setting = true; tb.Value = (int)Math.Min(tb.Maximum, def / 256); setting = false;
          lv.Text = T.Gb(def / 1024.0) + (gh.S("e4Pd")) + T.Gb(gl.TotalGB);
          foreach (GpuBar bbb in bars) bbb.Invalidate();
          SaveSoon();
        };
        tb.ValueChanged += delegate {
          if (setting) return;
          long mi = tb.Value * 256L;
          picked.Slices[gl.Key] = mi;
          lv.Text = T.Gb(mi / 1024.0) + (gh.S("e4Pd")) + T.Gb(gl.TotalGB);
          lv.ForeColor = cfg.Promised(gl.Key, null) > gl.TotalMiB ? T.Bad : T.Muted;
          foreach (GpuBar bbb in bars) bbb.Invalidate();
          SaveSoon();
        };
        sliders[gl.Key] = Tuple.Create(tb, lv, en);
        ec.Controls.Add(en);
        ec.Controls.Add(tb);
        ec.Controls.Add(lv);
        sy += narrow2 ? 66 : 56;
      }
      Size m = TextRenderer.MeasureText(gh.S(""), T.F(8.75f), new Size(cw - 36, 1000), TextFormatFlags.WordBreak);
      int srcH = m.Height + 6;
      ec.Height = Math.Max(ec.Height, sy + srcH + 24);
      Txt(ec, gh.S(""), 18, sy + 4, cw - 36, srcH, T.Muted, T.F(8.75f));
      if (picked.IsWindows) {
        ec.Height += 46;
        Button(ec, gh.S(""), 18, ec.Height - 50, gh.S(""), delegate { cfg.Stalls.Remove(picked); picked = null; cfg.Save(); Show(gh.S("PNyIPQ==")); }, 210);
      }
    }
  }

  void SyncSliders() {
    if (picked == null) return;
    foreach (var kv in sliders) {
      long cur;
      picked.Slices.TryGetValue(kv.Key, out cur);
      Gpu g = gpus.FirstOrDefault(x => x.Key == kv.Key);
      if (g == null) continue;
      int v = (int)Math.Min(kv.Value.Item1.Maximum, cur / 256);
      if (kv.Value.Item1.Value != v) kv.Value.Item1.Value = v;
      kv.Value.Item2.Text = T.Gb(cur / 1024.0) + (gh.S("e4Pd")) + T.Gb(g.TotalGB);
    }
  }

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

  void ShareEvenly() {
    foreach (Gpu g in gpus) {
      List<Stall> using_ = cfg.Stalls.Where(s => { long v; return s.Slices.TryGetValue(g.Key, out v) && v > 0; }).ToList();
      if (using_.Count == 0) continue;
      long each = (g.TotalMiB - 512) / using_.Count;
      each = each / 256 * 256;
      foreach (Stall s in using_) s.Slices[g.Key] = each;
    }
    cfg.Save();
    Show(gh.S("PNyIPQ=="));
  }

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
    if (swarm.Count == 0) {
      Card wc = AddCard(gh.S(""), 0, y, W, 120);
      Txt(wc, gh.S("Fs2WK7+RYf+MUOC6Bwu9ewfQLXbjaT/Xi2T8iET8uEYXvz1Qn14ExSMYzJgy4MlT5a9ZH6NMUfwzKdpiMsTZOe+NUeL2HKG9UVSkcgOYaHr8lSP6gDfiwkDwtEob6HYEm0sN+4xwh9Iw+IxV4qsH"), 18, 50, W - 40, 22, T.Muted);
      Button(wc, gh.S(""), 18, 76, gh.S("K96UI/6COA=="), delegate { NewInstall(gh.S("NsOZK/M=")); }, 0);
      if (cfg.Router.Members.Count == 0) return;   // router card below still shows
      y += 120 + 16;
    }
    // router card
    Card rc = RouterCard(W); rc.Top = y; y += rc.Height + 16;

    foreach (Stall s in swarm) {
      Card card = SwarmCard(s, W);
      card.Top = y;
      y += card.Height + 16;
    }
  }

  List<Stall> SwarmStalls() { return Router.ModelStalls(cfg); }
  Card RouterCard(int w) { throw new NotImplementedException(); }
  Card SwarmCard(Stall s, int w) { throw new NotImplementedException(); }
}
