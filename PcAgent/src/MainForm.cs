/*
 * Builds the agent's dark-themed main window and its first-run consent dialog, both with
 * owner-drawn rounded surfaces from the shared Theme helpers. Outside code pushes state into
 * MainForm through SetAgentState and SetNetwork. Those setters store phone count, version and
 * network text in fields, and the Paint handlers read the fields on the next repaint. The PIN
 * card's copy chip cleans the shown PIN, puts it on the clipboard and flips a flag for a short
 * "COPIED" state. ConsentDialog closes only through its two buttons, whose DialogResult values
 * tell the caller whether the user agreed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Uninstall is not handled here; the Uninstall link only raises UninstallClicked, and StartupBox
/// is public so the owner can read and wire the checkbox itself.
/// </summary>
internal sealed class MainForm : Form {
	private readonly Label _pill;
	private readonly Label _pinLabel;
	private readonly Label _cardStatus;
	private readonly Label _copyChip;
	private readonly Label _netRow;
	private readonly Label _versionChip;
	/// <summary>
	/// True for about 1.6 seconds after a successful copy; the chip paints "COPIED" while it is
	/// set, and SetAgentState keeps the chip visible while it is set.
	/// </summary>
	private bool _pinCopied;
	public readonly CheckBox StartupBox;
	public event Action UninstallClicked;
	public MainForm() {
		Text = "PC Agent";
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false; MinimizeBox = true;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(440, 492);
		BackColor = Color.FromArgb(16, 20, 22);
		ForeColor = Color.FromArgb(238, 244, 242);
		Font = new Font("Segoe UI", 10F);
		Theme.ApplyDarkChrome(this);

		_pill = new Label { AutoSize = false, Size = new Size(392, 34), Location = new Point(24, 50) };
		_pill.Paint += PaintPill;
		_pill.Cursor = Cursors.Default; // no hand — this is a status pill, not a link

		var sub = new Label {
			AutoSize = false, Size = new Size(392, 40), Location = new Point(24, 96),
			Text = "On your phone: PC Controller → Agent → Find PC.\nSame Wi‑Fi as this PC. Type the PIN once.",
			ForeColor = Color.FromArgb(150, 165, 162)
		};

		var card = new Panel { Location = new Point(24, 146), Size = new Size(392, 150),
			BackColor = BackColor }; // parent colour; rounding comes from the paint
		// The panel's own background matches the form, so only the filled rounded path shows as
		// the card.
		card.Paint += (s, e) => {
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// Width and height minus one keep the right and bottom edges of the outline inside the
			// control; for the 392×150 card the path spans 0..391 by 0..149.
			var r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
			using (var path = Theme.Rounded(r, 16)) {
				using (var fill = new SolidBrush(Color.FromArgb(23, 29, 31))) e.Graphics.FillPath(fill, path);
				using (var edge = new Pen(Color.FromArgb(24, 255, 255, 255))) e.Graphics.DrawPath(edge, path);
			}
			using (var hi = new Pen(Color.FromArgb(26, 255, 255, 255))) // inner top highlight
				e.Graphics.DrawLine(hi, 14, 1, card.Width - 14, 1);
			// a short mint accent on the top edge
			using (var acc = new Pen(Color.FromArgb(70, 77, 208, 189))) e.Graphics.DrawLine(acc, 14, 1, 120, 1);
		};
		var kicker = new Label { AutoSize = true, Text = "P A I R I N G   P I N", Location = new Point(24, 14),
			ForeColor = Color.FromArgb(98, 112, 109), Font = new Font("Segoe UI", 8F) };
		card.Controls.Add(kicker);

		_pinLabel = new Label { AutoSize = true, Text = "……", Location = new Point(20, 36),
			Font = new Font("Consolas", 36F, FontStyle.Bold), ForeColor = Color.FromArgb(238, 244, 242) };
		card.Controls.Add(_pinLabel);

		// With the card 392 wide this puts the chip at x = 304, right-aligned beside the large PIN
		// digits.
		_copyChip = new Label { Size = new Size(64, 30), Location = new Point(card.Width - 88, 52),
			Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter };
		_copyChip.Paint += (s, e) => {
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			var fillr = new Rectangle(0, 0, _copyChip.Width - 1, _copyChip.Height - 1);
			using (var path = Theme.Rounded(fillr, 9)) {
				using (var fill = new SolidBrush(Color.FromArgb(33, 42, 44))) e.Graphics.FillPath(fill, path);
				using (var edge = new Pen(Color.FromArgb(45, 255, 255, 255))) e.Graphics.DrawPath(edge, path);
			}
			using (var font = new Font("Segoe UI", 8F, FontStyle.Bold))
				TextRenderer.DrawText(e.Graphics, _pinCopied ? "COPIED" : "COPY", font,
					new Rectangle(0, 0, _copyChip.Width, _copyChip.Height),
					_pinCopied ? Color.FromArgb(124, 228, 212) : Color.FromArgb(150, 165, 162),
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		};
		_copyChip.Click += delegate {
			// Strips spaces and both dash kinds, so the paired placeholder "—— —— —— ——" reduces
			// to an empty string and the length check below returns without copying.
			string pin = _pinLabel.Text.Replace(" ", "").Replace("—", "").Replace("–", "");
			if (pin.Length != 6) return;
			// A clipboard failure leaves the chip and the status as they were.
			try { Clipboard.SetText(pin); } catch { return; }
			_pinCopied = true;
			_copyChip.Invalidate();
			SetCardStatus("PIN copied — paste it on the phone", true);
			// A Windows Forms timer, so Tick runs on the UI thread and can touch the chip
			// directly; each successful click starts its own timer, which disposes itself after
			// its first tick.
			var t = new Timer{Interval=1600};
			t.Tick+=delegate{ _pinCopied=false; _copyChip.Invalidate(); t.Dispose();};
			t.Start();
		};
		card.Controls.Add(_copyChip);
		_cardStatus = new Label { AutoSize = true, Text = "Type this once on the phone — it stays paired.",
			Location = new Point(24, 116), ForeColor = Color.FromArgb(124, 228, 212), Font = new Font("Segoe UI", 8.5F) };
		card.Controls.Add(_cardStatus);

		var netKicker = new Label { AutoSize = true, Text = "ON YOUR NETWORK", Location = new Point(26, 312),
			ForeColor = Color.FromArgb(98, 112, 109), Font = new Font("Segoe UI", 8F) };
		_netRow = new Label { AutoSize = false, Size = new Size(392, 34), Location = new Point(24, 330) };
	_netRow.Paint += (s, e) => {
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		var rr = new Rectangle(0, 0, _netRow.Width - 1, _netRow.Height - 1);
		using (var path = Theme.Rounded(rr, 10)) {
			using (var fill = new SolidBrush(Color.FromArgb(23, 29, 31))) e.Graphics.FillPath(fill, path);
			using (var edge = new Pen(Color.FromArgb(20, 255, 255, 255))) e.Graphics.DrawPath(edge, path);
		}
		using (var font = new Font("Consolas", 9.5F))
			TextRenderer.DrawText(e.Graphics, _netRow.Text, font,
				new Rectangle(14, 0, _netRow.Width - 20, _netRow.Height), Color.FromArgb(150, 165, 162),
				TextFormatFlags.VerticalCenter);
	};

		StartupBox = new CheckBox { AutoSize = true, Text = "Start when I sign in to Windows",
			Location = new Point(24, 386), ForeColor = Color.FromArgb(150, 165, 162), BackColor = BackColor };

		// Routed through Close() so it goes through the same form-closing path as the window's
		// close button.
		var hide = Theme.PrimaryButton("Hide to tray", 24, 414, 140, 42, delegate { Close(); });
		var pairQr = Theme.GhostButton("Pairing QR", 172, 414, 128, 42, delegate { App.OpenPairingPage(); });

		var foot = new Label { AutoSize = false, Size = new Size(240, 18), Location = new Point(24, 466),
			Text = "Updates automatically · Closing hides to tray",
			ForeColor = Color.FromArgb(98, 112, 109), Font = new Font("Segoe UI", 8F) };
		var privacy = new LinkLabel { AutoSize = true, Location = new Point(280, 466), Text = "Privacy",
			LinkColor = Color.FromArgb(124, 228, 212), ActiveLinkColor = Color.FromArgb(124, 228, 212),
			LinkBehavior = LinkBehavior.HoverUnderline };
		privacy.Click += delegate { App.OpenLegal(); };
		var uninstall = new LinkLabel { AutoSize = true, Location = new Point(352, 466), Text = "Uninstall",
			LinkColor = Color.FromArgb(150, 130, 130),
			ActiveLinkColor = Color.FromArgb(224, 122, 122), LinkBehavior = LinkBehavior.HoverUnderline };
		// Raised only when something has subscribed; with no handler the click does nothing.
		uninstall.Click += delegate { if (UninstallClicked != null) UninstallClicked(); };

		Controls.Add(_pill); Controls.Add(sub); Controls.Add(card);
		card.Controls.Add(kicker); card.Controls.Add(_pinLabel); card.Controls.Add(_cardStatus);
		Controls.Add(netKicker); Controls.Add(_netRow); Controls.Add(StartupBox);
		Controls.Add(hide); Controls.Add(pairQr); Controls.Add(foot); Controls.Add(privacy); Controls.Add(uninstall);
		_versionChip = new Label { AutoSize = false, Size = new Size(64, 24), Location = new Point(352, 18) };
	_versionChip.Paint += PaintVersionChip;
		Controls.Add(_versionChip);
		Controls.AddRange(Theme.BrandControls("PC", "Agent", 24, 20));
	}

	private void PaintPill(object sender, PaintEventArgs e) {
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		var r = new Rectangle(0, 0, _pill.Width - 1, _pill.Height - 1);
		// Any count above zero switches the pill to the accent fill and solid dot. For example, 1
		// reads "Phone connected", 3 reads "3 phones connected" and 0 reads "Waiting for a
		// phone…".
		bool up = _phones > 0;
		using (var path = Theme.Rounded(r, 17)) {
			using (var fill = new SolidBrush(up ? Color.FromArgb(26, 77, 208, 189) : Color.FromArgb(23, 29, 31)))
				e.Graphics.FillPath(fill, path);
			using (var edge = new Pen(up ? Color.FromArgb(70, 77, 208, 189) : Color.FromArgb(24, 255, 255, 255)))
				e.Graphics.DrawPath(edge, path);
		}
		// status dot
		int x = 16, cy = _pill.Height / 2;
		if (up) {
			using (var glow = new SolidBrush(Color.FromArgb(60, 77, 208, 189))) e.Graphics.FillEllipse(glow, x - 7, cy - 7, 14, 14);
			using (var dot = new SolidBrush(Color.FromArgb(77, 208, 189))) e.Graphics.FillEllipse(dot, x - 4, cy - 4, 8, 8);
		} else {
			using (var hollow = new Pen(Color.FromArgb(98, 112, 109), 1.6F)) e.Graphics.DrawEllipse(hollow, x - 4, cy - 4, 8, 8);
		}
		string text = up ? (_phones == 1 ? "Phone connected" : _phones + " phones connected") : "Waiting for a phone…";
		using (var font = new Font("Segoe UI", 9.5F, FontStyle.Bold))
			TextRenderer.DrawText(e.Graphics, text, font,
				new Rectangle(x + 14, 0, _pill.Width - x - 18, _pill.Height),
				up ? Color.FromArgb(124, 228, 212) : Color.FromArgb(150, 165, 162),
				TextFormatFlags.VerticalCenter);
	}

	/// <summary>
	/// Holds the already-prefixed text such as "v1.2"; while empty the chip shows the word "agent"
	/// instead.
	/// </summary>
	private string _agentVersion = "";
	private void PaintVersionChip(object sender, PaintEventArgs e) {
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		var r = new Rectangle(0, 0, _versionChip.Width - 1, _versionChip.Height - 1);
		using (var path = Theme.Rounded(r, 12)) {
			using (var fill = new SolidBrush(Color.FromArgb(23, 29, 31))) e.Graphics.FillPath(fill, path);
			using (var edge = new Pen(Color.FromArgb(20, 255, 255, 255))) e.Graphics.DrawPath(edge, path);
		}
		using (var font = new Font("Consolas", 8.5F))
			TextRenderer.DrawText(e.Graphics, _agentVersion.Length > 0 ? _agentVersion : "agent",
				font, new Rectangle(0, 0, _versionChip.Width, _versionChip.Height),
				Color.FromArgb(150, 165, 162), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}

	/// <summary>
	/// The accent flag picks mint text for prompts and grey for the quieter paired message.
	/// </summary>
	private void SetCardStatus(string text, bool accent) {
		_cardStatus.Text = text;
		_cardStatus.ForeColor = accent ? Color.FromArgb(124, 228, 212) : Color.FromArgb(150, 165, 162);
	}

	/// <summary>
	/// Last phone count pushed in by SetAgentState, read only when the pill repaints.
	/// </summary>
	private int _phones;

	/// <summary>
	/// Meant to be called repeatedly. The pill and version chip repaint only when their value
	/// changes, but the PIN text, chip visibility and card status are rewritten on every call.
	/// </summary>
	public void SetAgentState(int phones, string version, bool paired, string pin) {
		if (_phones != phones) { _phones = phones; _pill.Invalidate(); }
		// An input of "1.2" becomes "v1.2"; an empty version stays empty so the chip falls back to
		// "agent".
		string v = version.Length > 0 ? "v" + version : "";
		if (_agentVersion != v) { _agentVersion = v; _versionChip.Invalidate(); }
		_pinLabel.Text = paired ? "—— —— —— ——" : pin;
		// The copy chip appears only for an unpaired agent with a six-character PIN, matching the
		// length the click handler requires.
		bool show = !paired && pin.Length == 6;
		_copyChip.Visible = show || _pinCopied;
		// This overwrites the card status on each call, including a "PIN copied" message set
		// moments earlier.
		if (!paired) SetCardStatus("Type this once on the phone — it stays paired.", true);
		else SetCardStatus("Your phone reconnects on its own.", false);
	}

	public void SetNetwork(string text) {
		// Skips the repaint when the text is unchanged, since callers may push the same network
		// line repeatedly.
		if (_netRow.Text == text) return;
		_netRow.Text = text;
		_netRow.Invalidate();
	}
}

/// <summary>First-run consent — plain English, explicit accept.</summary>
internal sealed class ConsentDialog : Form {
	/// <summary>
	/// Without the control box the dialog can close only through Accept, Decline or their keys.
	/// Enter triggers Accept and Escape triggers Decline via AcceptButton and CancelButton.
	/// </summary>
	public ConsentDialog() {
		Text = "PC Agent — user agreement";
		FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
		ControlBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen;
		TopMost = true;
		ClientSize = new Size(460, 384);
		BackColor = Color.FromArgb(16, 20, 22); ForeColor = Color.FromArgb(238, 244, 242);
		Font = new Font("Segoe UI", 10F);
		Theme.ApplyDarkChrome(this);

		var body = new Label {
			AutoSize = false, Size = new Size(412, 196), Location = new Point(24, 46),
			Text = "This helper lets your phone control this computer over Wi-Fi: pointer, keyboard, media, power, and app shortcuts.\n\n"
				+ "• No account, no ads, no cloud service — input and pairing stay between your phone and this PC.\n"
				+ "• A pairing token is saved here so your phone can reconnect. Uninstalling removes it.\n"
				+ "• The helper checks this site for updates.\n\n"
				+ "By choosing Accept you accept the terms of service and the privacy policy:"
		};
		var legalLink = new LinkLabel { AutoSize = true, Location = new Point(24, 262),
			Text = "Read the privacy policy and terms", LinkColor = Color.FromArgb(124, 228, 212),
			LinkBehavior = LinkBehavior.HoverUnderline };
		legalLink.Click += delegate { App.OpenLegal(); };
		var legalHost = new Label { AutoSize = true, Location = new Point(24, 286),
			ForeColor = Color.FromArgb(98, 112, 109), Font = new Font("Segoe UI", 8F),
			Text = "phone-remote.example/privacy/" };

		// The click delegate is empty because setting DialogResult on the button is enough to
		// close a modal form with that result.
		var decline = Theme.GhostButton("Decline", 24, 322, 120, 40, delegate { });
		decline.DialogResult = DialogResult.No;

		var accept = Theme.PrimaryButton("Accept", 316, 322, 120, 40, delegate { });
		// Yes from ShowDialog means the user accepted; No means the user declined.
		accept.DialogResult = DialogResult.Yes;

		AcceptButton = accept; CancelButton = decline;
		Controls.Add(body); Controls.Add(legalLink); Controls.Add(legalHost);
		Controls.Add(decline); Controls.Add(accept);
		Controls.AddRange(Theme.BrandControls("PC", "Agent — user agreement", 24, 20));
	}
}
