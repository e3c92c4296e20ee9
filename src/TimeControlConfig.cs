/*
 * Holds the plugin's BepInEx config entries and the state other classes share through them: the
 * logger, the last multiplier pushed by a server, and the flag that turns off the idle pause. The
 * plugin's Awake sets Log, then calls Bind, which creates every entry. Until Bind runs, every
 * entry field is null, so no Value may be read before it. Day length comes from
 * EffectiveMultiplier, which DayLength reads on EnvMan.Awake and again whenever the local
 * multiplier changes.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace TimeControl;

public static class TimeControlConfig
{
    /// <summary>
    /// Nullable because callers write Log?.LogX, so a message sent before the plugin assigns it is
    /// dropped rather than throwing.
    /// </summary>
    public static ManualLogSource? Log;

    /// <summary>
    /// Read only through EffectiveMultiplier for day length, so a local value such as 4 counts only
    /// while ServerMultiplier is negative.
    /// </summary>
    public static ConfigEntry<float> DayLengthMultiplier = null!;
    /// <summary>
    /// Both bounds are used twice: by the config range, which limits what a user can set locally,
    /// and by the clamp in EffectiveMultiplier, which also limits a pushed server value.
    /// </summary>
    public const float MinMultiplier = 0.1f;
    public const float MaxMultiplier = 100f;

    /// <summary>
    /// These six entries have no SettingChanged handlers; ClockHud compares their values on every
    /// OnGUI call and restyles on the next frame after any of them changes.
    /// </summary>
    public static ConfigEntry<bool> ShowClock = null!;
    public static ConfigEntry<ClockTextColor> ClockColor = null!;
    /// <summary>
    /// Empty by default, so TextColor applies; a string that ColorUtility cannot parse also falls
    /// back to TextColor.
    /// </summary>
    public static ConfigEntry<string> ClockColorHex = null!;
    /// <summary>
    /// Besides the style's size, ClockHud passes this value as the size when it creates an OS font.
    /// </summary>
    public static ConfigEntry<int> ClockFontSize = null!;
    public static ConfigEntry<FontStyle> ClockFontStyle = null!;
    public static ConfigEntry<string> ClockFont = null!;

    /// <summary>1.3: when on, the world clock pauses while every connected player is idle.</summary>
    public static ConfigEntry<bool> InactivityPause = null!;
    public static ConfigEntry<int> IdleTimeoutMinutes = null!;
    public static ConfigEntry<ActivitySignal> ActivitySignalMode = null!;
    public static ConfigEntry<bool> LogActivityDiagnostics = null!;

    /// <summary>
    /// True when TalnoNex is installed, which owns the idle pause.
    /// </summary>
    public static bool DeferToTalnoNex;

    /// <summary>
    /// The first entry must stay equal to DefaultFontName, because ClockHud only compares the
    /// chosen name with that constant to decide on the built-in skin font.
    /// </summary>
    private static readonly string[] FontChoices =
    {
        "Default", "Arial", "Verdana", "Tahoma", "Georgia", "Times New Roman", "Courier New"
    };

    public const string DefaultFontName = "Default";

    /// <summary>
    /// Multiplier pushed by the server.
    /// -1 means "no server has spoken yet" (we're either in menus, in single player,
    /// or the server doesn't have TimeControl installed).
    /// </summary>
    public static float ServerMultiplier = -1f;

    public static void Bind(ConfigFile config)
    {
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so 0 or 500 typed into the
        // file becomes 0.1 or 100.
        DayLengthMultiplier = config.Bind(
            "General",
            "DayLengthMultiplier",
            4f,
            new ConfigDescription(
                $"Multiplier applied to the in-game day/night cycle length. 1.0 = vanilla (a full " +
                $"day is ~30 real minutes). 2.0 = days take twice as long; 4.0 = ~2 real hours per " +
                $"full day. Day and night both scale together (their ratio is fixed by Valheim and " +
                $"is preserved). When you join a server running TimeControl, the server's value is " +
                $"used instead of this one for that session, so everyone shares the same clock. A " +
                $"server admin who changes this while connected changes it on the server, for " +
                $"everyone. Range: {MinMultiplier} to {MaxMultiplier}.",
                new AcceptableValueRange<float>(MinMultiplier, MaxMultiplier)));

        // Order matters: the day length is reapplied before NetworkSync is told about the change.
        // While a server value is present, ApplyEffectiveMultiplier keeps using it, so a local
        // edit does not change this client's day length. With no EnvMan instance, the reapply
        // returns at once.
        DayLengthMultiplier.SettingChanged += (_, __) =>
        {
            DayLength.ApplyEffectiveMultiplier();
            NetworkSync.OnLocalMultiplierChanged();
        };

        ShowClock = config.Bind(
            "General",
            "ShowClock",
            true,
            "Show an on-screen clock in the top-center of the screen that displays the current " +
            "time of day as a word (Midnight, Night, Dawn, Morning, Midday, Afternoon, Dusk). " +
            "Display-only and per-client; does not affect the day/night cycle.");

        ClockColor = config.Bind(
            "Clock Appearance",
            "TextColor",
            ClockTextColor.White,
            "Color of the on-screen clock text. Ignored when TextColorHex below is set to a valid hex color.");

        ClockColorHex = config.Bind(
            "Clock Appearance",
            "TextColorHex",
            "",
            "Optional custom clock text color as a hex string (e.g. #FF8800). When set to a valid " +
            "value this overrides TextColor above. Leave blank to use the TextColor palette.");

        // AcceptableValueList accepts only these seven sizes, so any other number in the file is
        // replaced with an accepted value.
        ClockFontSize = config.Bind(
            "Clock Appearance",
            "FontSize",
            16,
            new ConfigDescription(
                "Font size of the on-screen clock text.",
                new AcceptableValueList<int>(12, 14, 16, 18, 20, 24, 28)));

        ClockFontStyle = config.Bind(
            "Clock Appearance",
            "FontStyle",
            FontStyle.Bold,
            "Style of the on-screen clock text: Normal, Bold, Italic, or BoldAndItalic.");

        // A name not in FontChoices is rejected by the value list, and a listed font that is
        // missing from the machine makes ClockHud log a warning and use the skin font.
        ClockFont = config.Bind(
            "Clock Appearance",
            "Font",
            DefaultFontName,
            new ConfigDescription(
                "Font family for the on-screen clock. \"Default\" uses the built-in game UI font. " +
                "The other entries are common fonts that exist on most systems; if a chosen font is " +
                "not installed on your machine, the clock falls back to the default font.",
                new AcceptableValueList<string>(FontChoices)));

        // ---- Inactivity pause (1.3) ----
        // One active player keeps time running, so you only lose time with nobody around: strictly
        // better than vanilla, which lets time run whenever any client is online.

        InactivityPause = config.Bind(
            "Inactivity Pause",
            "InactivityPause",
            true,
            "Pause the world clock while EVERY connected player is idle, so staying logged in without playing " +
            "cannot advance days (e.g. boss unlock timers). One active player keeps time running. Vanilla already " +
            "pauses when nobody is connected; this extends that to 'nobody is doing anything'. NOTE: this pauses " +
            "ALL world time - day/night, crops, beehives - the same state an empty server sits in. Takes effect on " +
            "the server (or the host in solo/listen play). Has no effect when TalnoNex is installed, " +
            "because that mod provides the same pause (its FreezeTimeWhenIdle setting).");

        // Limited to between 1 minute and 1440 minutes, which is one full real day.
        IdleTimeoutMinutes = config.Bind(
            "Inactivity Pause",
            "IdleTimeoutMinutes",
            5,
            new ConfigDescription(
                "How long a player must go without any activity before they stop counting as active. This is the " +
                "amount of world time each activity buys, so a player who acts sporadically keeps the clock running.",
                new AcceptableValueRange<int>(1, 60 * 24)));

        // Defaults to Actions, the mode the description says a mouse jiggler alone cannot satisfy.
        ActivitySignalMode = config.Bind(
            "Inactivity Pause",
            "ActivitySignal",
            ActivitySignal.Actions,
            "How activity is measured. Actions = server-observed in-game actions (building, mining, fighting, " +
            "cooking, container use), crafting at a workbench, forge or other crafting station (reported by the " +
            "client), plus deliberate movement - a position change counts only if the player also commanded " +
            "movement (walking, pressing autorun, or steering a ship) within IdleTimeoutMinutes, so sliding down a " +
            "slope, knockback, a drifting ship or a mouse jiggler do not by themselves keep time running. Input = " +
            "device input reported by each client, which a jiggler or autoclicker defeats. Both = either one " +
            "counts, which inherits Input's weakness.");

        // Only the periodic report depends on this flag; the description says freeze and resume
        // transitions are always logged.
        LogActivityDiagnostics = config.Bind(
            "Inactivity Pause",
            "LogActivityDiagnostics",
            false,
            "Log player activity to this machine's own log every 30 seconds (freeze/resume transitions are always " +
            "logged). On a server it lists each player's activity state and the routed RPCs seen from them; on a " +
            "client it breaks your own device input down by device. Per-machine.");
    }

    /// <summary>
    /// The multiplier the game should currently use, given local config and any
    /// server value. Server wins when present (this client is talking to a server
    /// that has TimeControl); otherwise we fall back to the local config. Clamped so
    /// a server can't push 999x or 0x and lock the game.
    /// </summary>
    public static float EffectiveMultiplier => Mathf.Clamp(
        ServerMultiplier >= 0f ? ServerMultiplier : DayLengthMultiplier.Value,
        MinMultiplier, MaxMultiplier);
}
