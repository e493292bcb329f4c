/*
 * The module attaches four game events (level update, level load, player death and player spawn)
 * to one recorder when it loads, and detaches them when it unloads. The recorder writes one JSON
 * Lines file per run under the game's ModFiles folder. Each file has a header with the session's
 * flags, counters and sliders, then per-frame player and camera state, change events, and a
 * closing "end" line with the stop reason. Runs start from the toggle key, the console command, or
 * auto-record set in an options.json file that is polled at most once a second. latest.txt names
 * the newest run, and older run files beyond the keep limit are deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CameraSim;

public sealed class CameraSimModule : EverestModule {
    /// <summary>
    /// Created in Load and set back to null in Unload, so the console command reaches it through
    /// null-conditional access.
    /// </summary>
    private CameraSimRecorder recorder;

    public static CameraSimModule Instance { get; private set; }

    public override Type SettingsType => typeof(CameraSimSettings);

    /// <summary>
    /// Reads through Instance, so it can only be used after Load has assigned Instance; before that
    /// it throws.
    /// </summary>
    public static CameraSimSettings Settings => (CameraSimSettings) Instance._Settings;

    public override void Load() {
        Instance = this;
        // Falls back to default settings if Everest has not created the settings object yet.
        recorder = new CameraSimRecorder(Settings ?? new CameraSimSettings());
        // These four handlers and the console command are the recorder's only entry points. Unload
        // must remove exactly the same four, or a disposed recorder would keep receiving events.
        Everest.Events.Level.OnAfterUpdate += recorder.OnLevelAfterUpdate;
        Everest.Events.Level.OnLoadLevel += recorder.OnLevelLoad;
        Everest.Events.Player.OnDie += recorder.OnPlayerDie;
        Everest.Events.Player.OnSpawn += recorder.OnPlayerSpawn;
    }

    public override void Unload() {
        if (recorder != null) {
            Everest.Events.Level.OnAfterUpdate -= recorder.OnLevelAfterUpdate;
            Everest.Events.Level.OnLoadLevel -= recorder.OnLevelLoad;
            Everest.Events.Player.OnDie -= recorder.OnPlayerDie;
            Everest.Events.Player.OnSpawn -= recorder.OnPlayerSpawn;
            // Dispose closes any open run with an "unload" end line before the reference is
            // dropped.
            recorder.Dispose();
            recorder = null;
        }
        Instance = null;
    }

    /// <summary>
    /// The bool that ToggleSessionFromCommand returns is not used here, and the command does
    /// nothing while the module is unloaded.
    /// </summary>
    [Command("camerasim_session", "Start or stop a CameraSim recording session")]
    public static void ToggleSessionCommand() {
        Instance?.recorder?.ToggleSessionFromCommand();
    }
}

/// <summary>
/// Deserialized from options.json with case-insensitive property names. MaxRecordings is clamped to
/// 1..100 where it is read. While the file is absent, the recorder uses settings.KeepRuns and
/// auto-record stays off.
/// </summary>
public sealed class CameraSimOptions {
    public int MaxRecordings { get; set; } = 5;
    public bool AutoRecord { get; set; }
}

public sealed class CameraSimRecorder : IDisposable {
    private static readonly string RootDirectory = Path.Combine(Everest.PathGame, "ModFiles", "CameraSim", "Runs");
    private static readonly string OptionsPath = Path.Combine(Everest.PathGame, "ModFiles", "CameraSim", "options.json");
    private static readonly JsonSerializerOptions OptionsJson = new() { PropertyNameCaseInsensitive = true };

    private readonly CameraSimSettings settings;
    private JsonlRunWriter writer;
    /// <summary>
    /// True only between StartRun and EndRun or FailRecording. RecordFrame skips all work while it
    /// is false and the toggle key is not pressed.
    /// </summary>
    private bool sessionActive;
    /// <summary>
    /// Counts the frames written in the current run. Every event line is stamped with it as "i", so
    /// events share the index of the frame line that follows them.
    /// </summary>
    private int frameIndex;
    private string lastMap;
    private string lastRoom;
    /// <summary>
    /// These three fields hold the last state written to the file. WriteSessionEvents diffs the
    /// live session against them.
    /// </summary>
    private HashSet<string> lastFlags = new(StringComparer.Ordinal);
    private Dictionary<string, int> lastCounters = new(StringComparer.Ordinal);
    private Dictionary<string, float> lastSliders = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at MinValue so the first recorded frame triggers a flush immediately.
    /// </summary>
    private DateTime lastFlush = DateTime.MinValue;
    private string latestFileName;
    private CameraSimOptions options;
    /// <summary>
    /// Modification time of the last options file that parsed successfully. An unchanged time lets
    /// RefreshOptions skip reading the file again.
    /// </summary>
    private DateTime optionsLastWriteUtc = DateTime.MinValue;
    private DateTime lastOptionsCheckUtc = DateTime.MinValue;
    /// <summary>
    /// The retention limit that cleanup last ran with. Zero means none has been applied yet, so the
    /// next successful parse runs cleanup.
    /// </summary>
    private int appliedMaxRecordings;
    private bool optionsWarningLogged;
    /// <summary>
    /// One-shot flag. It is set only when AutoRecord turns from off to on, and the next
    /// TryStartAutoRecord clears it.
    /// </summary>
    private bool autoRecordActivated;
    private string originalWindowTitle;

    public CameraSimRecorder(CameraSimSettings settings) {
        this.settings = settings;
        Directory.CreateDirectory(RootDirectory);
        // force bypasses both the one-second throttle and the modification-time check, so options
        // are always read at construction.
        RefreshOptions(force: true);
    }

    private bool AutoRecordEnabled => options?.AutoRecord == true;

    /// <summary>
    /// Treats the enum value as seconds at 60 frames each. For example, ThreeMinutes (180) gives
    /// 10800 frames. The result is never below 1.
    /// </summary>
    private int MaxSessionFrames => Math.Max(1, (int) settings.MaxSessionLength * 60);

    /// <summary>
    /// For example, an options value of 0 becomes 1 and 250 becomes 100. With no options file, the
    /// settings value is used unchanged.
    /// </summary>
    private int MaxRecordings => options == null ? settings.KeepRuns : Math.Clamp(options.MaxRecordings, 1, 100);

    /// <summary>
    /// The untouched title is saved only once, so repeated starts do not stack the " [REC]" suffix.
    /// Restoring clears the saved copy so the next recording captures the title afresh. Any
    /// exception is swallowed so a title failure cannot stop a recording.
    /// </summary>
    private void SetRecordingTitle(bool recording) {
        try {
            var window = Engine.Instance?.Window;
            if (window == null) {
                return;
            }
            if (recording) {
                if (originalWindowTitle == null) {
                    originalWindowTitle = window.Title;
                }
                window.Title = originalWindowTitle + "  [REC]";
            } else if (originalWindowTitle != null) {
                window.Title = originalWindowTitle;
                originalWindowTitle = null;
            }
        } catch {
        }
    }

    /// <summary>
    /// Under auto-record this starts a run when none is open. For example, after a death has ended
    /// the previous run, the respawn begins a new file.
    /// </summary>
    public void OnPlayerSpawn(Player player) {
        try {
            if (!settings.Enabled) {
                return;
            }

            RefreshOptions();
            if (!AutoRecordEnabled || writer != null) {
                return;
            }

            var level = player.Scene as Level;
            if (level == null || level.Session == null) {
                return;
            }

            StartRun(level, level.Session.Area.SID ?? "", level.Session.Level ?? "");
        } catch (Exception exception) {
            FailRecording(exception);
        }
    }

    /// <summary>
    /// An open run is closed when the map or the room differs from the last recorded one. Without
    /// auto-record, a manual run survives a reload of the same room; with auto-record, every load
    /// ends any run still open and starts a new file.
    /// </summary>
    public void OnLevelLoad(Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
        try {
            if (!settings.Enabled || level.Session == null) {
                return;
            }

            RefreshOptions();
            var map = level.Session.Area.SID ?? "";
            var room = level.Session.Level ?? "";
            if (writer != null) {
                if (map != lastMap) {
                    EndRun("map-change");
                } else if (room != lastRoom) {
                    EndRun("room-change");
                }
            }
            if (!AutoRecordEnabled) {
                return;
            }

            // Reached only when the map and room both match, so the same-room run is still closed
            // before the new one starts.
            if (writer != null) {
                EndRun("room-change");
            }
            StartRun(level, map, room);
        } catch (Exception exception) {
            FailRecording(exception);
        }
    }

    public void OnPlayerDie(Player player) {
        try {
            if (writer == null || !settings.Enabled) {
                return;
            }
            // The death line is written before EndRun's end line, and both carry the same frame
            // index.
            writer.WriteLine($"{{\"t\":\"death\",\"i\":{frameIndex}}}");
            EndRun("death");
        } catch (Exception exception) {
            FailRecording(exception);
        }
    }

    /// <summary>
    /// Options are refreshed first so that a just-enabled auto-record can start a run in this
    /// update and record its first frame at once. Any exception stops the run through
    /// FailRecording.
    /// </summary>
    public void OnLevelAfterUpdate(Level level) {
        try {
            RefreshOptions();
            TryStartAutoRecord(level);
            RecordFrame(level);
        } catch (Exception exception) {
            FailRecording(exception);
        }
    }

    /// <summary>
    /// The flag is cleared before the checks. If the start is refused (disabled, level
    /// transitioning, player missing or dead), auto-record waits for the next spawn or level load
    /// instead of retrying every frame.
    /// </summary>
    private void TryStartAutoRecord(Level level) {
        if (!autoRecordActivated) {
            return;
        }

        autoRecordActivated = false;
        if (!settings.Enabled || !AutoRecordEnabled || writer != null || level.Session == null || level.Transitioning) {
            return;
        }

        var player = level.Tracker?.GetEntity<Player>();
        if (player == null || player.Dead) {
            return;
        }

        StartRun(level, level.Session.Area.SID ?? "", level.Session.Level ?? "");
    }

    /// <summary>
    /// Runs at most once per 1000 ms unless forced. A read or parse failure keeps the previous
    /// options and is logged only once for the recorder's lifetime.
    /// </summary>
    private void RefreshOptions(bool force = false) {
        var now = DateTime.UtcNow;
        if (!force && (now - lastOptionsCheckUtc).TotalMilliseconds < 1000) {
            return;
        }
        lastOptionsCheckUtc = now;

        try {
            var file = new FileInfo(OptionsPath);
            if (!file.Exists) {
                // A missing file resets to the settings fallback and disables auto-record. Zeroing
                // appliedMaxRecordings makes cleanup run again when the file comes back.
                options = null;
                appliedMaxRecordings = 0;
                autoRecordActivated = false;
                return;
            }
            if (!force && file.LastWriteTimeUtc == optionsLastWriteUtc) {
                return;
            }

            var json = File.ReadAllText(OptionsPath);
            var newOptions = JsonSerializer.Deserialize<CameraSimOptions>(json, OptionsJson);
            // A JSON literal null leaves the current options in place.
            if (newOptions == null) {
                return;
            }
            var wasAuto = options?.AutoRecord == true;
            options = newOptions;
            optionsLastWriteUtc = file.LastWriteTimeUtc;
            // Only a change from off to on arms an auto-start. A file that keeps AutoRecord true
            // does not re-arm it, and turning it off disarms any pending start.
            if (newOptions.AutoRecord && !wasAuto) {
                autoRecordActivated = true;
            } else if (!newOptions.AutoRecord) {
                autoRecordActivated = false;
            }

            // Cleanup runs only when the effective limit changes, not on every options reload.
            var max = MaxRecordings;
            if (max != appliedMaxRecordings) {
                appliedMaxRecordings = max;
                CleanupOldRuns();
            }
        } catch (Exception exception) {
            if (!optionsWarningLogged) {
                optionsWarningLogged = true;
                Logger.Log(LogLevel.Warn, "CameraSim", $"Failed to read options: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Any exception from EndRun is swallowed. sessionActive is cleared either way, so RecordFrame
    /// stays idle until a new toggle or auto-start.
    /// </summary>
    private void FailRecording(Exception exception) {
        Logger.Log(LogLevel.Warn, "CameraSim", $"Recording stopped: {exception}");
        try {
            EndRun("error");
        } catch {
            writer = null;
        }
        sessionActive = false;
    }

    private void RecordFrame(Level level) {
        if (!settings.Enabled || level.Transitioning || level.Session == null) {
            return;
        }

        // The key is read every update even when idle. A press still has no effect while the level
        // is transitioning or the player is missing or dead.
        var togglePressed = settings.SessionToggleKey.Pressed;
        if (!sessionActive && !togglePressed) {
            return;
        }

        var player = level.Tracker?.GetEntity<Player>();
        if (player == null || player.Dead) {
            return;
        }

        var map = level.Session.Area.SID ?? "";
        var room = level.Session.Level ?? "";
        if (togglePressed) {
            ToggleSession(level, map, room);
        }

        if (!sessionActive) {
            return;
        }

        // Ends the run if the map differs from the one it started in, for example one loaded
        // without a level-load event.
        if (map != lastMap) {
            EndRun("map-change");
            return;
        }

        if (writer == null) {
            return;
        }

        // The check runs before writing. With a limit of 10800, frames 0 through 10799 are written
        // and the run ends with "i":10800.
        if (frameIndex >= MaxSessionFrames) {
            EndRun("max-duration");
            return;
        }

        // Change events go out before the frame line and carry the same index, so a reader can
        // apply them before that frame.
        WriteSessionEvents(level);
        var frame = BuildFrame(level, player, room);
        writer.WriteLine(frame);
        frameIndex++;

        // Flushes every 500 ms so the shared-read file is readable while recording, and rewrites
        // latest.txt at the same time.
        if ((DateTime.UtcNow - lastFlush).TotalMilliseconds >= 500) {
            writer.Flush();
            if (latestFileName != null) {
                WriteLatest(latestFileName);
            }
            lastFlush = DateTime.UtcNow;
        }

        // Updated on each written frame, so OnLevelLoad compares against the room most recently
        // recorded.
        lastRoom = room;
    }

    /// <summary>
    /// Either an active session or an open writer counts as running, so a half-stopped state is
    /// ended rather than a second writer being opened.
    /// </summary>
    private void ToggleSession(Level level, string map, string room) {
        if (sessionActive || writer != null) {
            EndRun("manual");
            Logger.Log(LogLevel.Info, "CameraSim", "Recording session stopped.");
            return;
        }

        StartRun(level, map, room);
        Logger.Log(LogLevel.Info, "CameraSim", "Recording session started.");
    }

    /// <summary>
    /// Returns whether a session is active after the toggle. It returns false without toggling when
    /// the mod is disabled or the current scene is not a level with a session.
    /// </summary>
    public bool ToggleSessionFromCommand() {
        if (!settings.Enabled) {
            return false;
        }

        var level = Engine.Scene as Level;
        if (level == null || level.Session == null) {
            return false;
        }

        ToggleSession(level, level.Session.Area.SID ?? "", level.Session.Level ?? "");
        return sessionActive;
    }

    /// <summary>
    /// Does not close an existing writer: every caller first ends the open run or checks that none
    /// is open. The timestamp serves as both the file name and the header's run id.
    /// </summary>
    private void StartRun(Level level, string map, string room) {
        lastMap = map;
        lastRoom = room;
        frameIndex = 0;

        // Local time down to milliseconds (yyyyMMdd_HHmmss_fff), which keeps file names distinct
        // for runs started in different milliseconds.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        var fileName = $"run_{timestamp}.jsonl";
        var path = Path.Combine(RootDirectory, fileName);
        latestFileName = fileName;
        var session = level.Session;
        // The header snapshot also becomes the diff baseline, so the first WriteSessionEvents
        // reports only changes made after the run started.
        var flags = new HashSet<string>(session.Flags, StringComparer.Ordinal);
        var counters = ReadCounters(session);
        var sliders = ReadSliders(session);

        writer = new JsonlRunWriter(path);
        writer.WriteLine(BuildHeader(timestamp, map, room, flags, counters, sliders));
        lastFlags = flags;
        lastCounters = counters;
        lastSliders = sliders;
        sessionActive = true;
        SetRecordingTitle(true);
        WriteLatest(fileName);
        // Cleanup runs after the new file exists, so it counts toward the limit and, being newest,
        // is kept.
        CleanupOldRuns();
    }

    /// <summary>
    /// Without a writer this only restores the window title. The finally block resets the state
    /// even if writing the end line throws.
    /// </summary>
    private void EndRun(string reason) {
        if (writer == null) {
            SetRecordingTitle(false);
            return;
        }
        try {
            writer.WriteLine($"{{\"t\":\"end\",\"i\":{frameIndex},\"reason\":{Json.Quote(reason)}}}");
            writer.Flush();
            writer.Dispose();
        } finally {
            writer = null;
            sessionActive = false;
            SetRecordingTitle(false);
        }
    }

    /// <summary>
    /// Flags are diffed as a set in both directions and reported together in one "flag" line. For
    /// counters and sliders, only keys present now are compared, so a removed key emits nothing and
    /// stays in the baseline.
    /// </summary>
    private void WriteSessionEvents(Level level) {
        if (writer == null) {
            return;
        }

        var session = level.Session;
        var flags = new HashSet<string>(session.Flags, StringComparer.Ordinal);
        var added = new List<string>();
        var removed = new List<string>();
        foreach (var flag in flags) {
            if (!lastFlags.Contains(flag)) {
                added.Add(flag);
            }
        }
        foreach (var flag in lastFlags) {
            if (!flags.Contains(flag)) {
                removed.Add(flag);
            }
        }
        if (added.Count > 0 || removed.Count > 0) {
            writer.WriteLine($"{{\"t\":\"flag\",\"i\":{frameIndex},\"set\":{Json.StringArray(added)},\"clear\":{Json.StringArray(removed)}}}");
            // The baseline is replaced only when something changed; otherwise the old set is
            // reused.
            lastFlags = flags;
        }

        var counters = ReadCounters(session);
        foreach (var (key, value) in counters) {
            if (!lastCounters.TryGetValue(key, out var previous) || previous != value) {
                writer.WriteLine($"{{\"t\":\"counter\",\"i\":{frameIndex},\"k\":{Json.Quote(key)},\"v\":{value}}}");
                lastCounters[key] = value;
            }
        }

        var sliders = ReadSliders(session);
        foreach (var (key, value) in sliders) {
            // Slider changes of 0.0001 or less are treated as noise and are not written.
            if (!lastSliders.TryGetValue(key, out var previous) || Math.Abs(previous - value) > 0.0001f) {
                writer.WriteLine($"{{\"t\":\"slider\",\"i\":{frameIndex},\"k\":{Json.Quote(key)},\"v\":{Json.Number(value)}}}");
                lastSliders[key] = value;
            }
        }
    }

    /// <summary>
    /// Positions are made relative to LevelOffset, the room origin, while speeds, camera offset,
    /// anchor lerp, zoom and delta time stay raw. For example, player.X 1040 with an offset X of
    /// 1000 is written as "x":40. Booleans are written as 1 or 0.
    /// </summary>
    private string BuildFrame(Level level, Player player, string room) {
        var offset = level.LevelOffset;
        var relativeCamera = level.Camera.Position - offset;
        var relativeTarget = player.CameraTarget - offset;
        var cameraOffset = level.CameraOffset;
        var anchor = player.CameraAnchor - offset;
        var lerp = player.CameraAnchorLerp;
        var left = player.Left - offset.X;
        var right = player.Right - offset.X;
        var top = player.Top - offset.Y;
        var bottom = player.Bottom - offset.Y;
        var centerX = player.CenterX - offset.X;
        var centerY = player.CenterY - offset.Y;
        var hurtbox = player.hurtbox;
        // The hurtbox position is relative to the player, so the player Position is added before
        // the room offset is subtracted.
        var hurtboxLeft = player.Position.X + hurtbox.Position.X - offset.X;
        var hurtboxTop = player.Position.Y + hurtbox.Position.Y - offset.Y;
        var hurtboxRight = hurtboxLeft + hurtbox.Width;
        var hurtboxBottom = hurtboxTop + hurtbox.Height;

        var sb = new StringBuilder(320);
        sb.Append("{\"t\":\"f\"");
        sb.Append(",\"i\":").Append(frameIndex);
        sb.Append(",\"r\":").Append(Json.Quote(room));
        sb.Append(",\"x\":").Append(Json.Number(player.X - offset.X));
        sb.Append(",\"y\":").Append(Json.Number(player.Y - offset.Y));
        sb.Append(",\"vx\":").Append(Json.Number(player.Speed.X));
        sb.Append(",\"vy\":").Append(Json.Number(player.Speed.Y));
        // The state machine state and the lock mode below are written as bare integers.
        sb.Append(",\"st\":").Append(player.StateMachine.State);
        sb.Append(",\"d\":").Append(player.Dashes);
        sb.Append(",\"sa\":").Append(Json.Number(player.Stamina));
        sb.Append(",\"du\":").Append(player.Ducking ? 1 : 0);
        sb.Append(",\"og\":").Append(player.OnGround() ? 1 : 0);
        sb.Append(",\"ic\":").Append(player.InControl ? 1 : 0);
        sb.Append(",\"fc\":").Append(player.ForceCameraUpdate ? 1 : 0);
        sb.Append(",\"en\":").Append(player.EnforceLevelBounds ? 1 : 0);
        sb.Append(",\"l\":").Append(Json.Number(left));
        sb.Append(",\"rt\":").Append(Json.Number(right));
        sb.Append(",\"tp\":").Append(Json.Number(top));
        sb.Append(",\"bt\":").Append(Json.Number(bottom));
        sb.Append(",\"hl\":").Append(Json.Number(hurtboxLeft));
        sb.Append(",\"hr\":").Append(Json.Number(hurtboxRight));
        sb.Append(",\"ht\":").Append(Json.Number(hurtboxTop));
        sb.Append(",\"hb\":").Append(Json.Number(hurtboxBottom));
        sb.Append(",\"cx\":").Append(Json.Number(centerX));
        sb.Append(",\"cy\":").Append(Json.Number(centerY));
        sb.Append(",\"cam\":").Append(Json.Vector(relativeCamera));
        sb.Append(",\"tgt\":").Append(Json.Vector(relativeTarget));
        sb.Append(",\"off\":").Append(Json.Vector(cameraOffset));
        sb.Append(",\"anc\":").Append(Json.Vector(anchor));
        sb.Append(",\"alp\":").Append(Json.Vector(lerp));
        sb.Append(",\"ix\":").Append(player.CameraAnchorIgnoreX ? 1 : 0);
        sb.Append(",\"iy\":").Append(player.CameraAnchorIgnoreY ? 1 : 0);
        sb.Append(",\"z\":").Append(Json.Number(level.Zoom));
        sb.Append(",\"cl\":").Append((int) level.CameraLockMode);
        // Shifted by offset.Y like the other vertical positions, so it shares their room-relative
        // frame.
        sb.Append(",\"um\":").Append(Json.Number(level.CameraUpwardMaxY - offset.Y));
        sb.Append(",\"lo\":").Append(Json.Vector(offset));
        sb.Append(",\"dt\":").Append(Json.Number(Engine.DeltaTime));
        sb.Append(",\"deaths\":").Append(level.Session.DeathsInCurrentLevel);
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// "v":1 marks the line format, and "started" is Unix milliseconds in UTC.
    /// </summary>
    private static string BuildHeader(string runId, string map, string room, HashSet<string> flags, Dictionary<string, int> counters, Dictionary<string, float> sliders) {
        var sb = new StringBuilder(512);
        sb.Append("{\"t\":\"header\"");
        sb.Append(",\"v\":1");
        sb.Append(",\"run\":").Append(Json.Quote(runId));
        sb.Append(",\"map\":").Append(Json.Quote(map));
        sb.Append(",\"room\":").Append(Json.Quote(room));
        sb.Append(",\"started\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        sb.Append(",\"flags\":").Append(Json.StringArray(flags));
        sb.Append(",\"counters\":").Append(Json.IntDictionary(counters));
        sb.Append(",\"sliders\":").Append(Json.FloatDictionary(sliders));
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Copies into a new ordinal dictionary so the stored baseline is separate from the session's
    /// live collection.
    /// </summary>
    private static Dictionary<string, int> ReadCounters(Session session) {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var counter in session.Counters) {
            result[counter.Key] = counter.Value;
        }
        return result;
    }

    private static Dictionary<string, float> ReadSliders(Session session) {
        var result = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var slider in session.Sliders) {
            // Each slider entry holds an object, and its float Value is what gets recorded.
            result[slider.Key] = slider.Value.Value;
        }
        return result;
    }

    /// <summary>
    /// Writing to a temporary file and moving it over the target means a reader sees either the old
    /// name or the new one, never a partly written name. The text has no BOM, and failures are
    /// ignored.
    /// </summary>
    private static void WriteLatest(string fileName) {
        try {
            var latestPath = Path.Combine(RootDirectory, "latest.txt");
            var tempPath = latestPath + ".tmp";
            File.WriteAllText(tempPath, fileName, new UTF8Encoding(false));
            File.Move(tempPath, latestPath, overwrite: true);
        } catch {
        }
    }

    /// <summary>
    /// Sorts run_*.jsonl files by last write time and keeps the newest ones, never fewer than one.
    /// For example, with a limit of 5 and 7 files, the 2 oldest are deleted. latest.txt does not
    /// match the pattern, and errors are ignored.
    /// </summary>
    private void CleanupOldRuns() {
        try {
            var files = new DirectoryInfo(RootDirectory)
                .GetFiles("run_*.jsonl")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(Math.Max(1, MaxRecordings))
                .ToList();
            foreach (var file in files) {
                file.Delete();
            }
        } catch {
        }
    }

    /// <summary>
    /// An open run is closed with reason "unload"; without one, nothing happens.
    /// </summary>
    public void Dispose() {
        if (writer != null) {
            EndRun("unload");
        }
    }
}
