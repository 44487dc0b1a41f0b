/*
 * Reads each config entry once at startup into static settings on Hover, Indestructible and Boost,
 * then applies every Harmony patch class separately and logs a one-line summary. Logging is set up
 * before any patching, so failures found during patching can be reported. After loading, the
 * component's per-frame Update passes control to Hover.LocalDriverUpdate.
 */
using BepInEx;
// ManualLogSource lives in BepInEx.Logging, not in BepInEx itself.
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace HoverHauler;

[BepInPlugin(GUID, "Hover Hauler", "1.0.3")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "brineno.repo.hoverhauler";
    internal static ManualLogSource Log;

    private void Awake()
    {
        // Assigned first because the patch loop below and Suppressed.Report both write through
        // Plugin.Log.
        Log = Logger;

        // Only the current Value is copied into a static field and the binding is discarded, so
        // edits made while the game runs don't reach the patches until restart.
        Hover.HoverHauler = Config.Bind("Vehicles", "Hauler", true,
            "The Hauler hovers. Restart the game after changing.").Value;
        Hover.HoverScout = Config.Bind("Vehicles", "Scout", true,
            "The Scout (small Hauler) hovers. Restart the game after changing.").Value;
        Indestructible.Enabled = Config.Bind("Vehicles", "Indestructible", true,
            "The Hauler and Scout never lose battery bars (their durability) from crashes or enemies, so they can't catch fire or explode. Charging still works. Host setting. Restart the game after changing.").Value;
        Boost.OnlyWithSprint = Config.Bind("Vehicles", "BoostOnlyWithSprint", true,
            "The Hauler and Scout only boost and drift while the driver holds Sprint (whatever key it's bound to): hyper speed (the extra speed that builds after top speed), the ramp boost, drifting, drift boosts and boost pads. Without Sprint they drive at their normal top speed and left/right just steer. Off = the game's normal boosting. Host setting. Restart the game after changing.").Value;

        // With the defaults a vehicle starts at 0.5 m, within the 0.25 to 4.0 m range.
        Hover.DefaultHeight = Config.Bind("Hover", "DefaultHeight", 0.5f,
            "Height (metres) above the floor the vehicle hovers at when you get in. Host setting.").Value;
        Hover.MinHeight = Config.Bind("Hover", "MinHeight", 0.25f,
            "Lowest hover height (metres) when holding Crouch. Host setting.").Value;
        Hover.MaxHeight = Config.Bind("Hover", "MaxHeight", 4.0f,
            "Highest hover height (metres) when holding Jump. It also never rises into a ceiling. Host setting.").Value;
        Hover.ClimbSpeed = Config.Bind("Hover", "ClimbSpeed", 2.0f,
            "How fast (metres per second) Jump and Crouch change the height. Host setting.").Value;

        // Each patch goes in on its own so one that fails can't keep the rest from loading.
        var harmony = new Harmony(GUID);
        // These counts feed only the summary log line.
        int patched = 0;
        int failed = 0;
        foreach (var patchClass in new[]
        {
            typeof(Hover.GroundCheckPatch),
            typeof(Hover.FixedUpdatePatch),
            typeof(Indestructible.EnemyHitPatch),
            typeof(Indestructible.ImpactPatch),
            typeof(Indestructible.UpdatePatch),
            typeof(Boost.FixedUpdatePatch),
            typeof(Boost.RampBoostPatch),
            typeof(Boost.DriftBoostPatch),
            typeof(Boost.DriftPatch),
        })
        {
            try
            {
                // CreateClassProcessor reads the class's HarmonyPatch attribute to find its target
                // method; if that method can't be patched it throws here, and the catch lets the
                // remaining classes still load.
                harmony.CreateClassProcessor(patchClass).Patch();
                patched++;
            }
            catch (Exception e)
            {
                failed++;
                // With nine classes and one failing, the summary then reads 8 applied, 1 failed.
                Log.LogError($"Could not apply {patchClass.Name}: {e.Message}");
            }
        }
        Log.LogInfo($"Hover Hauler loaded: {patched} patches applied, {failed} failed " +
                    $"(Hauler {(Hover.HoverHauler ? "on" : "off")}, Scout {(Hover.HoverScout ? "on" : "off")}, " +
                    $"indestructible {(Indestructible.Enabled ? "on" : "off")}, " +
                    $"boost only with Sprint {(Boost.OnlyWithSprint ? "on" : "off")}).");
    }

    private void Update() => Hover.LocalDriverUpdate();
}
