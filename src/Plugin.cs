/*
 * Reads the settings into the static fields of Hover and Indestructible once in Awake, so changes
 * take effect on the next start. Each Harmony patch class is then applied separately, and a count
 * of successes and failures is logged. Update forwards every frame to the driver input code.
 * Suppressed keeps an exception count per site, so a failing patch does not flood the log.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HoverHauler.V1_0_0
{
    [BepInPlugin(GUID, "Hover Hauler", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin ID and the Harmony instance ID.
        /// </summary>
        public const string GUID = "brineno.repo.hoverhauler";

        internal static ManualLogSource Log;

        private void Awake()
        {
            // Assigned first, since the rest of Awake and every patch log through it.
            Log = Logger;
            Hover.HoverHauler = Config.Bind("Vehicles", "Hauler", true, "The Hauler hovers. Restart the game after changing.").Value;
            Hover.HoverScout = Config.Bind("Vehicles", "Scout", true, "The Scout (small Hauler) hovers. Restart the game after changing.").Value;
            Indestructible.Enabled = Config.Bind("Vehicles", "Indestructible", true,
                "The Hauler and Scout never lose battery bars (their durability) from crashes or enemies, so they can't catch fire or explode. "
                + "Charging still works. Host setting. Restart the game after changing.").Value;
            Hover.DefaultHeight = Config.Bind("Hover", "DefaultHeight", 0.5f,
                "Height (metres) above the floor the vehicle hovers at when you get in. Host setting.").Value;
            Hover.MinHeight = Config.Bind("Hover", "MinHeight", 0.25f,
                "Lowest hover height (metres) when holding Crouch. Host setting.").Value;
            Hover.MaxHeight = Config.Bind("Hover", "MaxHeight", 4f,
                "Highest hover height (metres) when holding Jump. It also never rises into a ceiling. Host setting.").Value;
            Hover.ClimbSpeed = Config.Bind("Hover", "ClimbSpeed", 2f,
                "How fast (metres per second) Jump and Crouch change the height. Host setting.").Value;

            Harmony harmony = new Harmony(GUID);
            // Each patch class is applied on its own, so one that fails does not leave the rest unapplied.
            int ok = 0, failed = 0;
            foreach (Type t in new List<Type> {
                typeof(Hover.GroundCheckPatch), typeof(Hover.FixedUpdatePatch),
                typeof(Indestructible.EnemyHitPatch), typeof(Indestructible.ImpactPatch), typeof(Indestructible.UpdatePatch) })
            {
                // CreateClassProcessor reads the class's HarmonyPatch attribute and patches that
                // single target.
                try { harmony.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e) { failed++; Log.LogError("Could not apply " + t.Name + ": " + e.Message); }
            }
            Log.LogInfo(string.Format("Hover Hauler loaded: {0} patches applied, {1} failed (Hauler {2}, Scout {3}, indestructible {4}).",
                ok, failed, Hover.HoverHauler ? "on" : "off", Hover.HoverScout ? "on" : "off", Indestructible.Enabled ? "on" : "off"));
        }

        // The height commands are read on the driving client and applied by the master client, which runs the
        // vehicle simulation.
        private void Update() => Hover.LocalDriverUpdate();
    }

    // Exceptions in patches are logged the first time and then every thousandth time per site.
    internal static class Suppressed
    {
        internal static void Report(string site, Exception e)
        {
            // A new site starts at zero, because TryGetValue leaves n at its default.
            Counts.TryGetValue(site, out int n);
            Counts[site] = ++n;
            // Logs on the 1st, 1000th, 2000th and every later thousandth exception.
            if (n == 1 || n % 1000 == 0)
                Plugin.Log.LogWarning(string.Format("Suppressed exception in {0} ({1} so far): {2}: {3}", site, n, e.GetType().Name, e.Message));
        }
        /// <summary>
        /// Exception count per site, kept for the whole session.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
    }
}
