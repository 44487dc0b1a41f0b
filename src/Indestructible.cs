/*
 * Stops the battery life of the Hauler and the Scout from falling while the Indestructible setting
 * is on. Enemy-hit loss is skipped before the game's method runs. For impacts and everything else,
 * Guard runs after UpdateImpactDetection and after Update and compares the battery with the level
 * it last recorded. A drop is written back to that level, and a rise becomes the new level, so
 * charging is kept.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HoverHauler.V1_0_0
{
    /// <summary>
    /// The Hauler and the Scout never lose battery bars. Enemy hit durability loss is skipped outright. After
    /// impact detection and after each Update, a drop in battery life is undone to the last level seen.
    /// </summary>
    internal static class Indestructible
    {
        // The battery-life floor each vehicle is restored to, per instance.
        private static readonly Dictionary<int, float> Kept = new Dictionary<int, float>();
        /// <summary>
        /// Battery component per instance, looked up once; a missing one is cached too, and Guard
        /// then does nothing.
        /// </summary>
        private static readonly Dictionary<int, ItemBattery> Batteries = new Dictionary<int, ItemBattery>();

        /// <summary>
        /// Set from config in Plugin.Awake.
        /// </summary>
        internal static bool Enabled = true;
        private static bool _logged;

        private static bool Applies(ItemVehicle vehicle) => Enabled && Hover.IsHaulerOrScout(vehicle);

        // Undo any loss since the last call; otherwise remember the current level, so charging is kept.
        private static void Guard(ItemVehicle vehicle)
        {
            int key = vehicle.GetInstanceID();
            if (!Batteries.TryGetValue(key, out ItemBattery battery))
            {
                battery = vehicle.GetComponent<ItemBattery>();
                Batteries[key] = battery;
            }
            if (!battery) return;

            // With a floor of 3, a reading of 2 is set back to 3 and the floor stays 3; a reading
            // of 4 becomes the new floor.
            if (Kept.TryGetValue(key, out float floor) && battery.batteryLife < floor)
            {
                battery.batteryLife = floor;
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo("[Indestructible] Blocked damage to " + vehicle.name + ".");
                }
            }
            else Kept[key] = battery.batteryLife;
        }

        // Damage from enemy hits is skipped for the guarded vehicles.
        [HarmonyPatch(typeof(ItemVehicle), "ApplyEnemyHitDurabilityLoss")]
        internal static class EnemyHitPatch
        {
            private static bool Prefix(ItemVehicle __instance)
            {
                // Returning false skips the game's method; after an exception the game's method
                // runs as usual.
                try { return !Applies(__instance); }
                catch (Exception e) { Suppressed.Report("ItemVehicle.ApplyEnemyHitDurabilityLoss (indestructible)", e); return true; }
            }
        }

        // Damage from impacts is undone right after it is detected.
        [HarmonyPatch(typeof(ItemVehicle), "UpdateImpactDetection")]
        internal static class ImpactPatch
        {
            private static void Postfix(ItemVehicle __instance)
            {
                try { if (Applies(__instance)) Guard(__instance); }
                catch (Exception e) { Suppressed.Report("ItemVehicle.UpdateImpactDetection (indestructible)", e); }
            }
        }

        // Any other loss is undone after each Update.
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
}
