using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppTests {
	public AppTests() {
		Assert.StartsWith("/tmp/pc-agent-test-home", App.DataDir);
		if (Directory.Exists(App.DataDir)) Directory.Delete(App.DataDir, true);
	}

	// Answers the consent dialog as soon as it is shown, through its own Accept or Decline button.
	private static bool StartWithAnswer(bool accept, ref int asked) {
		int shown = 0;
		var timer = new Timer { Interval = 50 };
		timer.Tick += delegate {
			var dialog = Application.OpenForms.OfType<ConsentDialog>().FirstOrDefault();
			if (dialog == null) return;
			shown++;
			((Button)(accept ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
		};
		timer.Start();
		try { return App.EnsureConsent(); } finally { timer.Dispose(); asked += shown; }
	}

	[Fact]
	public void ConsentIsAskedOnceAndOnlyAnAcceptIsRemembered() {
		int asked = 0;
		Assert.False(StartWithAnswer(false, ref asked));
		Assert.Equal(1, asked);
		Assert.False(Directory.Exists(App.DataDir));
		Assert.True(StartWithAnswer(true, ref asked));
		Assert.Equal(2, asked);
		Assert.True(StartWithAnswer(false, ref asked));
		Assert.Equal(2, asked);
	}

	[Fact]
	public void ClosingTheWindowHidesIt() {
		using (var window = App.CreateWindow()) {
			window.Show();
			window.Close();
			Assert.False(window.IsDisposed);
			Assert.False(window.Visible);
			App.ShowWindow(window);
			Assert.True(window.Visible);
		}
	}
}
