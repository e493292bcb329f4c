/*
 * Checks each job of the mod from start to finish. Every test calls Host.Load, plays typed lines
 * as the example host would, and then reads the run files the recorder wrote. It compares their
 * line-type summaries, fields, console output and event hooks. The tests share Host's static
 * state, so each one loads the module before its first line.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CameraSim.Example;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CameraSim;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace CameraSim.Tests;

/// <summary>One test for each job of the mod, in the order of the list of jobs.</summary>
public sealed class JobTests : HostTest {
    [Fact]
    public void LoadCreatesTheRunsFolderAndUnloadEndsTheRunAndUnhooks() {
        Host.Load();
        Assert.True(Directory.Exists(Runs));
        Play("load Maps/A a-00", "command camerasim_session", "frames 2");
        Host.Module.Unload();
        // These lines are played after Unload. With every hook removed they neither open a run nor
        // add lines, so the only run still ends with unload.
        Play("load Maps/A a-01", "spawn", "press F8", "frames 2", "die", "command camerasim_session");

        Assert.Equal("header f f end:unload", Summary(OnlyRun()));
        Assert.Null(Everest.Events.Level.OnAfterUpdate);
        Assert.Null(Everest.Events.Level.OnLoadLevel);
        Assert.Null(Everest.Events.Player.OnDie);
        Assert.Null(Everest.Events.Player.OnSpawn);
    }

    [Fact]
    public void ToggleKeyRecordsRoomLocalFramesUntilPressedAgain() {
        Host.Load();
        Play("load Maps/A a-00");
        // Worked numbers: the player at (150,260) minus the offset (100,200) gives the frame's x
        // 50 and y 60, and the camera (110,190) minus the offset gives cam [10,-10].
        Level.LevelOffset = new Vector2(100, 200);
        Level.Camera.Position = new Vector2(110, 190);
        Level.Tracker.GetEntity<Player>().Position = new Vector2(150, 260);
        // The frame that sees the first press starts the run and is written as i 0. The second
        // press ends the run at i 2 with no frame line of its own.
        Play("press F8", "frames 2", "press F8", "frames 1");

        var file = Assert.Single(RunFiles());
        var lines = Read(file);
        Assert.Matches(@"run_\d{8}_\d{6}_\d{3}\.jsonl$", file);
        Assert.Equal("header f f end:manual", Summary(lines));
        Assert.Equal(1, lines[0].GetProperty("v").GetInt32());
        // [4..] drops the four-character run_ prefix, so the header's run id is the file's
        // timestamp part.
        Assert.Equal(Path.GetFileNameWithoutExtension(file)[4..], lines[0].GetProperty("run").GetString());
        Assert.Equal("Maps/A", lines[0].GetProperty("map").GetString());
        Assert.Equal("a-00", lines[0].GetProperty("room").GetString());
        Assert.Equal(50, lines[1].GetProperty("x").GetSingle());
        Assert.Equal(60, lines[1].GetProperty("y").GetSingle());
        Assert.Equal("[10,-10]", lines[1].GetProperty("cam").GetRawText());
        Assert.Equal(1, lines[2].GetProperty("i").GetInt32());
        Assert.Equal(2, lines[3].GetProperty("i").GetInt32());
        var log = Output.ToString();
        Assert.Contains("Recording session started.", log);
        Assert.Contains("Window title: CameraSim example  [REC]", log);
        Assert.Contains("Recording session stopped.", log);
        Assert.Equal("CameraSim example", Engine.Instance.Window.Title);
    }

    [Fact]
    public void ConsoleCommandTogglesOnlyInALevelWithTheModEnabled() {
        Host.Load();
        // The command does nothing before any level is loaded and nothing again with Enabled
        // false, so no file appears.
        Play("command camerasim_session", "load Maps/A a-00", "set Enabled false", "command camerasim_session", "frames 1");
        Assert.Empty(RunFiles());

        Play("set Enabled true", "command camerasim_session", "frames 1", "command camerasim_session", "frames 1");
        Assert.Equal("header f end:manual", Summary(OnlyRun()));
    }

    [Fact]
    public void AutoRecordStartsOnUpdateSpawnAndEveryLevelLoad() {
        Host.Load();
        Play("load Maps/A a-00", "frames 1");
        // Options written after load are picked up during play, and the key matches despite its
        // casing.
        WriteOptions("{\"autoRECORD\": true}");
        Play("frames 2", "die", "frames 1", "spawn", "frames 1", "load Maps/A a-00", "frames 1");
        Host.Module.Unload();

        // The frame played while dead writes nothing and starts nothing, so the next run begins at
        // spawn. Reloading the same room still ends that run as a room change before a fresh run
        // starts.
        Assert.Equal("header f f death end:death | header f end:room-change | header f end:unload", Summaries());
    }

    [Fact]
    public void DeathWritesTheDeathLineThenEndsTheRun() {
        Host.Load();
        Play("load Maps/A a-00", "press F8", "frames 3", "die", "frames 1");

        var lines = OnlyRun();
        Assert.Equal("header f f f death end:death", Summary(lines));
        // The death line and the end both carry i 3, the update after frames 0 to 2, and the frame
        // played after death adds nothing.
        Assert.Equal(3, lines[4].GetProperty("i").GetInt32());
        Assert.Equal(3, lines[5].GetProperty("i").GetInt32());
    }

    [Fact]
    public void MapAndRoomChangesEndTheRunAndNothingRestarts() {
        Host.Load();
        Play("load Maps/A a-00", "press F8", "frames 1", "load Maps/A a-01", "frames 1");
        Play("press F8", "frames 1", "load Maps/B a-01", "frames 1");
        Play("press F8", "frames 1");
        // The SID changes without any load event, yet the next update still ends the run as a map
        // change.
        Level.Session.Area.SID = "Maps/C";
        Play("frames 2");

        Assert.Equal("header f end:room-change | header f end:map-change | header f end:map-change", Summaries());
    }

    [Fact]
    public void LengthLimitWritesFramesUpToTheLimitThenEnds() {
        Host.Load();
        // TenSeconds allows frames 0 to 599. The 602 lines are the header, 600 frames and the end
        // at i 600, and the last update writes nothing.
        Play("set MaxSessionLength TenSeconds", "load Maps/A a-00", "press F8", "frames 602");

        var lines = OnlyRun();
        Assert.Equal(602, lines.Count);
        Assert.Equal(599, lines[600].GetProperty("i").GetInt32());
        Assert.Equal("end:max-duration", Summary(lines.GetRange(601, 1)));
        Assert.Equal(600, lines[601].GetProperty("i").GetInt32());
    }

    [Fact]
    public void SessionChangesAreWrittenBeforeTheirFrame() {
        Host.Load();
        Play("load Maps/A a-00", "flag keep", "counter c 1", "slider s 1", "press F8", "frames 1");
        // Changes made between frames are written before the frame line that sees them and share
        // its i of 1. They come as one flag line holding both set and clear, one line per changed
        // or new counter, and then the slider.
        Play("flag new", "unflag keep", "counter c 2", "counter d 0", "slider s 1.5", "frames 1", "press F8", "frames 1");

        var lines = OnlyRun();
        Assert.Equal("header f flag counter counter slider f end:manual", Summary(lines));
        Assert.Equal("[\"keep\"]", lines[0].GetProperty("flags").GetRawText());
        Assert.Equal("{\"c\":1}", lines[0].GetProperty("counters").GetRawText());
        Assert.Equal("{\"s\":1}", lines[0].GetProperty("sliders").GetRawText());
        Assert.Equal("{\"t\":\"flag\",\"i\":1,\"set\":[\"new\"],\"clear\":[\"keep\"]}", lines[2].GetRawText());
        Assert.Equal("{\"t\":\"counter\",\"i\":1,\"k\":\"c\",\"v\":2}", lines[3].GetRawText());
        Assert.Equal("{\"t\":\"counter\",\"i\":1,\"k\":\"d\",\"v\":0}", lines[4].GetRawText());
        Assert.Equal("{\"t\":\"slider\",\"i\":1,\"k\":\"s\",\"v\":1.5}", lines[5].GetRawText());
    }

    [Fact]
    public void LatestNamesTheNewestRunWhichGrowsWhileRecording() {
        Host.Load();
        Play("load Maps/A a-00", "press F8", "frames 1", "press F8", "frames 1", "press F8", "frames 1");
        var file = RunFiles()[1];
        Assert.Equal(Path.GetFileName(file), File.ReadAllText(Path.Combine(Runs, "latest.txt")));

        Thread.Sleep(500);
        // After the wait, one more frame shows in the still-open file, which has no end line yet.
        Play("frames 1");
        Assert.Equal("header f f", Summary(Read(file)));
    }

    [Fact]
    public void OnlyTheNewestRunsAreKept() {
        Host.Load();
        Play("set KeepRuns 2", "load Maps/A a-00");
        for (var run = 0; run < 3; run++) {
            Play("press F8", "frames 1", "press F8", "frames 1");
        }
        var kept = RunFiles();

        // With KeepRuns 2, opening a fourth run removes the oldest file, so the newer of the two
        // kept files moves to first place.
        Play("press F8", "frames 1");
        Assert.Equal(2, RunFiles().Length);
        Assert.Equal(kept[1], RunFiles()[0]);
    }

    [Fact]
    public void SettingsMenuShowsFourNamedSettingsThatTheRecorderObeys() {
        var menu = typeof(CameraSimSettings).GetProperties()
            .Where(property => !property.IsDefined(typeof(SettingIgnoreAttribute)))
            .ToDictionary(property => property.Name, property => property.GetCustomAttribute<SettingNameAttribute>().Name);
        Assert.Equal(new[] { "Enabled", "SessionToggleKey", "MaxSessionLength", "KeepRuns" }, menu.Keys);
        // The path walks four folders up from the test output folder to the dialog file, where
        // each menu name key must be defined as key=.
        var dialog = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../Dialog/English.txt"));
        Assert.All(menu.Values, key => Assert.Contains(key + "=", dialog));

        Host.Load();
        Play("load Maps/A a-00", "set Enabled false", "press F8", "frames 1", "set Enabled true", "set SessionToggleKey F9");
        Play("press F8", "frames 1");
        Assert.Empty(RunFiles());
        // After rebinding to F9, F8 no longer toggles and F9 starts a run.
        Play("press F9", "frames 1");
        Assert.Single(RunFiles());
    }

    [Fact]
    public void AnExceptionWhileRecordingEndsTheRunAndLeavesRecordingOff() {
        Host.Load();
        Play("load Maps/A a-00", "press F8", "frames 1");
        var player = Level.Tracker.GetEntity<Player>();
        var state = player.StateMachine;
        // A null StateMachine makes the recorder throw on the next frame, so the run ends with
        // end:error and a warning. Restoring it does not resume recording until F8 is pressed
        // again.
        player.StateMachine = null;
        Play("frames 1");
        player.StateMachine = state;
        Play("frames 1");

        Assert.Equal("header f end:error", Summary(OnlyRun()));
        Assert.Contains("(Warn) [CameraSim] Recording stopped", Output.ToString());
        Play("press F8", "frames 1");
        Assert.Equal(2, RunFiles().Length);
    }
}
