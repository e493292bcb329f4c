/*
 * Checks the rules beneath the jobs: how JSON numbers and strings are written, when the toggle key
 * is ignored, and how slider and counter changes are written. It also covers how old runs are
 * pruned under a clamped MaxRecordings and how bad options files are handled.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CameraSim.Example;
using Celeste;
using Celeste.Mod.CameraSim;
using Xunit;

namespace CameraSim.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests : HostTest {
    [Fact]
    public void JsonNumbersAreFiniteInvariantAndRoundTripAndStringsAreEscaped() {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal mark, so these pass only if Json.Number ignores the
        // current culture; NaN and both infinities become 0.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try {
            Assert.Equal("0", Json.Number(float.NaN));
            Assert.Equal("0", Json.Number(float.PositiveInfinity));
            Assert.Equal("0", Json.Number(float.NegativeInfinity));
            Assert.Equal("-0.1", Json.Number(-0.1f));
            Assert.Equal(1f / 3, float.Parse(Json.Number(1f / 3), CultureInfo.InvariantCulture));
        } finally {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("\"a\\\"b\\\\c\\n\\t\\u0001\"", Json.Quote("a\"b\\c\n\t\u0001"));
        Assert.Equal("\"\"", Json.Quote(null));
    }

    [Fact]
    public void ToggleKeyIsIgnoredInATransitionAndWithoutALivingPlayer() {
        Host.Load();
        Play("load Maps/A a-00");
        Level.Transitioning = true;
        Play("press F8", "frames 1");
        Level.Transitioning = false;
        Play("die", "press F8", "frames 1");
        Assert.Empty(RunFiles());
    }

    [Fact]
    public void SmallSliderMovesAddUpFromTheLastWrittenValueAndLostCountersWriteNothing() {
        Host.Load();
        Play("load Maps/A a-00", "slider s 1", "counter c 1", "press F8", "frames 1", "slider s 1.00008", "frames 1");
        Level.Session.Counters.Clear();
        Play("slider s 1.00016", "frames 2", "press F8", "frames 1");

        var lines = OnlyRun();
        // Worked numbers: a move from 1 to 1.00008 is too small and writes nothing. 1.00016 is
        // also measured from the written 1, not from 1.00008, so it writes a slider line at i 2,
        // and the cleared counter writes nothing.
        Assert.Equal("header f f slider f f end:manual", Summary(lines));
        Assert.Equal(2, lines[3].GetProperty("i").GetInt32());
    }

    [Fact]
    public void MaxRecordingsIsClampedAndTheRunJustOpenedStays() {
        for (var age = 102; age > 0; age--) {
            var path = Path.Combine(Runs, $"run_old_{age:D3}.jsonl");
            Directory.CreateDirectory(Runs);
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-age));
        }
        File.WriteAllText(OptionsFile, "{\"MaxRecordings\": 500}");
        Host.Load();
        // MaxRecordings 500 is cut to 100, so of the 102 files only the two oldest are deleted at
        // load.
        Assert.Equal(100, RunFiles().Length);
        Assert.Equal("run_old_100.jsonl", Path.GetFileName(RunFiles().Last()));

        WriteOptions("{\"MaxRecordings\": 0}");
        Play("load Maps/A a-00", "frames 1");
        // MaxRecordings 0 still keeps one file, the newest, and the run opened next replaces it.
        Assert.Equal("run_old_001.jsonl", Path.GetFileName(Assert.Single(RunFiles())));
        Play("press F8", "frames 1");
        Assert.Matches(@"run_\d{8}_", Assert.Single(RunFiles()));
    }

    [Fact]
    public void UnreadableOptionsLogOnceAndKeepThePreviousOptions() {
        File.WriteAllText(OptionsFile, "{\"AutoRecord\": true}");
        Host.Load();
        WriteOptions("null");
        Play("load Maps/A a-00", "frames 1");
        WriteOptions("{ not json");
        Play("frames 1");
        WriteOptions("{ still not json");
        Play("frames 1", "load Maps/A a-01", "frames 1");

        Assert.Single(Regex.Matches(Output.ToString(), "Failed to read options"));
        // Two runs show that AutoRecord from the first file survived the null and broken files,
        // and the broken reads logged only once.
        Assert.Equal(2, RunFiles().Length);
    }
}
