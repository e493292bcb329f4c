// A plain stand-in for the game's mod loader: only the members that the mod and the example call.
using System;
using System.IO;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod;

public abstract class EverestModule {
    public abstract Type SettingsType { get; }
    public EverestModuleSettings _Settings { get; set; }
    public abstract void Load();
    public abstract void Unload();
}

public class EverestModuleSettings {
}

public static class Everest {
    /// <summary>The game folder: the working directory unless a caller sets it.</summary>
    public static string PathGame = Directory.GetCurrentDirectory();

    /// <summary>Each event is a public delegate, so the host can raise it.</summary>
    public static class Events {
        public static class Level {
            public static Action<Celeste.Level> OnAfterUpdate;
            public static Action<Celeste.Level, Celeste.Player.IntroTypes, bool> OnLoadLevel;
        }

        public static class Player {
            public static Action<Celeste.Player> OnDie;
            public static Action<Celeste.Player> OnSpawn;
        }
    }
}

public enum LogLevel {
    Info,
    Warn
}

public static class Logger {
    public static void Log(LogLevel level, string tag, string message) {
        Console.WriteLine($"({level}) [{tag}] {message}");
    }
}

public sealed class SettingNameAttribute : Attribute {
    public SettingNameAttribute(string name) => Name = name;
    public string Name { get; }
}

public sealed class SettingIgnoreAttribute : Attribute {
}

public sealed class SettingRangeAttribute : Attribute {
    public SettingRangeAttribute(int min, int max) => (Min, Max) = (min, max);
    public int Min { get; }
    public int Max { get; }
}

public sealed class DefaultButtonBindingAttribute : Attribute {
    public DefaultButtonBindingAttribute(Buttons buttons, Keys key) {
    }
}

public sealed class ButtonBinding {
    private readonly Keys[] keys;

    public ButtonBinding(Buttons buttons, params Keys[] keys) => this.keys = keys;

    /// <summary>True during the one update in which the host pressed one of its keys.</summary>
    public bool Pressed => Array.Exists(keys, MInput.PressedKeys.Contains);
}
