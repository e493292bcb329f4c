// A plain stand-in for the game's level, session and player: plain fields, no game logic.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Level : Scene {
    public enum CameraLockModes {
        None
    }

    public Session Session;
    public Vector2 LevelOffset;
    public Camera Camera = new();
    public Vector2 CameraOffset;
    public float Zoom = 1f;
    public CameraLockModes CameraLockMode;
    public float CameraUpwardMaxY;
    public bool Transitioning;
}

public class Session {
    public AreaKey Area;
    public string Level;
    public HashSet<string> Flags = new();
    public List<Counter> Counters = new();
    public Dictionary<string, Slider> Sliders = new();
    public int DeathsInCurrentLevel;

    public struct AreaKey {
        public string SID;
    }

    public class Counter {
        public string Key;
        public int Value;
    }

    public class Slider {
        public float Value;
    }
}

public class Player : Entity {
    public enum IntroTypes {
        Respawn
    }

    public Vector2 Speed;
    public StateMachine StateMachine = new();
    public int Dashes;
    public float Stamina;
    public bool Ducking;
    public bool InControl = true;
    public bool ForceCameraUpdate;
    public bool EnforceLevelBounds = true;
    public Vector2 CameraTarget;
    public Vector2 CameraAnchor;
    public Vector2 CameraAnchorLerp;
    public bool CameraAnchorIgnoreX;
    public bool CameraAnchorIgnoreY;
    public bool Dead;
    public Hitbox hurtbox = new(8, 10, -4, -12);

    /// <summary>
    /// This constructor takes no arguments and sets only the collider, unlike the game's Player,
    /// whose constructor takes a position and a sprite mode.
    /// </summary>
    public Player() {
        Collider = new Hitbox(8, 12, -4, -12);
    }

    /// <summary>The stand-in has no ground to stand on.</summary>
    public bool OnGround() => false;
}
