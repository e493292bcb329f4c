using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CameraSim.Example;
using Celeste;
using Celeste.Mod;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraSim.Tests;

/// <summary>
/// Loads the mod through the example's host in one game folder, emptied before each test, and
/// catches the console so that log lines can be read.
/// </summary>
public abstract class HostTest : IDisposable {
    private static readonly string GameFolder = Path.Combine(Path.GetTempPath(), $"camerasim-tests-{Environment.ProcessId}");
    protected static readonly string Runs = Path.Combine(GameFolder, "ModFiles", "CameraSim", "Runs");
    protected static readonly string OptionsFile = Path.Combine(GameFolder, "ModFiles", "CameraSim", "options.json");
    private readonly TextWriter console = Console.Out;
    protected readonly StringWriter Output = new();

    static HostTest() {
        Everest.PathGame = GameFolder;
        Host.Pace = TimeSpan.Zero;
    }

    protected HostTest() {
        if (Directory.Exists(GameFolder)) {
            Directory.Delete(GameFolder, true);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(OptionsFile));
        Engine.Scene = null;
        Console.SetOut(Output);
    }

    protected static Level Level => (Level) Engine.Scene;

    /// <summary>Each line takes at least 2 ms, so no two runs start in the same millisecond.</summary>
    protected static void Play(params string[] lines) {
        foreach (var line in lines) {
            Host.Step(line);
            Thread.Sleep(2);
        }
    }

    /// <summary>Options are read again at most once a second.</summary>
    protected static void WriteOptions(string json) {
        Thread.Sleep(1100);
        File.WriteAllText(OptionsFile, json);
    }

    protected static string[] RunFiles() => Directory.GetFiles(Runs, "run_*.jsonl").OrderBy(file => file).ToArray();

    protected static List<JsonElement> Read(string path) {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    protected static List<JsonElement> OnlyRun() => Read(Assert.Single(RunFiles()));

    /// <summary>The line types of a run, with the reason of its end, such as "header f end:manual".</summary>
    protected static string Summary(List<JsonElement> lines) => string.Join(" ", lines.Select(line =>
        line.GetProperty("t").GetString() + (line.TryGetProperty("reason", out var reason) ? ":" + reason.GetString() : "")));

    protected static string Summaries() => string.Join(" | ", RunFiles().Select(file => Summary(Read(file))));

    public void Dispose() {
        Host.Module?.Unload();
        Console.SetOut(console);
    }
}
