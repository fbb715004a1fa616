/*
 * Builds a window with a left navigation bar, a header holding a title, subtitle and action
 * buttons, and a scrolling body, then keeps WSL distro, GPU and license state current. RefreshAll
 * gathers distro and GPU data on a background thread and hands it to the UI thread through
 * BeginInvoke, where the shared fields info, distros and gpus are replaced and the current page is
 * redrawn with Show. A 6-second timer drives partial refreshes, and resizes are debounced before
 * relayout. The constructor also wires static hooks in Router, Swarm and Wsl so they can read this
 * form's config, GPU list and window handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal partial class StallsForm : Form
{
	public const string APP = "WellaVel Stalls";

	public const string VERSION = "1.0.8";

	public const string BUILD = "2026-12-07";

	/// <summary>
	/// Loaded once when the form is constructed; later code mutates and saves this same instance.
	/// </summary>
	private readonly StallsConfig cfg = StallsConfig.Load();

	private Wsl.Info info = new Wsl.Info();

	private List<Wsl.Distro> distros = new List<Wsl.Distro>();

	private List<Gpu> gpus = new List<Gpu>();

	private List<string[]> online;

	private readonly List<NavItem> navItems = new List<NavItem>();

	private string page = LN.S("NNqYPOmZJOU=");

	private Panel nav;

	private Panel content;

	private Panel body;

	private Panel head;

	private Label lTitle;

	private Label lSub;

	private Label lWsl;

	private FlowLayoutPanel actions;

	private bool licensed;

	private string licWhy = string.Empty;

	private Stall picked;

	private readonly ToolTip tip = new ToolTip();

	private string virtWhy = string.Empty;

	/// <summary>
	/// Keyed by string, each entry groups a slider with its value label and checkbox.
	/// </summary>
	private readonly Dictionary<string, Tuple<TrackBar, Label, CheckBox>> sliders = new Dictionary<string, Tuple<TrackBar, Label, CheckBox>>();

	private NotifyIcon tray;

	private Timer tick;

	private bool quitting;

	private bool compactNav;

	private bool actionsLtr;

	private bool settingsDirty;

	private bool autoStarted;

	private int builtW;

	private Timer relayout;

	/// <summary>
	/// Set on the UI thread but cleared on the worker thread when BeginInvoke fails, so it is
	/// volatile.
	/// </summary>
	private volatile bool refreshing;

	/// <summary>
	/// Records a full refresh requested while another refresh was running, so it can be rerun
	/// afterwards.
	/// </summary>
	private volatile bool fullAgain;

	private bool virtProblem;

	private Timer saveTimer;

	private const string FwRule = "WellaVel Stalls - WellaVel nodes in WSL";

	/// <summary>
	/// The Win32 call fills the struct only if its length member is set beforehand, and returns
	/// false on failure.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
	private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

	public StallsForm(string startPage)
	{
		Text = APP;
		StartPosition = FormStartPosition.CenterScreen;
		// Prefers the screen under the cursor and keeps the primary screen's area if that lookup
		// throws.
		Rectangle area = Screen.PrimaryScreen.WorkingArea;
		try
		{
			area = Screen.FromPoint(Cursor.Position).WorkingArea;
		}
		catch
		{
		}
		MinimumSize = new Size(Math.Min(880, area.Width), Math.Min(580, area.Height));
		// Clamped to the screen: on a 1920x1040 area this gives 1320x840; on 1024x728 it gives
		// 984x668.
		ClientSize = new Size(Math.Max(860, Math.Min(1320, area.Width - 40)), Math.Max(540, Math.Min(840, area.Height - 60)));
		BackColor = T.Bg;
		ForeColor = T.Text;
		Font = T.F(9.5f, false);
		T.Set(cfg.Theme != LN.S("N8WaJus="));
		// Reassigned after T.Set so the form uses whatever T.Bg and T.Text hold once the theme is
		// chosen.
		BackColor = T.Bg;
		ForeColor = T.Text;
		try
		{
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		}
		catch
		{
		}
		DoubleBuffered = true;
		nav = new Panel
		{
			Dock = DockStyle.Left,
			Width = 236,
			BackColor = T.Nav
		};
		nav.Paint += PaintLogo;
		// Items start below the logo badge painted at y 24 to 64 and step 44 pixels, so six items
		// sit at 96, 140 and so on up to 316.
		int top = 96;
		// Each row holds the page tag, the display name and the second NavItem argument.
		string[][] pages = new string[][]
		{
			new[] { LN.S("NNqYPOmZJOU="), LN.S("FNqYPOmZJOU="), LN.S("uTt0") },
			new[] { LN.S("MsKOOv6cLeE="), LN.S("F8WTO+fQKPyQQOS6Sws="), LN.S("uTpb") },
			new[] { LN.S("PNyIPQ=="), LN.S("HPyoPb/WYeGPXeazVA=="), LN.S("uTpZ") },
			new[] { LN.S("KNucPPI="), LN.S("CNucPPI="), LN.S("uQBf") },
			new[] { LN.S("KMmJOvaeJuE="), LN.S("DP+xbuyVNeaKWuKl"), LN.S("uTZk") },
			new[] { LN.S("N8WeK/GDJA=="), LN.S("F8WeK/GDJA=="), LN.S("uTR4") }
		};
		foreach (string[] p in pages)
		{
			NavItem navItem = new NavItem(p[1], p[2])
			{
				Left = 0,
				Top = top,
				Width = 236,
				Tag = p[0],
				AccessibleName = p[1]
			};
			// The tag stored on the item is read back here, so page switching depends on Tag
			// holding the page key.
			navItem.Click += delegate(object s, EventArgs e)
			{
				Show((string)((Control)s).Tag);
			};
			nav.Controls.Add(navItem);
			navItems.Add(navItem);
			top += 44;
		}
		lWsl = new Label
		{
			Left = 22,
			Width = 200,
			Height = 64,
			Anchor = (AnchorStyles.Left | AnchorStyles.Bottom),
			ForeColor = T.Muted,
			Font = T.F(8.5f, false),
			UseMnemonic = false,
			BackColor = T.Nav
		};
		nav.Controls.Add(lWsl);
		nav.Resize += delegate
		{
			// Keeps the 64-pixel status label pinned 76 pixels above the bottom of the nav bar.
			lWsl.Top = nav.Height - 76;
		};
		content = new Panel
		{
			Dock = DockStyle.Fill,
			BackColor = T.Bg
		};
		head = new Panel
		{
			Dock = DockStyle.Top,
			Height = 86,
			BackColor = T.Bg
		};
		lTitle = new Label
		{
			Left = 32,
			Top = 14,
			Width = 520,
			Height = 36,
			Font = T.F(18f, true),
			UseMnemonic = false
		};
		lSub = new Label
		{
			Left = 34,
			Top = 56,
			Width = 1100,
			Height = 22,
			AutoEllipsis = true,
			ForeColor = T.Muted,
			UseMnemonic = false
		};
		actions = new FlowLayoutPanel
		{
			Top = 12,
			Height = 40,
			Width = 900,
			FlowDirection = FlowDirection.RightToLeft,
			Anchor = (AnchorStyles.Top | AnchorStyles.Right),
			BackColor = T.Bg,
			WrapContents = false
		};
		head.Controls.Add(lTitle);
		head.Controls.Add(lSub);
		head.Controls.Add(actions);
		head.Resize += delegate
		{
			LayoutHead();
		};
		body = new Panel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			BackColor = T.Bg,
			Padding = new Padding(28, 4, 28, 28)
		};
		// Fill-docked panels are added before the edge-docked ones so each edge panel claims its
		// space first and the fill panel takes the rest.
		content.Controls.Add(body);
		content.Controls.Add(head);
		Controls.Add(content);
		Controls.Add(nav);
		tray = new NotifyIcon();
		tray.Icon = Icon ?? SystemIcons.Application;
		tray.Text = APP;
		tray.Visible = true;
		ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
		contextMenuStrip.Items.Add(LN.S("FNyYIL+8IPCrUfeyByu9ewfQfg=="), null, delegate
		{
			ShowFromTray();
		});
		contextMenuStrip.Items.Add(LN.S("HPCtLfewIPS5LevjPJ/HTkbscH+kJvjhHta/"), null, delegate
		{
			Swarm.StopAll();
		});
		contextMenuStrip.Items.Add(LN.S("dg=="));
		contextMenuStrip.Items.Add(LN.S("DtWdK+6/IvKhLQ=="), null, delegate
		{
			Quit();
		});
		tray.ContextMenuStrip = contextMenuStrip;
		tray.DoubleClick += delegate
		{
			ShowFromTray();
		};
		FormClosing += OnClosing;
		relayout = new Timer
		{
			Interval = 300
		};
		relayout.Tick += delegate
		{
			relayout.Stop();
			Relayout();
		};
		// The nav mode updates on every size change, but Relayout waits until resizing has paused
		// for 300 ms; restarting the timer resets that delay.
		SizeChanged += delegate
		{
			ApplyNavMode();
			if (WindowState != FormWindowState.Minimized)
			{
				relayout.Stop();
				relayout.Start();
			}
		};
		ApplyNavMode();
		tick = new Timer
		{
			Interval = 6000
		};
		// Partial refreshes run only while the window is visible, not minimized, and showing one
		// of the two pages that display live state.
		tick.Tick += delegate
		{
			if (Visible && WindowState != FormWindowState.Minimized && (page == LN.S("MsKOOv6cLeE=") || page == LN.S("NNqYPOmZJOU=")))
			{
				RefreshAll(full: false);
			}
		};
		tick.Start();
		// ToolLic must be initialised before CheckLicense asks it for the current token.
		ToolLic.Init(LN.S("KNicIvOD"), LN.S(""), LN.S("aoLNYKc="), LN.S(""));
		CheckLicense();
		page = ((startPage != LN.S("")) ? (startPage ?? LN.S("NNqYPOmZJOU=")) : LN.S("MsKOOv6cLeE="));
		Router.Cfg = cfg;
		Swarm.CudaLibsScript = CudaLibs();
		Swarm.Remake = RemakeStall;
		// Reads the gpus field on every call, so Wsl sees the latest scan; devices with DevId 0
		// are left out.
		Wsl.AmdCards = () => gpus.Where((Gpu g) => g.Vendor == LN.S("OsGZ") && g.DevId != 0).Select((Gpu g) => g.DevId).ToList();
		// Called from other threads; Invoke moves the handle lookup onto the UI thread, and a zero
		// handle comes back if that fails.
		Wsl.Owner = delegate
		{
			try
			{
				IntPtr result = IntPtr.Zero;
				Invoke(new Action(delegate
				{
					Form form = Form.ActiveForm ?? this;
					result = form.Handle;
				}));
				return result;
			}
			catch
			{
				return IntPtr.Zero;
			}
		};
		// Deferred to Shown so pages, the first full refresh and router auto-start run only once
		// the window exists.
		Shown += delegate
		{
			Show(page);
			RefreshAll(full: true);
			if (cfg.VirtFixPending)
			{
				AfterVirtRestart();
			}
			string error;
			if (licensed && cfg.Router.AutoStart && !Router.Start(cfg, out error))
			{
				try
				{
					tray.ShowBalloonTip(5000, LN.S(""), error, ToolTipIcon.Warning);
				}
				catch
				{
				}
			}
			if (startPage == LN.S(""))
			{
				// Posted with BeginInvoke so the install flow starts after this Shown handler has
				// returned.
				BeginInvoke(new Action(delegate
				{
					NewInstall(LN.S(""));
				}));
			}
		};
	}

	private void PaintLogo(object sender, PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		// In compact mode this centres the 40-pixel badge: with a nav width of 72, dx is (72 - 40)
		// / 2 - 22 = -6, so the badge spans x 16 to 56.
		float dx = (compactNav ? ((nav.Width - 40) / 2f - 22f) : 0f);
		graphics.TranslateTransform(dx, 0f);
		using (GraphicsPath path = T.Round(new RectangleF(22f, 24f, 40f, 40f), 10f))
		{
			using (LinearGradientBrush brush = new LinearGradientBrush(new RectangleF(22f, 24f, 40f, 40f), T.Brand1, T.Brand2, 45f))
			{
				graphics.FillPath(brush, path);
			}
		}
		using (Pen pen = new Pen(Color.White, 2.4f))
		{
			graphics.DrawLines(pen, new PointF[3]
			{
				new PointF(30f, 40f),
				new PointF(42f, 31f),
				new PointF(54f, 40f)
			});
			graphics.DrawRectangle(pen, 33, 40, 18, 15);
			graphics.DrawLine(pen, 42, 40, 42, 55);
		}
		// Reset before drawing the text, which only appears in the wide layout.
		graphics.ResetTransform();
		if (!compactNav)
		{
			TextRenderer.DrawText(graphics, LN.S("F82fBvqCJQ=="), T.F(9f, true), new Point(72, 24), T.Muted, TextFormatFlags.NoPrefix);
			TextRenderer.DrawText(graphics, LN.S("CNicIvOD"), T.F(15f, true), new Point(70, 38), T.Text, TextFormatFlags.NoPrefix);
			TextRenderer.DrawText(graphics, LN.S("DP+xbtKRL/OEUfc="), T.F(8.5f, false), new Point(134, 46), T.Muted, TextFormatFlags.NoPrefix);
		}
	}

	private void CheckLicense()
	{
		ToolLic.Token token = ToolLic.Current(out licWhy);
		licensed = token != null;
		foreach (NavItem navItem in navItems)
		{
			// Without a license, two specific pages are marked locked; every other item is
			// unlocked.
			navItem.Locked = !licensed && ((string)navItem.Tag == LN.S("PNyIPQ==") || (string)navItem.Tag == LN.S("KNucPPI="));
			if (compactNav)
			{
				// Tooltips are set only in compact mode, where item labels are not drawn.
				tip.SetToolTip(navItem, navItem.AccessibleName + (navItem.Locked ? LN.S("oj5Vdn1p9ZVsHuuP") : string.Empty));
			}
			navItem.Invalidate();
		}
	}

	private void RefreshAll(bool full)
	{
		// While a refresh is running, a partial request is dropped and a full one is remembered in
		// fullAgain.
		if (refreshing)
		{
			if (full)
			{
				fullAgain = true;
			}
		}
		else
		{
			refreshing = true;
			new Thread(delegate()
			{
				// Wsl.Status is skipped on partial refreshes unless WSL was not yet seen as
				// installed.
				Wsl.Info inf = (full || !info.Installed) ? Wsl.Status() : info;
				List<Wsl.Distro> ds = (inf.Installed ? Wsl.List() : new List<Wsl.Distro>());
				List<Gpu> found = (full ? Gpus.Find() : gpus);
				if (!full && gpus.Any((Gpu x) => x.Vendor == LN.S("")))
				{
					// Rows are matched to that vendor's GPUs by order and column 2 is parsed as
					// used MiB; with two GPUs but one row, the second keeps its old value. On a
					// partial refresh found is the gpus list itself, so these objects are updated
					// in place.
					List<string[]> rows = Gpus.Nvidia();
					int n = 0;
					foreach (Gpu g in from x in found
						where x.Vendor == LN.S("")
						select x)
					{
						if (n < rows.Count && long.TryParse(rows[n][2], out var used))
						{
							g.UsedMiB = used;
						}
						n++;
					}
				}
				try
				{
					BeginInvoke(new Action(delegate
					{
						// Compares distros by position: old [a, b] and new [a, c] counts as
						// changed, as does any change of state.
						bool changed = full || ds.Count != distros.Count || ds.Where((Wsl.Distro x, int n) => n >= distros.Count || x.Name != distros[n].Name || x.State != distros[n].State).Any();
						info = inf;
						distros = ds;
						gpus = found;
						// Cleared before the follow-up logic so a rerun requested through
						// fullAgain is not dropped.
						refreshing = false;
						if (fullAgain)
						{
							fullAgain = false;
							// Posted rather than called directly so this callback finishes
							// applying the current results first.
							BeginInvoke(new Action(delegate
							{
								RefreshAll(full: true);
							}));
						}
						// Auto-start runs once, after the first refresh that finds WSL installed.
						if (!autoStarted && info.Installed)
						{
							autoStarted = true;
							AutoStartInstalls();
						}
						foreach (Wsl.Distro distro in distros)
						{
							cfg.Get(distro.Name, LN.S("LN+R"));
						}
						cfg.Save();
						lWsl.Text = (info.Installed ? (LN.S("") + ((info.WslVersion != string.Empty) ? info.WslVersion : LN.S("c86IJ/OEbPuNHQ=="))) : LN.S("")) + LN.S("VqY=") + distros.Where((Wsl.Distro x) => x.Running).Count() + LN.S("") + distros.Count + LN.S("") + (licensed ? LN.S("F8WeK/GDJPY=") : LN.S("Hd6YK7+GJOCQXeq4"));
						// Partial refreshes redraw only the two live pages and only when the
						// distro list changed.
						if ((changed && (page == LN.S("MsKOOv6cLeE=") || page == LN.S("NNqYPOmZJOU="))) || full)
						{
							Show(page);
						}
					}));
				}
				catch
				{
					refreshing = false;
				}
			})
			{
				// A background thread does not keep the process alive on exit.
				IsBackground = true
			}.Start();
		}
	}

	private void RescanGpus()
	{
		List<Gpu> before = gpus.ToList();
		List<Gpu> now = null;
		bool gpuBits = distros.Any((Wsl.Distro d) => d.Name == LN.S("d8+SLxTQ"));
		// now is assigned inside the operation; if it never produced a list, it stays null and
		// nothing changes.
		OpForm.Show(this, LN.S(""), (Action<string> log) => (now = Gpus.Find()).Count + LN.S("ww=="));
		if (now == null)
		{
			return;
		}
		// Changed if the count differs or any GPU has a vendor and name pair not seen before.
		bool changed = now.Count != before.Count || now.Any((Gpu g) => !before.Any((Gpu h) => h.Vendor == g.Vendor && h.Name == g.Name));
		gpus = now;
		RefreshAll(full: true);
		if (changed && gpuBits && MessageBox.Show(this, LN.S("dd6tL/eDJPqBXeyjByu9eVPhfCHRYj/OmHa1"), LN.S(""), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
		{
			// Snapshots are taken before the thread starts so it works from fixed lists rather
			// than fields that later refreshes replace.
			List<string> running = distros.Where((Wsl.Distro d) => d.State == LN.S("")).Select((Wsl.Distro d) => d.Name).ToList();
			List<Stall> models = Swarm.Running().ToList();
			List<Gpu> found = gpus;
			new Thread(delegate()
			{
				try
				{
					foreach (string name in running)
					{
						Wsl.Kill(name);
					}
					foreach (Stall stall in models)
					{
						// Running stalls are restarted with the new GPU list after the matching
						// distros have been killed.
						Swarm.Start(stall, cfg, found, null);
					}
				}
				catch (Exception ex)
				{
					BeginInvoke(new Action(delegate
					{
						MessageBox.Show(this, ex.Message, APP);
					}));
				}
			})
			{
				IsBackground = true
			}.Start();
		}
	}

	private string GetWindowsLlama(string want = null)
	{
		Swarm.ForgetFlags();
		// The suggested kind depends on which GPU vendors were found.
		string suggested = ((!gpus.Any((Gpu g) => g.Vendor == LN.S("OsGZ"))) ? (gpus.Any((Gpu g) => g.Vendor == LN.S("")) ? LN.S("") : LN.S("")) : LN.S("KcOeIw=="));
		// Passing want skips the prompt; a null answer means the prompt was cancelled.
		string answer = want ?? Ask.Text(this, LN.S(""), LN.S(""), suggested);
		if (answer == null)
		{
			return null;
		}
		// Trimmed and lower-cased so the check against the four accepted kinds ignores case and
		// spacing.
		string kind = answer.Trim().ToLowerInvariant();
		if (!new string[4]
		{
			LN.S("KcOeIw=="),
			LN.S(""),
			LN.S(""),
			LN.S("ONyI")
		}.Contains(kind))
		{
			MessageBox.Show(this, LN.S("D9WNK7+CLvGOGKW1UhyoNkvKeDLEYT+CnDa1hUf99w=="), LN.S(""));
			return null;
		}
		string got = null;
		// Errors are returned as the operation's result text instead of thrown; got is set only on
		// success, so the caller receives null otherwise.
		OpForm.Show(this, LN.S("") + kind + LN.S("cg=="), delegate(Action<string> log)
		{
			string error;
			Dictionary<string, Wsl.Build> builds;
			try
			{
				builds = Wsl.WindowsBuilds(out error);
			}
			catch (Exception ex)
			{
				return LN.S("eu+SO/OUYfyMQKW3VBPpXQLIRSvNIDfNgWT5ilbluAQYvG1JzDADx2o4wYV9uA==") + ex.Message;
			}
			if (!builds.TryGetValue(kind, out var build))
			{
				return LN.S("") + kind + LN.S("e86IJ/OUYeCKU+2iBxambUuUeTbKeXHKkjLw3Bc=") + string.Join(LN.S("d4w="), builds.Keys.ToArray()) + LN.S("coI=");
			}
			// Size is turned into whole MiB by integer division: 157286400 bytes logs as 150.
			log(LN.S("") + build.Tag + LN.S("e4Hd") + build.Name + LN.S("e4Q=") + build.Size / 1048576 + LN.S(""));
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LN.S(""), LN.S("N8CcI/7dNvuNUOqhVA=="));
			// Does nothing if the folder already exists.
			Directory.CreateDirectory(dir);
			try
			{
				got = Wsl.GetWindowsLlama(build, dir, log);
			}
			catch (Exception ex)
			{
				return LN.S("eg==") + ex.Message;
			}
			if (kind == LN.S("KcOeIw=="))
			{
				log(LN.S(""));
			}
			return LN.S("H8OTK6XQ") + got + ((want == null) ? LN.S("") : string.Empty);
		});
		return got;
	}

	private void Show(string p)
	{
		Show(p, false);
	}
}
