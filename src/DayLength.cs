using HarmonyLib;

namespace TimeControl;

/// <summary>
/// Computes and pushes the effective day-length multiplier into Valheim's
/// EnvMan. We only need to scale m_dayLengthSec; the game's day-fraction
/// arithmetic does the rest.
/// </summary>
public static class DayLength
{
    // Cached on first apply so we never read our own modified value and compound
    // the multiplier on each apply.
    private static long _vanillaBaseSec = -1;

    /// <summary>True once EnvMan.Awake has captured the game's vanilla day length.</summary>
    public static bool HasBase => _vanillaBaseSec > 0;

    /// <summary>
    /// The game's own day length in seconds, i.e. before our multiplier.
    /// </summary>
    public static long VanillaBaseSec => _vanillaBaseSec;

    // Runs right after Valheim's own EnvMan.Awake has set m_dayLengthSec to its vanilla
    // value, so we layer the multiplier on top.
    [HarmonyPatch(typeof(EnvMan), "Awake")]
    private static class EnvManAwakePatch
    {
        /// <summary>
        /// Postfix, so m_dayLengthSec already holds the game's value when the base is captured.
        /// </summary>
        private static void Postfix() => ApplyEffectiveMultiplier();
    }

    /// <summary>
    /// Called from the Awake postfix and from the setting and sync handlers. It does nothing until
    /// EnvMan exists.
    /// </summary>
    public static void ApplyEffectiveMultiplier()
    {
        try
        {
            EnvMan? env = EnvMan.instance;
            if (env == null) return;

            // One-time cache of vanilla before we ever stomp it.
            if (_vanillaBaseSec < 0)
            {
                // Captured once per process. Every later apply scales from this value, never from
                // the already-multiplied one.
                _vanillaBaseSec = env.m_dayLengthSec;
            }

            float mult = TimeControlConfig.EffectiveMultiplier;
            // The result truncates toward zero: a base of 1200 × 4 gives 4800, and 1200 × 0.3333
            // gives 399.96, stored as 399.
            long effective = (long)(_vanillaBaseSec * mult);
            // Sanity floor: never let the day length hit 0 (would break GetDayFraction's
            // modulo math and freeze the game on a div-by-zero).
            if (effective < 1) effective = 1;

            // Skips the write and the log line when repeated applies produce the same length.
            if (env.m_dayLengthSec != effective)
            {
                env.m_dayLengthSec = effective;
                TimeControlConfig.Log?.LogInfo(
                    $"[TimeControl] Day length set to {effective}s " +
                    $"(vanilla base {_vanillaBaseSec}s x {mult:0.###}).");
            }
        }
        catch (System.Exception ex)
        {
            // Swallowed so a failure inside a SettingChanged handler or the Awake postfix does not
            // propagate into the caller.
            TimeControlConfig.Log?.LogError($"[TimeControl] ApplyEffectiveMultiplier failed: {ex}");
        }
    }
}
