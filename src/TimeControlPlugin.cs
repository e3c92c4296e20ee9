using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TimeControl;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(TalnoNexGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class TimeControlPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id.
    /// </summary>
    public const string PluginGuid = "jalvalix.time_control";
    public const string PluginName = "TimeControl";
    public const string PluginVersion = "1.3.0";

    /// <summary>
    /// Must match TalnoNex's own GUID, both for the soft dependency and the PluginInfos lookup.
    /// </summary>
    private const string TalnoNexGuid = "jalvalix.talnonex";

    private void Awake()
    {
        // Set before Bind and patching so later logging has a sink; every caller uses Log?., so
        // anything logged before this is silently dropped.
        TimeControlConfig.Log = Logger;
        TimeControlConfig.Bind(Config);

        // TalnoNex provides the same idle pause, so it takes over when present.
        TimeControlConfig.DeferToTalnoNex = Chainloader.PluginInfos.ContainsKey(TalnoNexGuid);
        if (TimeControlConfig.DeferToTalnoNex)
        {
            Logger.LogInfo("[TimeControl] TalnoNex is loaded; it owns the idle clock pause, so TimeControl's InactivityPause is inactive.");
        }

        // Runs after Bind because the EnvMan.Awake postfix reads DayLengthMultiplier through
        // EffectiveMultiplier, which would throw on an unbound entry.
        ResilientPatcher.ApplyAll(new Harmony(PluginGuid), Assembly.GetExecutingAssembly(), Logger);
        gameObject.AddComponent<ClockHud>();

        Logger.LogInfo(
            $"[TimeControl] v{PluginVersion} loaded. DayLengthMultiplier={TimeControlConfig.DayLengthMultiplier.Value:0.###} " +
            "(local config; server value takes over when connected to a server).");
    }
}
