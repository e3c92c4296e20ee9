using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TimeControl
{
    // Apply every Harmony patch class independently so one whose target
    // methods changed signature in a Valheim update skips— the rest still load
    // (a single failed patch can no longer void the whole mod).
    //
    // This class deliberately references NO Valheim or game types: it lives in
    // its own file with only Harmony/BCL usings, so the install path survives
    // the version skew the helper exists to tolerate.
    internal static class ResilientPatcher
    {
        /// <summary>
        /// With a null harmony or assembly nothing is patched, and no summary is logged.
        /// </summary>
        internal static void ApplyAll(Harmony harmony, Assembly assembly, ManualLogSource log)
        {
            if (harmony == null || assembly == null)
            {
                return;
            }
            int applied = 0;
            int skipped = 0;
            List<string> skippedNames = null;
            // Each type is patched in its own try, so one failing class cannot stop the rest from
            // loading.
            foreach (Type t in AccessTools.GetTypesFromAssembly(assembly))
            {
                try
                {
                    List<MethodInfo> original = harmony.CreateClassProcessor(t).Patch();
                    // Types with no patch attributes yield no methods. They count as neither
                    // applied nor skipped.
                    if (original != null && original.Count > 0)
                    {
                        applied++;
                        log?.LogDebug(
                            $"[TimeControl] patched {t.Name} ({original.Count} method(s)).");
                    }
                }
                catch (Exception e)
                {
                    skipped++;
                    (skippedNames ?? (skippedNames = new List<string>())).Add(t.Name);
                    log?.LogWarning($"[TimeControl] SKIP patch class {t.Name}: {e.Message}");
                }
            }
            if (skipped == 0)
            {
                log?.LogInfo($"[TimeControl] patches: {applied} applied, 0 skipped.");
            }
            else
            {
                log?.LogWarning(
                    $"[TimeControl] patches: {applied} applied, {skipped} skipped ({string.Join(", ", skippedNames)}). " +
                    "A skipped patch usually means a Valheim update changed a hooked method; that feature is disabled but the mod is still running.");
            }
        }
    }
}
