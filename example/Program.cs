// The start: plays the mod loader and the game for CameraSim, one typed line a step.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CameraSim;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace CameraSim.Example;

public static class Host {
    /// <summary>The wait after each update, for the game's pace of 60 updates a second.</summary>
    public static TimeSpan Pace = TimeSpan.FromSeconds(1.0 / 60);
    /// <summary>
    /// Load sets this field, and every line and every test reaches the mod and its settings through
    /// it, so Load must run before Step.
    /// </summary>
    public static CameraSimModule Module;
    /// <summary>
    /// A key from a press line waits here until the next frame of a frames line adds it to
    /// MInput.PressedKeys for that one update; a second press before then replaces it.
    /// </summary>
    private static Keys? pressed;

    /// <summary>
    /// This throws when no Level is loaded, and Step turns that into a Bad line message, so frames
    /// or die before any load are refused.
    /// </summary>
    private static Level Level => Engine.Scene as Level ?? throw new InvalidOperationException("No level is loaded.");
    private static Player Player => Level.Tracker.GetEntity<Player>();

    public static void Main() {
        Load();
        string line;
        while ((line = Console.ReadLine()) != null) {
            Step(line);
        }
        // Runs once the input ends, so a run that is still recording is closed by the mod's
        // Unload.
        Module.Unload();
    }

    /// <summary>The loader's part: the settings object from SettingsType, then Load.</summary>
    public static void Load() {
        Engine.Instance = new Engine();
        Engine.Instance.Window.Title = "CameraSim example";
        Module = new CameraSimModule();
        // The settings object must exist before Module.Load, and Set later writes into this same
        // object, which the mod reads.
        Module._Settings = (EverestModuleSettings) Activator.CreateInstance(Module.SettingsType);
        Module.Load();
    }

    public static void Step(string line) {
        // RemoveEmptyEntries drops repeated spaces, so a blank line yields no words and is
        // skipped.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try {
            if (words.Length > 0) {
                Run(words);
            }
        } catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException or IndexOutOfRangeException or OverflowException) {
            Console.WriteLine($"Bad line '{line}': {e.Message}");
        }
    }

    private static void Run(string[] w) {
        switch (w[0]) {
            case "load":
                var session = (Engine.Scene as Level)?.Session;
                // A load with the same map SID keeps the session and its flags, counters and
                // deaths, while another SID or no level starts a fresh session; for example,
                // Maps/B after Maps/A starts afresh.
                if (session?.Area.SID != w[1]) {
                    session = new Session { Area = new Session.AreaKey { SID = w[1] } };
                }
                session.Level = w[2];
                // Every load builds a new Level and a new Player, then raises OnLoadLevel as a
                // respawn.
                Engine.Scene = new Level { Session = session };
                Level.Add(new Player());
                Everest.Events.Level.OnLoadLevel?.Invoke(Level, Player.IntroTypes.Respawn, false);
                break;
            case "spawn":
                // This is true when there is no Player or the Player is dead, in which case it is
                // dropped and replaced. A living Player is kept, and OnSpawn fires in both cases.
                if (Player?.Dead != false) {
                    Level.Tracker.Entities.Remove(Player);
                    Level.Add(new Player());
                }
                Everest.Events.Player.OnSpawn?.Invoke(Player);
                break;
            case "frames":
                for (var i = int.Parse(w[1]); i > 0; i--) {
                    if (pressed is Keys key) {
                        MInput.PressedKeys.Add(key);
                    }
                    pressed = null;
                    // Moves the player by one update's worth: speed 90 0 moves it 1.5 units right
                    // per frame at DeltaTime 1/60.
                    Player.Position += Player.Speed * Engine.DeltaTime;
                    Everest.Events.Level.OnAfterUpdate?.Invoke(Level);
                    MInput.PressedKeys.Clear();
                    Thread.Sleep(Pace);
                }
                break;
            case "speed":
                Player.Speed = new Vector2(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture));
                break;
            case "press":
                pressed = Enum.Parse<Keys>(w[1], true);
                break;
            case "command":
                // Takes the first public static method in the mod's assembly whose Command
                // attribute name equals the word and calls it with no arguments.
                var command = Module.GetType().Assembly.GetTypes()
                    .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .FirstOrDefault(method => method.GetCustomAttribute<CommandAttribute>()?.Name == w[1]);
                (command ?? throw new ArgumentException("no such command")).Invoke(null, null);
                break;
            case "die":
                Player.Dead = true;
                Level.Session.DeathsInCurrentLevel++;
                Everest.Events.Player.OnDie?.Invoke(Player);
                break;
            case "flag":
                Level.Session.Flags.Add(w[1]);
                break;
            case "unflag":
                Level.Session.Flags.Remove(w[1]);
                break;
            case "counter":
                var value = int.Parse(w[2]);
                // The value is parsed first, so a bad number changes nothing; an unknown key adds
                // a new counter.
                var counter = Level.Session.Counters.Find(c => c.Key == w[1]);
                if (counter == null) {
                    Level.Session.Counters.Add(counter = new Session.Counter { Key = w[1] });
                }
                counter.Value = value;
                break;
            case "slider":
                Level.Session.Sliders[w[1]] = new Session.Slider { Value = float.Parse(w[2], CultureInfo.InvariantCulture) };
                break;
            case "set":
                Set(w[1], w[2]);
                break;
            default:
                Console.WriteLine($"Unknown line '{string.Join(' ', w)}': see README.md for the lines.");
                break;
        }
    }

    /// <summary>Sets a setting as the mod options menu does: hidden ones are not there, ranges hold.</summary>
    private static void Set(string name, string text) {
        var property = typeof(CameraSimSettings).GetProperty(name);
        if (property == null || property.IsDefined(typeof(SettingIgnoreAttribute))) {
            throw new ArgumentException($"the menu has no setting {name}");
        }
        var type = property.PropertyType;
        var value = type == typeof(ButtonBinding) ? new ButtonBinding(0, Enum.Parse<Keys>(text, true))
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        var range = property.GetCustomAttribute<SettingRangeAttribute>();
        // The range check unboxes the value as an int, so it applies to int settings that carry a
        // SettingRange.
        if (range != null && ((int) value < range.Min || (int) value > range.Max)) {
            throw new ArgumentException($"{name} is from {range.Min} to {range.Max}");
        }
        property.SetValue(Module._Settings, value);
    }
}
