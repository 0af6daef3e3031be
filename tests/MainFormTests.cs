using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class MainFormTests {
	private static T Field<T>(MainForm window, string name) {
		return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
	}

	private static void ClickCopyChip(MainForm window) {
		typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(Field<Label>(window, "_copyChip"), new object[] { System.EventArgs.Empty });
	}

	private const string Unpaired = "{\"phones\":2,\"version\":\"1.23\",\"paired\":false,\"pin\":\"042137\",\"network\":\"10.1.2.3:47810\"}";

	[Fact]
	public void TheAgentsStatusReachesTheWindow() {
		using (var window = App.CreateWindow()) {
			window.Show();
			App.ShowStatus(window, Unpaired);
			Assert.Equal(2, Field<int>(window, "_phones"));
			Assert.Equal("v1.23", Field<string>(window, "_agentVersion"));
			Assert.Equal("042137", Field<Label>(window, "_pinLabel").Text);
			Assert.True(Field<Label>(window, "_copyChip").Visible);
			Assert.Equal("10.1.2.3:47810", Field<Label>(window, "_netRow").Text);

			App.ShowStatus(window, Unpaired.Replace("\"paired\":false", "\"paired\":true"));
			Assert.Equal("—— —— —— ——", Field<Label>(window, "_pinLabel").Text);
			Assert.False(Field<Label>(window, "_copyChip").Visible);

			App.ShowStatus(window, Unpaired.Replace("042137", "04213"));
			Assert.Equal("04213", Field<Label>(window, "_pinLabel").Text);
			Assert.False(Field<Label>(window, "_copyChip").Visible);

			App.ShowStatus(window, null);
			Assert.Equal(0, Field<int>(window, "_phones"));
			Assert.Equal("", Field<string>(window, "_agentVersion"));
			Assert.Equal("", Field<Label>(window, "_pinLabel").Text);
			Assert.Equal("The agent is not running", Field<Label>(window, "_netRow").Text);
		}
	}

	[Fact]
	public void TheCopyChipCopiesOnlyARealPin() {
		using (var window = App.CreateWindow()) {
			window.Show();
			App.ShowStatus(window, Unpaired.Replace("\"paired\":false", "\"paired\":true"));
			ClickCopyChip(window);
			Assert.False(Field<bool>(window, "_pinCopied"));
			Assert.Equal("Your phone reconnects on its own.", Field<Label>(window, "_cardStatus").Text);

			App.ShowStatus(window, Unpaired);
			ClickCopyChip(window);
			Assert.True(Field<bool>(window, "_pinCopied"));
			Assert.Equal("PIN copied — paste it on the phone", Field<Label>(window, "_cardStatus").Text);
			Assert.Equal("042137", Clipboard.GetText());
		}
	}
}
