using MiteTec.Agent.Core;
using MiteTec.Agent.Platform;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MiteTec.Agent;

/// <summary>
/// Start the WebView2 only after the website has been extracted and the environment checked.
/// Send all page actions through the bridge; outside addresses open in the system browser.
/// </summary>
public sealed class MainForm : Form
{
	// The virtual host is mapped to the website folder after CoreWebView2 is created.
	private const string Host = "app.local";
	private const string Website = "https://vendor.example";
	private readonly AgentPaths _paths;
	private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
	private readonly AgentSession _session;
	private readonly ProgramMenu _menu;
	private FormWindowState _windowStateBefore;
	private bool _closeConfirmed;

	public MainForm(AgentPaths paths)
	{
		_paths = paths;
		_session = new AgentSession(paths, new WindowsPlatform(paths), SetFullScreen,
			_ => BeginInvoke(new Action(() => _menu.Refresh())));
		_menu = new ProgramMenu(ChangeLanguage, OpenHelp, async () => await CheckUpdatesFromMenu(),
			() => OpenInBrowser(Website), Close);
		Text = "MiteTec";
		// The executable icon is the same icon that the task bar and the title bar must use.
		Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
		MinimumSize = new Size(1024, 680);
		StartPosition = FormStartPosition.CenterScreen;
		WindowState = FormWindowState.Maximized;
		BackColor = ProgramMenu.Background;
		Font = new Font("Segoe UI", 9.75F);
		// The WebView occupies the space below the menu strip ; the program menu is a child too,
		// so that its panel does not fall behind the WebView.
		Controls.Add(_web);
		Controls.Add(_menu.Strip);
		MainMenuStrip = _menu.Strip;
		// The window frame takes the menu's colours so that the window is one surface.
		HandleCreated += (_, _) => WindowFrame.Apply(this, ProgramMenu.Background, ProgramMenu.Ink, ProgramMenu.Line);
		Load += async (_, _) => await Start();
		FormClosing += async (_, args) => await OnClosing(args);
		FormClosed += (_, _) => CleanUp();
	}

	private async Task Start()
	{
		// At start-up, update before the user begins anything. If the check cannot reach the update
		// site, the user can continue with the current version ; the menu has a command to check
		// again when a connection is present.
		if (await UpdateAtStart()) return;
		await StartWebView();
	}

	/// <summary>The updater restarts this program with --updated to avoid an endless update loop.</summary>
	private async Task<bool> UpdateAtStart()
	{
		// The copy restarted by the updater skips the check, so a failing update cannot restart
		// the program again and again.
		if (Environment.GetCommandLineArgs().Contains("--updated")) return false;
		// Reachability is ignored here, so an offline start simply continues with the current
		// version.
		UpdateInfo? update = (await Updater.Check(_paths)).Update;
		if (update == null) return false;
		return await ApplyUpdate(update);
	}

	/// <summary>
	/// Download and install the update from inside the program, with a progress bar and percentage.
	/// </summary>
	private async Task<bool> ApplyUpdate(UpdateInfo update)
	{
		Panel panel = new() { Dock = DockStyle.Fill, BackColor = ProgramMenu.Background };
		Label title = new()
		{
			Text = ProgramTexts.Get("update_working") + "  v" + update.Version,
			AutoSize = false, Size = new Size(420, 34), TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Segoe UI", 13F), ForeColor = ProgramMenu.Ink
		};
		ProgressBar bar = new() { Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous, Size = new Size(420, 14) };
		Label percent = new()
		{
			Text = "0%", AutoSize = false, Size = new Size(420, 30), TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Segoe UI Semibold", 14F), ForeColor = ProgramMenu.Ink
		};
		panel.Controls.Add(title);
		panel.Controls.Add(bar);
		panel.Controls.Add(percent);
		panel.Resize += (_, _) => Center();
		Controls.Add(panel);
		panel.BringToFront();
		void Center()
		{
			// With a panel of 1024 × 680, left is 302 and top is 300. The bar then sits at 342 and
			// the percentage at 362, leaving 8 pixels under the 34-pixel title.
			int left = (panel.ClientSize.Width - 420) / 2;
			int top = panel.ClientSize.Height / 2 - 40;
			title.Location = new Point(left, top);
			bar.Location = new Point(left, top + 42);
			percent.Location = new Point(left, top + 62);
		}
		Center();

		// The download writes a file to disk ; do it away from the window thread so the bar moves.
		bool ok = await Task.Run(() => Updater.Apply(_paths, update, value =>
		{
			// The callback runs on the download thread. Once the form is disposed, BeginInvoke
			// would throw, so progress is dropped.
			if (IsDisposed) return;
			void Show()
			{
				// ProgressBar.Value throws outside 0..100, so out-of-range reports are clamped.
				bar.Value = Math.Clamp(value, 0, 100);
				percent.Text = Math.Clamp(value, 0, 100) + "%";
			}
			BeginInvoke((Action)Show);
		}));
		// The last reported value may be below 100.
		if (ok) { bar.Value = 100; percent.Text = "100%"; }
		Controls.Remove(panel); panel.Dispose();
		if (!ok) return false;
		// The new copy waits on the single-instance mutex, for at most 20 seconds, until this one
		// closes.
		Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--updated") { UseShellExecute = true });
		// Lets this close pass OnClosing without asking, even during an inspection.
		_closeConfirmed = true;
		Close();
		// True tells Start not to open the WebView in the closing copy.
		return true;
	}

