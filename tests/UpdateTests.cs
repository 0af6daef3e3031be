using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class UpdateTests {
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	private static string TempDir(string build) {
		string dir = Path.Combine(Path.GetTempPath(), "pc-agent-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		if (build != null) File.WriteAllText(Path.Combine(dir, "VERSION.json"), "{ \"version\": \"x\", \"build\": " + build + " }");
		return dir;
	}

	private static bool Allowed(string method, string url) {
		return (bool)typeof(PcUpdate).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { url });
	}

	[Fact]
	public void TheStartupBoxWritesAndRemovesTheRunValue() {
		using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("PcAgent", false);
		using (var window = App.CreateWindow()) {
			Assert.False(window.StartupBox.Checked);
			window.StartupBox.Checked = true;
		}
		using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
			Assert.Equal("\"" + Path.Combine(App.InstallDir, "PcAgent.exe") + "\" /tray", run.GetValue("PcAgent"));
		using (var window = App.CreateWindow()) {
			Assert.True(window.StartupBox.Checked);
			window.StartupBox.Checked = false;
		}
		using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(run.GetValue("PcAgent"));
	}

	[Fact]
	public void UninstallRemovesTheRunValuesAndTheFolders() {
		string install = TempDir("23");
		var folders = new[] { Path.Combine(Home, ".pc-agent"), Path.Combine(Home, ".taltavan-pc-agent"), install };
		foreach (string folder in folders) Directory.CreateDirectory(folder);
		using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) {
			run.SetValue("PcAgent", "a"); run.SetValue("TaltavanPcAgent", "b"); run.SetValue("Other", "c");
		}
		PcUpdate.Uninstall(install);
		using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal(new[] { "Other" }, run.GetValueNames());
		for (int i = 0; i < 100 && Array.Exists(folders, Directory.Exists); i++) Thread.Sleep(100);
		Assert.False(Array.Exists(folders, Directory.Exists));
	}

	[Fact]
	public void TheLocalBuildComesFromVersionJsonElseTheBuiltInOne() {
		Assert.Equal(31, PcUpdate.ReadLocalBuild(TempDir("31")));
		Assert.Equal(PcUpdate.LocalBuild, PcUpdate.ReadLocalBuild(TempDir(null)));
		Assert.Equal(PcUpdate.LocalBuild, PcUpdate.ReadLocalBuild(TempDir("\"31\"")));
		Assert.Equal(PcUpdate.LocalBuild, PcUpdate.ReadLocalBuild(TempDir("99999999999")));
	}

	[Fact]
	public void OnlyTheKnownUpdateAddressesAreAllowed() {
		Assert.True(Allowed("AllowedManifest", "https://updates.example/updates.json"));
		Assert.True(Allowed("AllowedManifest", "https://games.example/pc/updates.json"));
		Assert.False(Allowed("AllowedManifest", "http://updates.example/updates.json"));
		Assert.False(Allowed("AllowedManifest", "https://updates.example.evil/updates.json"));
		Assert.False(Allowed("AllowedManifest", "not a url"));
		Assert.True(Allowed("AllowedZip", "https://updates.example/downloads/pc-agent-windows.zip"));
		Assert.True(Allowed("AllowedZip", "https://raw.githubusercontent.com/example-owner/example-pc-agent/main/b24.zip"));
		Assert.False(Allowed("AllowedZip", "https://raw.githubusercontent.com/example-owner/example-pc-agent/main/b24.exe"));
		Assert.False(Allowed("AllowedZip", "https://updates.example/downloads/../pc-agent-windows.zip"));
		Assert.False(Allowed("AllowedZip", "http://updates.example/downloads/pc-agent-windows.zip"));
		Assert.False(Allowed("AllowedZip", "https://updates.example/other.zip"));
	}

	// The update server, reached through WebRequest's own prefix registry: updates.example's requests go
	// to a local listener that serves the given files and notes what was asked.
	private sealed class Server : IWebRequestCreate, IDisposable {
		private static Server _current;
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _root;
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		public readonly List<string> Asked = new List<string>();
		static Server() { WebRequest.RegisterPrefix("https://updates.example/", new Creator()); }
		private sealed class Creator : IWebRequestCreate {
			public WebRequest Create(Uri uri) { return ((IWebRequestCreate)_current).Create(uri); }
		}
		public Server() {
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
			_root = "http://127.0.0.1:" + port;
			_listener.Prefixes.Add(_root + "/");
			_listener.Start();
			_current = this;
			new Thread(Serve) { IsBackground = true }.Start();
		}
		WebRequest IWebRequestCreate.Create(Uri uri) {
			var request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(_root + uri.PathAndQuery));
			request.Proxy = null;
			return request;
		}
		private void Serve() {
			try {
				while (true) {
					HttpListenerContext context = _listener.GetContext();
					string path = context.Request.Url.AbsolutePath;
					lock (Asked) Asked.Add(path);
					byte[] body;
					context.Response.StatusCode = Files.TryGetValue(path, out body) ? 200 : 404;
					if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			} catch (HttpListenerException) { } catch (ObjectDisposedException) { }
		}
		public void Dispose() { _listener.Close(); }
	}

	private static string Manifest(int build, string sha256) {
		return "{\"agent\":{\"build\":" + build + "},\"windows\":{\"url\":\"https://updates.example/downloads/pc-agent-windows.zip\",\"sha256\":\"" + sha256 + "\"}}";
	}

	[Fact]
	public void ABuildThatIsNotNewerDoesNothing() {
		using (var server = new Server()) {
			server.Files["/updates.json"] = Encoding.UTF8.GetBytes(Manifest(24, new string('a', 64)));
			string install = TempDir("24");
			Assert.False(PcUpdate.TryUpdate(install, null));
			Assert.Equal(new[] { "/updates.json" }, server.Asked);
			Assert.Equal(new[] { "VERSION.json" }, Array.ConvertAll(Directory.GetFileSystemEntries(install), Path.GetFileName));
		}
	}

	[Fact]
	public void APackageWhoseHashDoesNotMatchIsRefused() {
		using (var server = new Server()) {
			server.Files["/updates.json"] = Encoding.UTF8.GetBytes(Manifest(24, new string('a', 64)));
			server.Files["/downloads/pc-agent-windows.zip"] = Encoding.UTF8.GetBytes("not the package");
			string install = TempDir("23");
			var messages = new List<string>();
			var error = Assert.Throws<Exception>(() => PcUpdate.TryUpdate(install, messages.Add));
			Assert.Equal("Update file did not match.", error.Message);
			Assert.Equal(new[] { "Downloading update…" }, messages);
			Assert.Equal(new[] { "/updates.json", "/downloads/pc-agent-windows.zip" }, server.Asked);
			Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "pc-agent-update.zip")));
			Assert.False(Directory.Exists(Path.Combine(install, "previous")));
		}
	}
}
