/*
 * Withholds boost on the hauler and scout unless the driver is sprinting, through Harmony patches
 * on ItemVehicle. Allowed makes the decision, and Hold zeroes the boost fields around each physics
 * step. The ramp, drift and drift-boost methods are skipped by prefixes that return false. The
 * private fields are reached through accessors that are resolved by name on first use and then
 * cached. Every patch catches its exceptions and reports them; where a patch must return a value,
 * it returns true, so the game's own method still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace HoverHauler
{
    // Makes the boost on the semiscooters only come from holding Sprint.
    internal static class Boost
    {
        /// <summary>
        /// When this is false, Allowed returns true for every vehicle, which turns off every patch
        /// in this class.
        /// </summary>
        internal static bool OnlyWithSprint = true;

        // Drops the boost every physics step unless the driver is
        // sprinting. Postfix too, so nothing left over is carried around.
        [HarmonyPatch(typeof(ItemVehicle), "FixedUpdate")]
        internal static class FixedUpdatePatch
        {
            /// <summary>
            /// Hold runs before the game's step, so that step cannot use boost left from earlier,
            /// and again after it, so whatever the step added is cleared.
            /// </summary>
            private static void Prefix(ItemVehicle __instance) { try { Hold(__instance); } catch (System.Exception e) { Suppressed.Report("ItemVehicle.FixedUpdate (boost)", e); } }
            private static void Postfix(ItemVehicle __instance) { try { Hold(__instance); } catch (System.Exception e) { Suppressed.Report("ItemVehicle.FixedUpdate (boost)", e); } }
        }

        [HarmonyPatch(typeof(ItemVehicle), "ApplyRampBoost")]
        internal static class RampBoostPatch
        {
            /// <summary>
            /// A false return from a Harmony prefix skips the game's ApplyRampBoost.
            /// </summary>
            private static bool Prefix(ItemVehicle __instance) { try { return Allowed(__instance); } catch (System.Exception e) { Suppressed.Report("ItemVehicle.ApplyRampBoost", e); return true; } }
        }

        [HarmonyPatch(typeof(ItemVehicle), "ApplyVehicleDrift")]
        internal static class DriftPatch
        {
            private static bool Prefix(ItemVehicle __instance)
            {
                try
                {
                    // When boost is not allowed, the drift timer and any drift queued while
                    // airborne are cleared. The game's drift method then runs only if isDrifting
                    // is already set; otherwise it is skipped.
                    if (Allowed(__instance)) return true;
                    DriftTimer.Invoke(__instance) = 0f;
                    DriftQueued.Invoke(__instance) = false;
                    return Drifting.Invoke(__instance);
                }
                catch (System.Exception e) { Suppressed.Report("ItemVehicle.ApplyVehicleDrift", e); return true; }
            }
        }

        [HarmonyPatch(typeof(ItemVehicle), "ApplyDriftBoost")]
        internal static class DriftBoostPatch
        {
            private static bool Prefix(ItemVehicle __instance) { try { return Allowed(__instance); } catch (System.Exception e) { Suppressed.Report("ItemVehicle.ApplyDriftBoost", e); return true; } }
        }

        /// <summary>
        /// These stay null until their property below is first read.
        /// </summary>
        private static AccessTools.FieldRef<ItemVehicle, float> _hyper;
        private static AccessTools.FieldRef<ItemVehicle, int> _driftLevel;
        private static AccessTools.FieldRef<ItemVehicle, float> _driftProgress;
        private static AccessTools.FieldRef<ItemVehicle, int> _driftExitLevel;
        private static AccessTools.FieldRef<PlayerAvatar, bool> _sprinting;
        private static AccessTools.FieldRef<ItemVehicle, bool> _drifting;
        private static AccessTools.FieldRef<ItemVehicle, float> _driftTimer;
        private static AccessTools.FieldRef<ItemVehicle, bool> _driftQueued;
        /// <summary>
        /// Each property looks up the private field by name on first use and caches the accessor in
        /// the matching field above.
        /// </summary>
        private static AccessTools.FieldRef<ItemVehicle, float> Hyper { get { return _hyper ?? (_hyper = AccessTools.FieldRefAccess<ItemVehicle, float>("hyperSpeedOverTime")); } }
        private static AccessTools.FieldRef<ItemVehicle, int> DriftLevel { get { return _driftLevel ?? (_driftLevel = AccessTools.FieldRefAccess<ItemVehicle, int>("driftBoostLevel")); } }
        private static AccessTools.FieldRef<ItemVehicle, float> DriftProgress { get { return _driftProgress ?? (_driftProgress = AccessTools.FieldRefAccess<ItemVehicle, float>("driftBoostProgress")); } }
        private static AccessTools.FieldRef<ItemVehicle, int> DriftExitLevel { get { return _driftExitLevel ?? (_driftExitLevel = AccessTools.FieldRefAccess<ItemVehicle, int>("driftExitPendingBoostLevel")); } }
        private static AccessTools.FieldRef<PlayerAvatar, bool> Sprinting { get { return _sprinting ?? (_sprinting = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isSprinting")); } }
        private static AccessTools.FieldRef<ItemVehicle, bool> Drifting { get { return _drifting ?? (_drifting = AccessTools.FieldRefAccess<ItemVehicle, bool>("isDrifting")); } }
        private static AccessTools.FieldRef<ItemVehicle, float> DriftTimer { get { return _driftTimer ?? (_driftTimer = AccessTools.FieldRefAccess<ItemVehicle, float>("driftTimer")); } }
        private static AccessTools.FieldRef<ItemVehicle, bool> DriftQueued { get { return _driftQueued ?? (_driftQueued = AccessTools.FieldRefAccess<ItemVehicle, bool>("driftQueuedWhileAirborne")); } }

        // Only the hauler and scout are held back; every other vehicle boosts as before.
        private static bool Allowed(ItemVehicle vehicle)
        {
            if (!OnlyWithSprint || !Hover.IsHaulerOrScout(vehicle)) return true;
            // On any client other than the host, boost is always allowed, so only the host holds
            // it back.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            var driver = Hover.DriverOf(vehicle);
            // SprintHeld covers remote drivers, whose Sprint key arrives through Hover's events
            // and counts only within its timeout. The avatar's isSprinting flag is also accepted.
            // With nobody seated the result is false, so an empty hauler or scout has its boost
            // held at zero.
            return driver != null && (Hover.SprintHeld(vehicle) || Sprinting.Invoke(driver));
        }

        /// <summary>
        /// This flag is static and shared by every vehicle, so the message below is logged once in
        /// total.
        /// </summary>
        private static bool _logged;

        private static void Hold(ItemVehicle vehicle)
        {
            if (Allowed(vehicle)) return;
            // Hyper speed, drift level, drift progress and the level pending on drift exit are all
            // reset, so no boost builds up from one step to the next.
            Hyper.Invoke(vehicle) = 0f;
            DriftLevel.Invoke(vehicle) = 0;
            DriftProgress.Invoke(vehicle) = 0f;
            DriftExitLevel.Invoke(vehicle) = 0;

            // Only once someone is actually in it.
            if (!_logged && Hover.DriverOf(vehicle) != null)
            {
                _logged = true;
                Plugin.Log.LogInfo("[Boost] Vehicles only boost while the driver holds Sprint.");
            }
        }
    }
}
