// A plain stand-in for the game's engine: only the members that the mod and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

public class Engine {
    public static Engine Instance { get; set; }
    public static Scene Scene { get; set; }
    /// <summary>
    /// DeltaTime is fixed at 1/60 in this stub, unlike Monocle, where the engine sets it each
    /// update from elapsed time scaled by TimeRate.
    /// </summary>
    public static float DeltaTime { get; } = 1f / 60f;
    public GameWindow Window { get; } = new();

    /// <summary>The window stand-in shows each change of its title on the console.</summary>
    public sealed class GameWindow {
        private string title;

        public string Title {
            get => title;
            set {
                if (value != title) {
                    Console.WriteLine($"Window title: {value}");
                }
                title = value;
            }
        }
    }
}

/// <summary>The keys that the host pressed for the current update.</summary>
public static class MInput {
    public static readonly HashSet<Keys> PressedKeys = new();
}

public class Scene {
    public Tracker Tracker { get; } = new();

    /// <summary>
    /// The entity is registered at once, unlike in Monocle, which queues added entities until the
    /// scene next updates its lists.
    /// </summary>
    public void Add(Entity entity) {
        entity.Scene = this;
        Tracker.Entities.Add(entity);
    }
}

public class Tracker {
    public List<Entity> Entities { get; } = new();

    public T GetEntity<T>() where T : Entity => Entities.OfType<T>().FirstOrDefault();
}

public class Entity {
    public Scene Scene { get; set; }
    public Vector2 Position;
    public Hitbox Collider = new(0, 0, 0, 0);

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Left => X + Collider.Position.X;
    public float Right => Left + Collider.Width;
    public float Top => Y + Collider.Position.Y;
    public float Bottom => Top + Collider.Height;
    public float CenterX => Left + Collider.Width / 2;
    public float CenterY => Top + Collider.Height / 2;
}

public class Hitbox {
    public Hitbox(float width, float height, float x, float y) {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }

    public Vector2 Position;
    public float Width;
    public float Height;
}

public class StateMachine {
    public int State;
}

public class Camera {
    public Vector2 Position;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute : Attribute {
    public CommandAttribute(string name, string help) => Name = name;
    public string Name { get; }
}