	/// <summary>The menu check — apply an update when there is one.</summary>
	private async Task CheckUpdatesFromMenu()
	{
		(UpdateInfo? update, bool reachable) = await Updater.Check(_paths);
		if (!reachable) { Dialogs.Show("update_offline", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
		if (update == null) { Dialogs.Show("update_none", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
		// While something is being inspected, the update is only announced.
		if (_session.IsInspecting) { Dialogs.Show("update_found", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
		await ApplyUpdate(update);
	}

	private Label Working(string text)
	{
		Label label = new() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
			Font = new Font("Segoe UI", 13F), ForeColor = ProgramMenu.Ink, BackColor = ProgramMenu.Background };
		Controls.Add(label);
		label.BringToFront();
		return label;
	}

	/// <summary>The program menu drives the written interface directly, with no bridge message.</summary>
	private void ChangeLanguage(string iso) =>
		_web.CoreWebView2?.ExecuteScriptAsync($"window.Program && window.Program.language('{iso}')");

	private void OpenHelp(string tab) =>
		_web.CoreWebView2?.ExecuteScriptAsync($"window.Program && window.Program.help('{tab}')");

	// A lone Alt press is swallowed so that it does not move the focus to the menu strip.
	protected override bool ProcessDialogKey(Keys keyData)
	{
		// Matches Alt held with no other key, or the Alt key itself.
		if ((keyData & Keys.Alt) == Keys.Alt && (keyData & Keys.KeyCode) is Keys.None or Keys.Menu) return true;
		return base.ProcessDialogKey(keyData);
	}

	private async Task StartWebView()
	{
		// A browser folder kept next to the programme wins and must be used whenever it exists. In
		// both cases, it must be passed directly to CreateAsync so WebView2 does not use its environment cache.
		string? browserFolder = Directory.Exists(_paths.FixedWebViewFolder) ? _paths.FixedWebViewFolder : null;
		// Chromium rasterises the website on the GPU ; request the high-performance GPU so a
		// switchable-graphics computer does not pick the integrated one for the interface.
		CoreWebView2Environment? environment = await CreateEnvironment(browserFolder);
		// Without an environment the runtime is missing ; ask the user to install it.
		environment ??= await InstallWebView(browserFolder);
		// InstallWebView always returns null, so a missing runtime always ends the program after
		// the offer.
		if (environment == null) { Close(); return; }
		await _web.EnsureCoreWebView2Async(environment);
		CoreWebView2 core = _web.CoreWebView2;
		// The mapping must exist before the first Navigate to the host.
		core.SetVirtualHostNameToFolderMapping(Host, _paths.WebRoot, CoreWebView2HostResourceAccessKind.Allow);
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.IsZoomControlEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.AreBrowserAcceleratorKeysEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.PermissionRequested += (_, args) =>
		{
			// Permissions are granted only to pages served from the virtual host. Every other
			// origin is denied.
			bool fromHost = new Uri(args.Uri).Host == Host;
			args.State = fromHost ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
		};
		// Pop-ups never open inside the program.
		core.NewWindowRequested += (_, args) => { args.Handled = true; OpenInBrowser(args.Uri); };
		core.NavigationStarting += (_, args) =>
		{
			// Any navigation off the virtual host is cancelled and handed to the system browser.
			if (new Uri(args.Uri).Host != Host) { args.Cancel = true; OpenInBrowser(args.Uri); }
		};
		core.WebMessageReceived += async (_, args) => await OnMessage(args.WebMessageAsJson);
		core.Navigate($"https://{Host}/index.html");
	}

	// Return no environment if the runtime is not installed.
	private async Task<CoreWebView2Environment?> CreateEnvironment(string? browserFolder)
	{
		try
		{
			CoreWebView2EnvironmentOptions options = new("--force_high_performance_gpu");
			return await CoreWebView2Environment.CreateAsync(browserFolder, _paths.WebViewUserData, options);
		}
		catch (WebView2RuntimeNotFoundException) { return null; }
	}

	// The runtime is missing ; offer its download page in the browser.
	private Task<CoreWebView2Environment?> InstallWebView(string? browserFolder)
	{
		if (Dialogs.Show("webview_ask", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
			OpenInBrowser(WebViewInstaller.DownloadUrl);
		return Task.FromResult<CoreWebView2Environment?>(null);
	}

	private async Task OnMessage(string json)
	{
		// Expected shape is { id, action, payload }.
		JsonObject message = JsonNode.Parse(json)!.AsObject();
		// A JsonNode can have only one parent, so the id is cloned before it goes into the reply.
		// The page matches the reply by this id.
		JsonNode? id = message["id"]?.DeepClone();
		string action = message["action"]!.GetValue<string>();
		// A missing or non-object payload becomes an empty object.
		JsonObject payload = message["payload"] as JsonObject ?? new JsonObject();
		JsonObject reply = new() { ["id"] = id };
		try
		{
			// Analysis and file work run away from the UI thread.
			JsonNode? data = await Task.Run(() => _session.Handle(action, payload));
			reply["ok"] = true;
			reply["data"] = data;
		}
		catch (AgentError error)
		{
			reply["ok"] = false;
			reply["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message };
		}
		catch (Exception error)
		{
			reply["ok"] = false;
			// Failures that are not AgentError reach the page with the code "internal".
			reply["error"] = new JsonObject { ["code"] = "internal", ["message"] = error.Message };
		}
		// A reply can finish after the window has closed. It is then dropped.
		if (!IsDisposed && _web.CoreWebView2 != null)
			_web.CoreWebView2.PostWebMessageAsJson(reply.ToJsonString());
	}

	private async Task OnClosing(FormClosingEventArgs args)
	{
		if (_closeConfirmed || !_session.IsInspecting) return;
		// Cancel must be set before the first await, because the handler returns there and the
		// close would otherwise go ahead.
		args.Cancel = true;
		if (Dialogs.Show("close_running", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
		_closeConfirmed = true;
		// Cancelling waits at most 6 seconds. A timeout or failure is ignored so that closing
		// still happens.
		try { await _session.Handle("cancel", new JsonObject()).WaitAsync(TimeSpan.FromSeconds(6)); } catch (Exception) { }
		// _closeConfirmed lets this second close through.
		Close();
	}

	private void SetFullScreen(bool on)
	{
		// Invoke because the session may call this from a worker thread.
		Invoke(() =>
		{
			if (on)
			{
				_windowStateBefore = WindowState;
				FormBorderStyle = FormBorderStyle.None;
				// The window leaves the maximized state first so that it takes the screen bounds.
				WindowState = FormWindowState.Normal;
				Bounds = Screen.FromControl(this).Bounds;
				TopMost = true;
				return;
			}
			TopMost = false;
			FormBorderStyle = FormBorderStyle.Sizable;
			WindowState = _windowStateBefore;
		});
	}

	internal static void OpenInBrowser(string url)
	{
		// Only http, https and mailto addresses reach the shell. Anything else is ignored.
		if (!url.StartsWith("https://") && !url.StartsWith("http://") && !url.StartsWith("mailto:")) return;
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}

	// After the runtime has closed, the environment folder can be locked for a moment ; give it a
	// bounded time and never block a close on it.
	private void CleanUp()
	{
		// The WebView is disposed first so the runtime lets go of the user data folder.
		_web.Dispose();
		// At most 10 attempts, 300 ms apart, so closing waits about 3 seconds at worst.
		for (int attempt = 0; attempt < 10; attempt++)
		{
			try { if (Directory.Exists(_paths.WebViewUserData)) Directory.Delete(_paths.WebViewUserData, recursive: true); }
			catch (IOException) { Thread.Sleep(300); continue; }
			catch (UnauthorizedAccessException) { Thread.Sleep(300); continue; }
			break;
		}
	}
}
