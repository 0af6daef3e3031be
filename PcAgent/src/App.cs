using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The start of PcAgent.exe: consent, then the phone agent and the window, which hides to the tray and
/// shows the agent's state; the start at sign-in, uninstall and the automatic updates.
/// </summary>
internal static class App {
	internal const string LegalUrl = "https://phone-remote.example/privacy/";
	// The local port of the phone agent (node.exe agent.mjs in the install folder).
	internal const int AgentPort = 47810;
	internal static readonly string InstallDir = Path.GetDirectoryName(typeof(App).Assembly.Location);
	// The Run value that PcUpdate.Uninstall deletes.
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private static Process _agent;
	private static int _polling;
	private static MainForm _window;
	private static NotifyIcon _tray;

	// The data folder that PcUpdate.Uninstall deletes.
	internal static string DataDir {
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pc-agent"); }
	}

	[STAThread]
	private static void Main(string[] args) {
		PcUpdate.ConfirmApplied(InstallDir);
		Application.EnableVisualStyles();
		if (!EnsureConsent()) return;
		bool hidden = Array.Exists(args, a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
		_window = CreateWindow();
		IntPtr handle = _window.Handle; // the UI thread's target for callbacks, even while hidden
		_tray = new NotifyIcon { Icon = _window.Icon, Text = "PC Agent", Visible = true };
		_tray.Click += delegate { ShowWindow(_window); };
		StartAgent();
		var poll = new System.Windows.Forms.Timer { Interval = 1000 };
		poll.Tick += delegate { PollStatus(_window); };
		poll.Start();
		PollStatus(_window);
		var updates = new System.Windows.Forms.Timer { Interval = PcUpdate.PollMinutes * 60000 };
		updates.Tick += delegate { CheckForUpdates(); };
		updates.Start();
		CheckForUpdates();
		if (!hidden) _window.Show();
		Application.Run();
		StopAgent();
		_tray.Dispose();
	}

	/// <summary>True once the user has accepted; the first start asks and remembers an Accept.</summary>
	internal static bool EnsureConsent() {
		string mark = Path.Combine(DataDir, "consent");
		if (File.Exists(mark)) return true;
		using (var dialog = new ConsentDialog())
			if (dialog.ShowDialog() != DialogResult.Yes) return false;
		Directory.CreateDirectory(DataDir);
		File.WriteAllText(mark, DateTime.UtcNow.ToString("o"));
		return true;
	}

	/// <summary>The main window; closing it by the user hides it instead.</summary>
	internal static MainForm CreateWindow() {
		var window = new MainForm();
		window.FormClosing += (s, e) => {
			if (e.CloseReason != CloseReason.UserClosing) return;
			e.Cancel = true;
			window.Hide();
		};
		using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
			window.StartupBox.Checked = run != null && run.GetValue("PcAgent") != null;
		window.StartupBox.CheckedChanged += delegate {
			using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) {
				if (window.StartupBox.Checked) run.SetValue("PcAgent", "\"" + Path.Combine(InstallDir, "PcAgent.exe") + "\" /tray");
				else run.DeleteValue("PcAgent", false);
			}
		};
		window.UninstallClicked += delegate {
			StopAgent();
			PcUpdate.Uninstall(InstallDir);
			Application.Exit();
		};
		return window;
	}

	internal static void ShowWindow(Form window) {
		window.Show();
		window.WindowState = FormWindowState.Normal;
		window.Activate();
	}

	/// <summary>The status goes to the tray icon's tooltip; an applied update ends the agent and this program.</summary>
	private static void CheckForUpdates() {
		PcUpdate.CheckInBackground(InstallDir,
			text => _window.BeginInvoke((Action)delegate { _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text; }),
			() => _window.BeginInvoke((Action)delegate { StopAgent(); Application.Exit(); }));
	}

	public static void OpenLegal() { Open(LegalUrl); }

	public static void OpenPairingPage() { Open("http://127.0.0.1:" + AgentPort + "/pair"); }

	private static void StartAgent() {
		try {
			_agent = Process.Start(new ProcessStartInfo(Path.Combine(InstallDir, "node.exe"), "agent.mjs") {
				WorkingDirectory = InstallDir, CreateNoWindow = true, UseShellExecute = false });
		} catch { } // the window then says that the agent is not running
	}

	/// <summary>Ends the agent so that its files can be replaced or removed.</summary>
	private static void StopAgent() {
		try { if (_agent != null && !_agent.HasExited) { _agent.Kill(); _agent.WaitForExit(5000); } } catch { }
	}

	/// <summary>Reads the agent's status off the UI thread, then shows it on the UI thread; one read at a time.</summary>
	private static void PollStatus(MainForm window) {
		if (Interlocked.Exchange(ref _polling, 1) == 1) return;
		ThreadPool.QueueUserWorkItem(delegate {
			string json = null;
			try {
				var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + AgentPort + "/status");
				request.Timeout = 2000; request.Proxy = null;
				using (var response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream())) json = reader.ReadToEnd();
			} catch { }
			try { window.BeginInvoke((Action)delegate { ShowStatus(window, json); }); } catch { }
			_polling = 0;
		});
	}

	/// <summary>Pushes the agent's /status JSON into the window; null is an agent that did not answer.</summary>
	internal static void ShowStatus(MainForm window, string json) {
		if (json == null) {
			window.SetAgentState(0, "", false, "");
			window.SetNetwork("The agent is not running");
			return;
		}
		int phones;
		int.TryParse(Regex.Match(json, "\"phones\"\\s*:\\s*(\\d+)").Groups[1].Value, out phones);
		window.SetAgentState(phones, PcUpdate.JsonString(json, "version"),
			Regex.IsMatch(json, "\"paired\"\\s*:\\s*true"), PcUpdate.JsonString(json, "pin"));
		window.SetNetwork(PcUpdate.JsonString(json, "network"));
	}

	private static void Open(string url) {
		// Mono's shell execute does not hand a URL on to the desktop, so there xdg-open does.
		bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
		try { Process.Start(unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
	}
}
