/*
 * Checks what loading the plug-in sets up and what follows from its settings. That covers the load
 * log and patch count, the settings file's layout, and the patcher's handling of a patch class
 * whose target is missing. It also covers the day length computed from the game's base length and
 * the multiplier, and the time-of-day label drawn with its shadow, colour and font.
 */
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TimeControl.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadingBindsTheSettingsAppliesEveryPatchAndLogsIt()
    {
        // All 13 patch classes apply; a skipped one would be named in this line, as the patcher
        // scenario below shows.
        Assert.Contains("patches: 13 applied, 0 skipped.", LoadLog);
        Assert.Contains("[TimeControl] v1.3.0 loaded. DayLengthMultiplier=4 ", LoadLog);
        Assert.DoesNotContain("TalnoNex is loaded", LoadLog);
    }

    [Fact]
    public void TheSettingsFileHoldsEveryEntryUnderItsSection()
    {
        string text = File.ReadAllText(ConfigPath);
        // The pattern keeps section headers and key = value lines in file order and drops the ##
        // descriptions and blank lines. TextColorHex is empty by default.
        string[] keys = Regex.Matches(text, @"^\[.+\]$|^\w+ = .*$", RegexOptions.Multiline).Select(m => m.Value).ToArray();
        Assert.Equal(new[]
        {
            "[General]", "DayLengthMultiplier = 4", "ShowClock = True",
            "[Clock Appearance]", "TextColor = White", "TextColorHex = ", "FontSize = 16", "FontStyle = Bold", "Font = Default",
            "[Inactivity Pause]", "InactivityPause = True", "IdleTimeoutMinutes = 5", "ActivitySignal = Actions", "LogActivityDiagnostics = False",
        }, keys);
        Assert.Contains("## Multiplier applied to the in-game day/night cycle length.", text);
    }

    public static class PatchTargets
    {
        /// <summary>
        /// NoInlining keeps calls going through the method body, so Harmony's postfix can change
        /// the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Answer() => 1;
    }

    [HarmonyPatch(typeof(PatchTargets), nameof(PatchTargets.Answer))]
    private static class AnswerPatch
    {
        private static void Postfix(ref int __result) => __result = 42;
    }

    /// <summary>
    /// EnvMan is expected to have no method of this name, which gives the patcher a class whose
    /// target cannot be found.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "RemovedByAGameUpdate")]
    private static class MissingTargetPatch
    {
        private static void Postfix() { }
    }

    [Fact]
    public void APatchClassWhoseTargetIsMissingIsSkippedWhileTheRestApply()
    {
        // Scanning the test assembly finds exactly these two patch classes. One applies, turning 1
        // into 42; the other is skipped and named without stopping the rest.
        ResilientPatcher.ApplyAll(new Harmony("tests.patcher"), typeof(LoadTests).Assembly, new ManualLogSource("Test"));
        Assert.Equal(42, PatchTargets.Answer());
        Assert.Contains("SKIP patch class MissingTargetPatch", Log);
        Assert.Contains("patches: 1 applied, 1 skipped (MissingTargetPatch)", Log);
    }

    [Fact]
    public void TheDayLastsTheGamesOwnLengthTimesTheMultiplier()
    {
        Start(server: true);
        // The game's base day is 1800 seconds, so the default multiplier 4 gives 7200 and a
        // multiplier of 2 gives 3600.
        Assert.Equal(7200, EnvMan.instance.m_dayLengthSec);
        TimeControlConfig.DayLengthMultiplier.Value = 2f;
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("Day length set to 3600s (vanilla base 1800s x 2)", Log);
    }

    [Fact]
    public void TheDayLengthNeverCompoundsAndStaysWithinTheBounds()
    {
        Start(server: true);
        // Applying twice still yields 7200, because each application starts from the base 1800
        // rather than the current length.
        DayLength.ApplyEffectiveMultiplier();
        DayLength.ApplyEffectiveMultiplier();
        Assert.Equal(7200, EnvMan.instance.m_dayLengthSec);
        // 500 is held to 100, giving 1800 × 100 = 180000.
        TimeControlConfig.DayLengthMultiplier.Value = 500f;
        Assert.Equal(180000, EnvMan.instance.m_dayLengthSec);
        try
        {
            // ServerMultiplier is set directly here as if received from a server, and it is
            // clamped the same way: 0.01 gives 180, 1000 gives 180000. The finally block puts back
            // -1, the value the other scenarios start from.
            TimeControlConfig.ServerMultiplier = 0.01f;
            DayLength.ApplyEffectiveMultiplier();
            Assert.Equal(180, EnvMan.instance.m_dayLengthSec);
            TimeControlConfig.ServerMultiplier = 1000f;
            DayLength.ApplyEffectiveMultiplier();
            Assert.Equal(180000, EnvMan.instance.m_dayLengthSec);
        }
        finally { TimeControlConfig.ServerMultiplier = -1f; }
    }

    [Fact]
    public void TheClockDrawsTheTimeOfDayAsAWordOverAShadow()
    {
        Start(server: true, player: true);
        // 3600 seconds is half of the 7200-second day, which falls in Midday.
        RunWorldTo(3600);
        var labels = Draw();
        Assert.Equal(2, labels.Count);
        Assert.All(labels, l => Assert.Equal("Midday", l.text));
        // The shadow is drawn first, in black at 0.6 alpha, one pixel right and down of the label.
        // The label sits at 810 = (1920 − 300) / 2, which centres the 300-wide label on the
        // 1920-wide screen.
        Assert.Equal((811f, 13f), (labels[0].rect.x, labels[0].rect.y));
        Assert.Equal(new Color(0f, 0f, 0f, 0.6f), labels[0].color);
        Assert.Equal((810f, 12f, 300f, 30f), (labels[1].rect.x, labels[1].rect.y, labels[1].rect.width, labels[1].rect.height));
        Assert.Equal(Color.white, labels[1].color);
        GUIStyle style = labels[1].style;
        Assert.Equal((TextAnchor.MiddleCenter, 16, FontStyle.Bold, null), (style.alignment, style.fontSize, style.fontStyle, style.font));
    }

    [Fact]
    public void EachWordHoldsUpToItsBoundary()
    {
        Start(server: true, player: true);
        (double, string)[] expected =
        {
            (0, "Midnight"), (215, "Midnight"), (217, "Night"), (1439, "Night"), (1441, "Dawn"), (2159, "Dawn"),
            (2161, "Morning"), (3241, "Midday"), (3961, "Afternoon"), (5041, "Dusk"), (5761, "Night"),
            (6983, "Night"), (6985, "Midnight"), (7201, "Midnight"), (7417, "Night"),
        };
        // With a 7200-second day the words change at 216, 1440, 2160, 3240, 3960, 5040, 5760 and
        // 6984 seconds, and each sample sits within a second of one of these. 7201 and 7417 check
        // that the next day wraps to 1 and 217.
        foreach ((double seconds, string word) in expected)
        {
            RunWorldTo(seconds);
            Assert.Equal((seconds, word), (seconds, Draw()[1].text));
        }
    }

    [Fact]
    public void TheClockTakesAValidHexOverTheColourAndFollowsItsSettings()
    {
        Start(server: true, player: true);
        TimeControlConfig.ClockColor.Value = ClockTextColor.Red;
        // The padded hex is trimmed and wins over the Red colour setting; 0x88 is 136, hence the
        // green channel 136/255.
        TimeControlConfig.ClockColorHex.Value = " #FF8800 ";
        TimeControlConfig.ClockFontSize.Value = 24;
        TimeControlConfig.ClockFontStyle.Value = FontStyle.Italic;
        TimeControlConfig.ClockFont.Value = "Arial";
        GUI.DrawnLabel label = Draw()[1];
        Assert.Equal(new Color(1f, 136 / 255f, 0f), label.color);
        Assert.Equal((24, FontStyle.Italic, "Arial"), (label.style.fontSize, label.style.fontStyle, label.style.font.name));

        // Each of these fails as a hex colour, so the label falls back to the Red setting.
        foreach (string bad in new[] { "FF8800", "#FF880", "#GG8800", "orange" })
        {
            TimeControlConfig.ClockColorHex.Value = bad;
            Assert.Equal(Color.red, Draw()[1].color);
        }

        // With ShowClock off neither the label nor its shadow is drawn.
        TimeControlConfig.ShowClock.Value = false;
        Assert.Empty(Draw());
    }
}
