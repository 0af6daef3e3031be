// Stand-in for Windows' media session API (Windows.Media.Control), which only Windows has: only the
// members that PcMedia calls. The sessions are the players listed in the text file that the variable
// PCMEDIA_SESSIONS names (no file: no sessions); what a call changes is written back to that file.
//
//   [app id]                      one section a session
//   status = playing              playing, paused, stopped, …
//   rate = 1                      shuffle = true
//   start = 0                     end = 240        (seconds)
//   position = 30                 updated = 2026-12-16T10:00:00+00:00   (the position's stamp)
//   track = Title | Artist        one line a track; current = 0 is the index of the one playing
//   thumbnail = /path/cover.png
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Media.Control {
	public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

	public sealed class GlobalSystemMediaTransportControlsSessionManager {
		private readonly string _file;
		private readonly List<GlobalSystemMediaTransportControlsSession> _sessions = new List<GlobalSystemMediaTransportControlsSession>();

		private GlobalSystemMediaTransportControlsSessionManager(string file) {
			_file = file;
			if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
			GlobalSystemMediaTransportControlsSession session = null;
			foreach (string raw in File.ReadAllLines(file)) {
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) {
					session = new GlobalSystemMediaTransportControlsSession(this, line.Substring(1, line.Length - 2));
					_sessions.Add(session);
				} else if (session != null && line.Contains("=")) {
					int eq = line.IndexOf('=');
					session.Set(line.Substring(0, eq).Trim().ToLowerInvariant(), line.Substring(eq + 1).Trim());
				}
			}
		}

		public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
			return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager(Environment.GetEnvironmentVariable("PCMEDIA_SESSIONS")));
		}

		public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return _sessions; }

		internal void Save() {
			File.WriteAllText(_file, string.Join("\n", _sessions.Select(s => s.Text())) + "\n");
		}
	}

	public sealed class GlobalSystemMediaTransportControlsSession {
		private readonly GlobalSystemMediaTransportControlsSessionManager _manager;
		private readonly List<string[]> _tracks = new List<string[]>();
		private GlobalSystemMediaTransportControlsSessionPlaybackStatus _status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped;
		private double _rate = 1, _start, _end, _position;
		private bool? _shuffle;
		private DateTimeOffset _updated = DateTimeOffset.Now;
		private int _current;
		private string _thumbnail;

		internal GlobalSystemMediaTransportControlsSession(GlobalSystemMediaTransportControlsSessionManager manager, string app) {
			_manager = manager;
			SourceAppUserModelId = app;
		}

		public string SourceAppUserModelId { get; private set; }

		internal void Set(string key, string value) {
			switch (key) {
				case "status": _status = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), value, true); break;
				case "rate": _rate = Number(value); break;
				case "shuffle": _shuffle = bool.Parse(value); break;
				case "start": _start = Number(value); break;
				case "end": _end = Number(value); break;
				case "position": _position = Number(value); break;
				case "updated": _updated = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture); break;
				case "track": _tracks.Add(value.Split('|').Select(p => p.Trim()).ToArray()); break;
				case "current": _current = int.Parse(value, CultureInfo.InvariantCulture); break;
				case "thumbnail": _thumbnail = value; break;
			}
		}

		internal string Text() {
			var lines = new List<string> { "[" + SourceAppUserModelId + "]", "status = " + _status.ToString().ToLowerInvariant(),
				"rate = " + Number(_rate), "start = " + Number(_start), "end = " + Number(_end), "position = " + Number(_position),
				"updated = " + _updated.ToString("o", CultureInfo.InvariantCulture), "current = " + _current };
			if (_shuffle.HasValue) lines.Add("shuffle = " + (_shuffle.Value ? "true" : "false"));
			lines.AddRange(_tracks.Select(t => "track = " + string.Join(" | ", t)));
			if (_thumbnail != null) lines.Add("thumbnail = " + _thumbnail);
			return string.Join("\n", lines) + "\n";
		}

		private static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }
		private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

		public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
			return new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = _status, PlaybackRate = _rate, IsShuffleActive = _shuffle };
		}

		public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() {
			return new GlobalSystemMediaTransportControlsSessionTimelineProperties { StartTime = TimeSpan.FromSeconds(_start),
				EndTime = TimeSpan.FromSeconds(_end), Position = TimeSpan.FromSeconds(_position), LastUpdatedTime = _updated };
		}

		public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
			string[] track = _current >= 0 && _current < _tracks.Count ? _tracks[_current] : new string[0];
			return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties {
				Title = track.Length > 0 ? track[0] : "", Artist = track.Length > 1 ? track[1] : "",
				Thumbnail = _thumbnail == null ? null : new RandomAccessStreamReference(_thumbnail) });
		}

		// The player's own clock: while playing, the position runs on from its stamp, up to the end.
		private void Restamp(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) {
			DateTimeOffset now = DateTimeOffset.Now;
			if (_status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
				_position = Math.Min(_end > _start ? _end : double.MaxValue, _position + (now - _updated).TotalSeconds * _rate);
			_status = status;
			_updated = now;
		}

		private Task<bool> Done(bool ok) {
			if (ok) _manager.Save();
			return Task.FromResult(ok);
		}

		public Task<bool> TryPlayAsync() { Restamp(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing); return Done(true); }

		public Task<bool> TryPauseAsync() { Restamp(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused); return Done(true); }

		public Task<bool> TrySkipNextAsync() { return Skip(1); }

		public Task<bool> TrySkipPreviousAsync() { return Skip(-1); }

		private Task<bool> Skip(int step) {
			if (_current + step < 0 || _current + step >= _tracks.Count) return Done(false);
			_current += step;
			_position = _start;
			_updated = DateTimeOffset.Now;
			return Done(true);
		}

		public Task<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) {
			_position = TimeSpan.FromTicks(requestedPlaybackPosition).TotalSeconds;
			_updated = DateTimeOffset.Now;
			return Done(true);
		}
	}

	public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
		public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
		public double? PlaybackRate { get; internal set; }
		public bool? IsShuffleActive { get; internal set; }
	}

	public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties {
		public TimeSpan StartTime { get; internal set; }
		public TimeSpan EndTime { get; internal set; }
		public TimeSpan Position { get; internal set; }
		public DateTimeOffset LastUpdatedTime { get; internal set; }
	}

	public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
		public string Title { get; internal set; }
		public string Artist { get; internal set; }
		public RandomAccessStreamReference Thumbnail { get; internal set; }
	}

	/// <summary>A thumbnail: the path of an image file.</summary>
	public sealed class RandomAccessStreamReference {
		private readonly string _path;
		internal RandomAccessStreamReference(string path) { _path = path; }
		public Task<RandomAccessStreamReference> OpenReadAsync() { return Task.FromResult(this); }
		public Stream AsStreamForRead() { return File.OpenRead(_path); }
	}
}
