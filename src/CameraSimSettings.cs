/*
 * Holds the mod's menu settings: the on/off switch, the session toggle key (F8 by default), the
 * maximum run length, and how many run files to keep. The recorder reads MaxSessionLength as
 * seconds times 60 to get its frame cap. KeepRuns applies only when options.json is absent.
 */
using Celeste;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CameraSim;

/// <summary>
/// Values are seconds, for example FiveMinutes = 300 gives an 18000-frame cap.
/// </summary>
public enum SessionLength {
    TenSeconds = 10,
    TwentySeconds = 20,
    ThirtySeconds = 30,
    FortySeconds = 40,
    FiftySeconds = 50,
    OneMinute = 60,
    TwoMinutes = 120,
    ThreeMinutes = 180,
    FourMinutes = 240,
    FiveMinutes = 300,
    SixMinutes = 360,
    SevenMinutes = 420,
    EightMinutes = 480,
    NineMinutes = 540,
    TenMinutes = 600,
    ElevenMinutes = 660,
    TwelveMinutes = 720,
    ThirteenMinutes = 780,
    FourteenMinutes = 840,
    FifteenMinutes = 900,
    SixteenMinutes = 960,
    SeventeenMinutes = 1020,
    EighteenMinutes = 1080,
    NineteenMinutes = 1140,
    TwentyMinutes = 1200,
    TwentyOneMinutes = 1260,
    TwentyTwoMinutes = 1320,
    TwentyThreeMinutes = 1380,
    TwentyFourMinutes = 1440,
    TwentyFiveMinutes = 1500,
    TwentySixMinutes = 1560,
    TwentySevenMinutes = 1620,
    TwentyEightMinutes = 1680,
    TwentyNineMinutes = 1740,
    ThirtyMinutes = 1800
}

public sealed class CameraSimSettings : EverestModuleSettings {
    [SettingName("CAMERASIM_ENABLED")]
    public bool Enabled { get; set; } = true;

    [SettingName("CAMERASIM_SESSION_KEY")]
    [DefaultButtonBinding(0, Keys.F8)]
    public ButtonBinding SessionToggleKey { get; set; } = new ButtonBinding(0, Keys.F8);

    [SettingName("CAMERASIM_MAX_SESSION_LENGTH")]
    public SessionLength MaxSessionLength { get; set; } = SessionLength.ThreeMinutes;

    /// <summary>
    /// Hidden from the menu by SettingIgnore.
    /// </summary>
    [SettingIgnore]
    public int MaxFramesPerRun { get; set; } = 36000;

    /// <summary>
    /// The 1..100 range matches the clamp applied to MaxRecordings from options.json.
    /// </summary>
    [SettingName("CAMERASIM_KEEP_RUNS")]
    [SettingRange(1, 100)]
    public int KeepRuns { get; set; } = 5;
}
