using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>The start of PcAgent.exe: consent, then the window, which hides to the tray.</summary>
internal static class App {
	internal const string LegalUrl = "https://phone-remote.example/privacy/";
	internal static string InstallDir;
	private static MainForm _window;
	private static NotifyIcon _tray;

	// The data folder that PcUpdate.Uninstall deletes.
	internal static string DataDir {
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pc-agent"); }
	}

	[STAThread]
	private static void Main(string[] args) {
		InstallDir = Path.GetDirectoryName(typeof(App).Assembly.Location);
		PcUpdate.ConfirmApplied(InstallDir);
		Application.EnableVisualStyles();
		if (!EnsureConsent()) return;
		bool hidden = Array.Exists(args, a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
		_window = CreateWindow();
		IntPtr handle = _window.Handle; // the UI thread's target for callbacks, even while hidden
		_tray = new NotifyIcon { Icon = _window.Icon, Text = "PC Agent", Visible = true };
		_tray.Click += delegate { ShowWindow(_window); };
		if (!hidden) _window.Show();
		Application.Run();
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
		return window;
	}

	internal static void ShowWindow(Form window) {
		window.Show();
		window.WindowState = FormWindowState.Normal;
		window.Activate();
	}

	public static void OpenLegal() { Open(LegalUrl); }

	public static void OpenPairingPage() { }

	private static void Open(string url) {
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
	}
}
