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

	private volatile bool refreshing;

	private volatile bool fullAgain;

	private bool virtProblem;

	private Timer saveTimer;

	private const string FwRule = "WellaVel Stalls - WellaVel nodes in WSL";

	[DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
	private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

	public StallsForm(string startPage)
	{
		Text = "WellaVel Stalls";
		StartPosition = FormStartPosition.CenterScreen;
		Rectangle rectangle = Screen.PrimaryScreen.WorkingArea;
		try
		{
			rectangle = Screen.FromPoint(Cursor.Position).WorkingArea;
		}
		catch
		{
		}
		MinimumSize = new Size(Math.Min(880, rectangle.Width), Math.Min(580, rectangle.Height));
		ClientSize = new Size(Math.Max(860, Math.Min(1320, rectangle.Width - 40)), Math.Max(540, Math.Min(840, rectangle.Height - 60)));
		BackColor = T.Bg;
		ForeColor = T.Text;
		Font = T.F(9.5f, false);
		T.Set(cfg.Theme != LN.S("N8WaJus="));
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
		int num = 96;
		string[][] array = new string[6][]
		{
			new string[3] { LN.S("NNqYPOmZJOU="), LN.S("FNqYPOmZJOU="), LN.S("uTt0") },
			new string[3] { LN.S("MsKOOv6cLeE="), LN.S("F8WTO+fQKPyQQOS6Sws="), LN.S("uTpb") },
			new string[3] { LN.S("PNyIPQ=="), LN.S("HPyoPb/WYeGPXeazVA=="), LN.S("uTpZ") },
			new string[3] { LN.S("KNucPPI="), LN.S("CNucPPI="), LN.S("uQBf") },
			new string[3] { LN.S("KMmJOvaeJuE="), LN.S("DP+xbuyVNeaKWuKl"), LN.S("uTZk") },
			new string[3] { LN.S("N8WeK/GDJA=="), LN.S("F8WeK/GDJA=="), LN.S("uTR4") }
		};
		foreach (string[] array2 in array)
		{
			NavItem navItem = new NavItem(array2[1], array2[2])
			{
				Left = 0,
				Top = num,
				Width = 236,
				Tag = array2[0],
				AccessibleName = array2[1]
			};
			navItem.Click += delegate(object s, EventArgs e)
			{
				Show((string)((Control)s).Tag);
			};
			nav.Controls.Add(navItem);
			navItems.Add(navItem);
			num += 44;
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
		content.Controls.Add(body);
		content.Controls.Add(head);
		Controls.Add(content);
		Controls.Add(nav);
		tray = new NotifyIcon();
		tray.Icon = Icon ?? SystemIcons.Application;
		tray.Text = "WellaVel Stalls";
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
		SizeChanged += delegate
		{
			ApplyNavMode();
			if (base.WindowState != FormWindowState.Minimized)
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
		tick.Tick += delegate
		{
			if (base.Visible && base.WindowState != FormWindowState.Minimized && (page == LN.S("MsKOOv6cLeE=") || page == LN.S("NNqYPOmZJOU=")))
			{
				RefreshAll(full: false);
			}
		};
		tick.Start();
		ToolLic.Init(LN.S("KNicIvOD"), LN.S(""), LN.S("aoLNYKc="), LN.S(""));
		CheckLicense();
		page = ((startPage != LN.S("")) ? (startPage ?? LN.S("NNqYPOmZJOU=")) : LN.S("MsKOOv6cLeE="));
		Router.Cfg = cfg;
		Swarm.CudaLibsScript = CudaLibs();
		Swarm.Remake = RemakeStall;
		Wsl.AmdCards = () => gpus.Where((Gpu g) => g.Vendor == LN.S("OsGZ") && g.DevId != 0).Select((Gpu g) => g.DevId).ToList();
		Wsl.Owner = delegate
		{
			try
			{
				IntPtr result = IntPtr.Zero;
				Invoke((Delegate)new Action(delegate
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
		base.Shown += delegate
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
				BeginInvoke((Delegate)new Action(delegate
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
		float dx = (compactNav ? ((float)(nav.Width - 40) / 2f - 22f) : 0f);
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
			navItem.Locked = !licensed && ((string)navItem.Tag == LN.S("PNyIPQ==") || (string)navItem.Tag == LN.S("KNucPPI="));
			if (compactNav)
			{
				tip.SetToolTip(navItem, navItem.AccessibleName + (navItem.Locked ? LN.S("oj5Vdn1p9ZVsHuuP") : string.Empty));
			}
			navItem.Invalidate();
		}
	}

	private void RefreshAll(bool full)
	{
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
			new Thread((ThreadStart)delegate
			{
				Wsl.Info inf = (full || !info.Installed) ? Wsl.Status() : info;
				List<Wsl.Distro> ds = (inf.Installed ? Wsl.List() : new List<Wsl.Distro>());
				List<Gpu> g2 = (full ? Gpus.Find() : gpus);
				if (!full && gpus.Any((Gpu x) => x.Vendor == LN.S("")))
				{
					List<string[]> list = Gpus.Nvidia();
					int num = 0;
					foreach (Gpu item in from x in g2
						where x.Vendor == LN.S("")
						select x)
					{
						if (num < list.Count && long.TryParse(list[num][2], out var result))
						{
							item.UsedMiB = result;
						}
						num++;
					}
				}
				try
				{
					BeginInvoke((Delegate)new Action(delegate
					{
						bool flag = full || ds.Count != distros.Count || ds.Where((Wsl.Distro x, int n) => n >= distros.Count || x.Name != distros[n].Name || x.State != distros[n].State).Any();
						info = inf;
						distros = ds;
						gpus = g2;
						refreshing = false;
						if (fullAgain)
						{
							fullAgain = false;
							BeginInvoke((Delegate)new Action(delegate
							{
								RefreshAll(full: true);
							}));
						}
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
						if ((flag && (page == LN.S("MsKOOv6cLeE=") || page == LN.S("NNqYPOmZJOU="))) || full)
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
				IsBackground = true
			}.Start();
		}
	}

	private void RescanGpus()
	{
		List<Gpu> before = gpus.ToList();
		List<Gpu> now = null;
		bool gpuBits = distros.Any((Wsl.Distro d) => d.Name == LN.S("d8+SLxTQ"));
		OpForm.Show(this, LN.S(""), (Action<string> log) => (now = Gpus.Find()).Count + LN.S("ww=="));
		if (now == null)
		{
			return;
		}
		bool flag = now.Count != before.Count || now.Any((Gpu g) => !before.Any((Gpu h) => h.Vendor == g.Vendor && h.Name == g.Name));
		gpus = now;
		RefreshAll(full: true);
		if (flag && gpuBits && MessageBox.Show(this, LN.S("dd6tL/eDJPqBXeyjByu9eVPhfCHRYj/OmHa1"), LN.S(""), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
		{
			List<string> running = distros.Where((Wsl.Distro d) => d.State == LN.S("")).Select((Wsl.Distro d) => d.Name).ToList();
			List<Stall> models = Swarm.Running().ToList();
			List<Gpu> g2 = gpus;
			new Thread((ThreadStart)delegate
			{
				try
				{
					foreach (string item in running)
					{
						Wsl.Kill(item);
					}
					foreach (Stall item2 in models)
					{
						Swarm.Start(item2, cfg, g2, null);
					}
				}
				catch (Exception ex)
				{
					BeginInvoke((Delegate)new Action(delegate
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
		string text = ((!gpus.Any((Gpu g) => g.Vendor == LN.S("OsGZ"))) ? (gpus.Any((Gpu g) => g.Vendor == LN.S("")) ? LN.S("") : LN.S("")) : LN.S("KcOeIw=="));
		string text2 = want ?? Ask.Text(this, LN.S(""), LN.S(""), text);
		if (text2 == null)
		{
			return null;
		}
		string kind = text2.Trim().ToLowerInvariant();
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
		OpForm.Show(this, LN.S("") + kind + LN.S("cg=="), (Func<Action<string>, string>)(delegate(Action<string> log)
		{
			string error;
			Dictionary<string, Wsl.Build> dictionary;
			try
			{
				dictionary = Wsl.WindowsBuilds(out error);
			}
			catch (Exception ex2)
			{
				return LN.S("eu+SO/OUYfyMQKW3VBPpXQLIRSvNIDfNgWT5ilbluAQYvG1JzDADx2o4wYV9uA==") + ex2.Message;
			}
			if (!dictionary.TryGetValue(kind, out var value))
			{
				return LN.S("") + kind + LN.S("e86IJ/OUYeCKU+2iBxambUuUeTbKeXHKkjLw3Bc=") + string.Join(LN.S("d4w="), dictionary.Keys.ToArray()) + LN.S("coI=");
			}
			log(LN.S("") + value.Tag + LN.S("e4Hd") + value.Name + LN.S("e4Q=") + value.Size / 1048576 + LN.S(""));
			string text3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LN.S(""), LN.S("N8CcI/7dNvuNUOqhVA=="));
			Directory.CreateDirectory(text3);
			try
			{
				got = Wsl.GetWindowsLlama(value, text3, log);
			}
			catch (Exception ex2)
			{
				return LN.S("eg==") + ex2.Message;
			}
			if (kind == LN.S("KcOeIw=="))
			{
				log(LN.S(""));
			}
			return LN.S("H8OTK6XQ") + got + ((want == null) ? LN.S("") : string.Empty);
		}));
		return got;
	}

	private void Show(string p)
	{
		Show(p, false);
	}
}
