using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HoverHauler;

/// <summary>
/// Stops the Hauler and Scout from losing their battery bars, so they never catch fire or explode.
/// Their durability is their battery bars: when it runs out they catch fire and then blow up.
/// Crashes and enemies take bars away, charging adds them back.
/// No bars lost means it can't start burning, so it can't blow up.
/// On by default; turn off in the config file. Host setting.
/// </summary>
static class Indestructible
{
    internal static bool Enabled = true;

    // Restores the battery if the game knocked a bar off, rather than stopping the knock itself.
    private static readonly Dictionary<int, float> Kept = new();
    /// <summary>
    /// Caches each vehicle's battery lookup by instance ID, a missing one included, so GetComponent
    /// runs once per vehicle.
    /// </summary>
    private static readonly Dictionary<int, ItemBattery> Batteries = new();
    private static bool _logged;

    private static bool Applies(ItemVehicle vehicle) => Enabled && Hover.IsHaulerOrScout(vehicle);

    /// <summary>Puts the battery back to what it was, if the game knocked a bar off.</summary>
    private static void Guard(ItemVehicle vehicle)
    {
        int id = vehicle.GetInstanceID();
        if (!Batteries.TryGetValue(id, out var battery))
        {
            battery = vehicle.GetComponent<ItemBattery>();
            Batteries[id] = battery;
        }
        // Unity's bool test also treats a destroyed component as missing.
        if (!battery)
            return;

        // Only a drop is undone. The first call for a vehicle has nothing kept yet, so it just
        // records the current level.
        if (Kept.TryGetValue(id, out float kept) && battery.batteryLife < kept)
        {
            battery.batteryLife = kept;
            // Logs once per session, not once per vehicle or hit.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo($"[Indestructible] Blocked damage to {vehicle.name}.");
            }
            // Kept is left as it was, so the restored level stays the reference.
            return;
        }

        Kept[id] = battery.batteryLife;   // anything that isn't a loss, charging included, is the new level
    }

    [HarmonyPatch(typeof(ItemVehicle), "ApplyEnemyHitDurabilityLoss")]
    internal static class EnemyHitPatch
    {
        // Skips the game's enemy damage for the Hauler and Scout.
        private static bool Prefix(ItemVehicle __instance)
        {
            // Returning false skips the game's method. On an exception the game's damage runs as
            // normal.
            try { return !Applies(__instance); }
            catch (Exception e) { Suppressed.Report("ItemVehicle.ApplyEnemyHitDurabilityLoss (indestructible)", e); return true; }
        }
    }

    // Damage from crashes and impacts.
    [HarmonyPatch(typeof(ItemVehicle), "UpdateImpactDetection")]
    internal static class ImpactPatch
    {
        /// <summary>
        /// Runs after the game's impact code, so a bar lost there is put back in the same frame.
        /// </summary>
        private static void Postfix(ItemVehicle __instance)
        {
            try { if (Applies(__instance)) Guard(__instance); }
            catch (Exception e) { Suppressed.Report("ItemVehicle.UpdateImpactDetection (indestructible)", e); }
        }
    }

    // Anything else that drains the battery between frames.
    [HarmonyPatch(typeof(ItemVehicle), "Update")]
    internal static class UpdatePatch
    {
        private static void Postfix(ItemVehicle __instance)
        {
            try { if (Applies(__instance)) Guard(__instance); }
            catch (Exception e) { Suppressed.Report("ItemVehicle.Update (indestructible)", e); }
        }
    }
}
