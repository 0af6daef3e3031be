/*
 * Command-line helper that reads or drives a Windows system media session and prints exactly one
 * JSON object to standard output. MainAsync reads a verb from the arguments (get by default, seek
 * or op), uses Pick to choose a session, performs any requested seek or transport command, and
 * then prints the session's state through SessionJson. Position and duration come from ReadClock,
 * which fills a TimelineClock, and Reported, which turns it into session-relative numbers. Any
 * exception that escapes is printed as an ok:false object and ends the process with exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Media.Control;

class PcMedia {
    static int Main(string[] args) {
        try {
            // Blocks on the async entry so the exception handler below also catches failures from
            // awaited calls.
            MainAsync(args).GetAwaiter().GetResult();
            return 0;
        } catch (Exception e) {
            // The message is escaped so the error still forms valid JSON.
            Console.Write("{\"ok\":false,\"error\":\"" + Escape(e.Message) + "\"}");
            return 1;
        }
    }

    static async Task MainAsync(string[] args) {
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "get";
        // Art is produced only for "get art", because encoding it is slower than reading the other
        // fields.
        bool wantArt = verb == "get" && args.Length > 1 && args[1].ToLowerInvariant() == "art";

        var mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var session = Pick(mgr);

        if (session == null) {
            // A missing session still counts as success, with empty text and zero numbers. This
            // object has no shuffle field.
            Console.Write("{\"ok\":true,\"app\":\"\",\"title\":\"\",\"artist\":\"\",\"status\":\"\"," +
                          "\"position\":0,\"duration\":0,\"rate\":0,\"art\":\"\"}");
            return;
        }

        if (verb == "seek") {
            // The invariant culture makes "1.5" parse the same way under any system locale.
            if (args.Length < 2 || !double.TryParse(args[1],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double amt))
                throw new InvalidOperationException("seek needs a number of seconds (+N/-N for delta)");
            var t = ReadClock(session);      // Start, End, AbsPos
            // A leading sign makes the value relative to the current position. With Start=0 and
            // AbsPos=40, "+10" gives 50 and "-5" gives 35, while "10" means 10 s past Start.
            bool delta = args[1].StartsWith("+") || args[1].StartsWith("-");
            double target = delta ? t.AbsPos + amt : t.Start + amt;
            // The target is clamped to Start..End only when End is known to be past Start.
            // Otherwise the target is only kept from going negative.
            if (t.End > t.Start)
                target = Math.Max(t.Start, Math.Min(target, t.End));
            else
                target = Math.Max(0, target);
            // The position is passed in 100-nanosecond ticks, so 12.5 s becomes 125,000,000.
            bool ok = await session.TryChangePlaybackPositionAsync((long)Math.Round(target * 10000000.0));
            if (!ok) throw new InvalidOperationException("session rejected the seek");
        } else if (verb == "op") {
            string o = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            bool ok = false;
            if (o == "play")         ok = await session.TryPlayAsync();
            else if (o == "pause")   ok = await session.TryPauseAsync();
            else if (o == "toggle") {
                // If playback info is null the status cannot be Playing, so toggle falls through
                // to play.
                ok = (session.GetPlaybackInfo() != null &&
                      session.GetPlaybackInfo().PlaybackStatus ==
                      GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                     ? await session.TryPauseAsync() : await session.TryPlayAsync();
            } else if (o == "next")  ok = await session.TrySkipNextAsync();
            else if (o == "prev")    ok = await session.TrySkipPreviousAsync();
            else throw new InvalidOperationException("unknown op " + o);
            if (!ok) throw new InvalidOperationException("session rejected " + o);
        } else if (verb != "get") {
            throw new InvalidOperationException("unknown verb " + verb);
        }

        // After a successful seek or op the state is printed as well, so the output has the same
        // shape for every verb.
        Console.Write(SessionJson(session, wantArt));
    }

    /// <summary>
    /// Returns the first session that is playing, otherwise the first session listed, or null when
    /// there are none.
    /// </summary>
    static GlobalSystemMediaTransportControlsSession Pick(GlobalSystemMediaTransportControlsSessionManager mgr) {
        GlobalSystemMediaTransportControlsSession fallback = null;
        foreach (var s in mgr.GetSessions()) {
            if (fallback == null) fallback = s;
            var info = s.GetPlaybackInfo();
            if (info != null && info.PlaybackStatus ==
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                return s;
        }
        return fallback;
    }

    static GlobalSystemMediaTransportControlsSessionTimelineProperties Timeline(
        GlobalSystemMediaTransportControlsSession s) {
        // A failure to read the timeline becomes null, which ReadClock treats as "no timing".
        try { return s.GetTimelineProperties(); } catch { return null; }
    }

    // Time values kept apart on purpose:
    //   * Start/End — absolute media timestamps as the app reports them
    //   * AbsPos — the last reported position, advanced for the time since
    //     the app stamped it while playing, clamped to Start/End
    //   * position — AbsPos minus Start: media seconds for display
    sealed class TimelineClock {
        /// <summary>
        /// These stay 0 when the timeline cannot be read, and Reported then gives position 0 and
        /// duration 0.
        /// </summary>
        public double Start, End, AbsPos;
        public double Rate = 1.0;
        public string Status = "";
    }

    /// <summary>
    /// Each step that fails keeps its default value: status "", rate 1.0, times 0.
    /// </summary>
    static TimelineClock ReadClock(GlobalSystemMediaTransportControlsSession s) {
        var c = new TimelineClock();
        try {
            var info = s.GetPlaybackInfo();
            if (info != null) {
                c.Status = info.PlaybackStatus.ToString().ToLowerInvariant();
                try { if (info.PlaybackRate.HasValue) c.Rate = info.PlaybackRate.Value; } catch { }
            }
        } catch { }

        var tl = Timeline(s);
        if (tl == null) return c;
        c.Start = tl.StartTime.TotalSeconds;
        c.End   = tl.EndTime.TotalSeconds;
        double abs = tl.Position.TotalSeconds;
        if (c.Status == "playing") {
            // A rate near zero is treated as 1.0, so a playing session still advances.
            double rate = Math.Abs(c.Rate) < 0.05 ? 1.0 : c.Rate;
            double dt = 0;
            // The reported position is extrapolated while playing. For example, 30 s stamped 2 s
            // ago at rate 1.5 gives 33 s.
            try { dt = (DateTimeOffset.Now - tl.LastUpdatedTime).TotalSeconds; } catch { dt = 0; }
            if (dt < 0) dt = 0;
            // A gap of six hours or more is ignored instead of added.
            if (dt < 6 * 3600) abs += dt * rate;
        }
        if (abs < c.Start) abs = c.Start;
        // The upper clamp applies only when the timeline has a real end.
        if (c.End > c.Start && abs > c.End) abs = c.End;
        c.AbsPos = abs;
        return c;
    }

    // Session-relative timeline: 0 = session start.
    static void Reported(TimelineClock clock,
                         out double position, out double duration) {
        double span = clock.End - clock.Start;
        // A span outside (0, 48 h) is reported as duration 0. With Start=100, End=400 and
        // AbsPos=250, duration is 300 and position is 150.
        duration = (span > 0 && span < 48 * 3600) ? span : 0;
        double pos = clock.AbsPos - clock.Start;
        if (pos < 0) pos = 0;
        // Position never exceeds a known duration.
        if (duration > 0 && pos > duration) pos = duration;
        position = pos;
    }

    static string SessionJson(GlobalSystemMediaTransportControlsSession s, bool wantArt) {
        string app = "", title = "", artist = "";
        bool shuffle = false;
        var clock = ReadClock(s);
        double pos, dur;
        Reported(clock, out pos, out dur);

        // Each field is read in its own try, so one failing read leaves only that field at its
        // default.
        try { app = s.SourceAppUserModelId ?? ""; } catch { }

        try {
            var info = s.GetPlaybackInfo();
            if (info != null) {
                // Null means off.
                try { shuffle = info.IsShuffleActive == true; } catch { }
            }
        } catch { }

        try {
            var m = s.TryGetMediaPropertiesAsync().GetAwaiter().GetResult();
            title  = m.Title ?? "";
            artist = m.Artist ?? "";
        } catch { }

        return "{\"ok\":true,\"app\":\"" + Escape(app) +
               "\",\"title\":\"" + Escape(title) + "\",\"artist\":\"" + Escape(artist) +
               "\",\"status\":\"" + Escape(clock.Status) + "\",\"position\":" + Num(pos) +
               ",\"duration\":" + Num(dur) + ",\"rate\":" + Num(clock.Rate) +
               ",\"shuffle\":" + (shuffle ? "true" : "false") +
               ",\"art\":\"" + (wantArt ? Escape(ArtB64(s)) : "") + "\"}";
    }

    // Album art scaled to 256px wide, JPEG, base64.
    static string ArtB64(GlobalSystemMediaTransportControlsSession s) {
        try {
            var m = s.TryGetMediaPropertiesAsync().GetAwaiter().GetResult();
            var stream = m.Thumbnail;
            if (stream == null) return "";
            var raw = stream.OpenReadAsync().GetAwaiter().GetResult();
            using (var input = raw.AsStreamForRead())
            using (var img = new System.Drawing.Bitmap(input)) {
                // Width is fixed at 256 and height keeps the aspect ratio, so 640x480 becomes
                // 256x192. The long cast avoids overflow, and the Max calls prevent a divide by
                // zero or a zero height.
                int w = 256, h = Math.Max(1, (int)((long)img.Height * w / Math.Max(1, img.Width)));
                using (var bmp = new System.Drawing.Bitmap(w, h))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var ms = new MemoryStream()) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, 0, 0, w, h);
                    System.Drawing.Imaging.ImageCodecInfo jpeg = null;
                    // If several encoders match JPEG, the last one is used.
                    foreach (var c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                        if (c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) jpeg = c;
                    // Without a JPEG encoder no art is returned; any other failure returns ""
                    // through the catch.
                    if (jpeg == null) return "";
                    var ep = new System.Drawing.Imaging.EncoderParameters(1);
                    ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                        System.Drawing.Imaging.Encoder.Quality, 60L);
                    bmp.Save(ms, jpeg, ep);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        } catch { return ""; }
    }

    static string Num(double v) {
        // Rounds to at most two decimals with no trailing zeros and a dot separator: 3.1 gives
        // "3.1" and 5 gives "5".
        return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }

    static string Escape(string s) {
        if (s == null) return "";
        var b = new System.Text.StringBuilder();
        foreach (char c in s) {
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c == '\n') b.Append("\\n");
            else if (c == '\r') b.Append("\\r");
            else if (c == '\t') b.Append("\\t");
            else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.ToString();
    }
}
