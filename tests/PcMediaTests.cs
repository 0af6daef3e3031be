using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

public class PcMediaTests {
	private readonly string _file = Path.Combine(Path.GetTempPath(), "pc-media-test-" + Guid.NewGuid().ToString("N") + ".txt");

	public PcMediaTests() { Environment.SetEnvironmentVariable("PCMEDIA_SESSIONS", _file); }

	// A player whose position was stamped the given seconds ago.
	private static string Player(string app, string status, double position, double ago = 0, string more = "") {
		return "[" + app + "]\nstatus = " + status + "\nstart = 100\nend = 300\nposition = " + position.ToString(CultureInfo.InvariantCulture) +
			"\nupdated = " + DateTimeOffset.Now.AddSeconds(-ago).ToString("o") + "\ntrack = One | A\ntrack = Two | B\n" + more + "\n";
	}

	private string Run(out int code, params string[] args) {
		var output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		try { code = (int)typeof(PcMedia).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}

	private string Run(params string[] args) {
		int code;
		string json = Run(out code, args);
		Assert.Equal(0, code);
		return json;
	}

	private static double Position(string json) {
		return double.Parse(Regex.Match(json, "\"position\":([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
	}

	[Fact]
	public void GetAnswersThePlayingSessionElseTheFirstElseNothing() {
		Assert.Equal("{\"ok\":true,\"app\":\"\",\"title\":\"\",\"artist\":\"\",\"status\":\"\",\"position\":0,\"duration\":0,\"rate\":0,\"art\":\"\"}", Run("get"));
		File.WriteAllText(_file, Player("first", "paused", 130) + Player("second", "paused", 150));
		Assert.Equal("{\"ok\":true,\"app\":\"first\",\"title\":\"One\",\"artist\":\"A\",\"status\":\"paused\",\"position\":30,\"duration\":200,\"rate\":1,\"shuffle\":false,\"art\":\"\"}", Run("get"));
		File.WriteAllText(_file, Player("first", "paused", 130) + Player("second", "playing", 150, 0, "shuffle = true"));
		Assert.StartsWith("{\"ok\":true,\"app\":\"second\"", Run());
		Assert.Contains("\"shuffle\":true", Run());
	}

	[Fact]
	public void ThePositionRunsOnWhilePlayingAndStaysOnTheTimeline() {
		File.WriteAllText(_file, Player("p", "playing", 110, 4, "rate = 1.5"));
		Assert.InRange(Position(Run()), 16, 16.5);
		File.WriteAllText(_file, Player("p", "playing", 110, 4, "rate = 0.01"));
		Assert.InRange(Position(Run()), 14, 14.5);
		File.WriteAllText(_file, Player("p", "playing", 110, 7 * 3600));
		Assert.Equal(10, Position(Run()));
		File.WriteAllText(_file, Player("p", "playing", 290, 60));
		Assert.Equal(200, Position(Run()));
		File.WriteAllText(_file, Player("p", "paused", 50, 60));
		Assert.Equal(0, Position(Run()));
	}

	[Fact]
	public void GetArtIsA256PixelWideJpegOfTheSameAspect() {
		string image = _file + ".png";
		using (var bitmap = new Bitmap(512, 300)) bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
		File.WriteAllText(_file, Player("p", "paused", 100, 0, "thumbnail = " + image));
		Assert.Contains("\"art\":\"\"", Run("get"));
		string art = Regex.Match(Run("get", "art"), "\"art\":\"([^\"]+)\"").Groups[1].Value;
		using (var jpeg = Image.FromStream(new MemoryStream(Convert.FromBase64String(art)))) {
			Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, jpeg.RawFormat.Guid);
			Assert.Equal(new Size(256, 150), jpeg.Size);
		}
	}

	[Fact]
	public void OpsDriveTheSessionAndARejectedOneFails() {
		File.WriteAllText(_file, Player("p", "playing", 120, 0));
		Assert.Contains("\"status\":\"paused\"", Run("op", "toggle"));
		Assert.Contains("\"status\":\"paused\"", Run("get"));
		Assert.Contains("\"status\":\"playing\"", Run("op", "toggle"));
		Assert.Contains("\"status\":\"paused\"", Run("op", "pause"));
		Assert.Contains("\"status\":\"playing\"", Run("op", "play"));
		Assert.Contains("\"title\":\"Two\"", Run("op", "next"));
		int code;
		Assert.Equal("{\"ok\":false,\"error\":\"session rejected next\"}", Run(out code, "op", "next"));
		Assert.Equal(1, code);
		Assert.Contains("\"title\":\"One\"", Run("op", "prev"));
		Assert.Contains("\"title\":\"One\"", Run("get"));
	}

	[Fact]
	public void SeekIsFromTheStartOrTheLivePositionAndClamped() {
		File.WriteAllText(_file, Player("p", "paused", 150));
		Assert.Equal(30, Position(Run("seek", "30")));
		Assert.Equal(30, Position(Run("get")));
		Assert.Equal(45, Position(Run("seek", "+15")));
		Assert.Equal(35, Position(Run("seek", "-10")));
		Assert.Equal(0, Position(Run("seek", "-100")));
		Assert.Equal(200, Position(Run("seek", "999")));
	}

	[Fact]
	public void UnknownVerbsOpsAndASeekWithoutANumberFail() {
		File.WriteAllText(_file, Player("p", "paused", 150));
		int code;
		Assert.Equal("{\"ok\":false,\"error\":\"unknown verb fly\"}", Run(out code, "fly"));
		Assert.Equal(1, code);
		Assert.Equal("{\"ok\":false,\"error\":\"unknown op dance\"}", Run(out code, "op", "dance"));
		Assert.Equal(1, code);
		Assert.StartsWith("{\"ok\":false,\"error\":\"seek needs a number", Run(out code, "seek"));
		Assert.Equal(1, code);
		Assert.StartsWith("{\"ok\":false,\"error\":\"seek needs a number", Run(out code, "seek", "soon"));
		Assert.Equal(1, code);
	}
}
