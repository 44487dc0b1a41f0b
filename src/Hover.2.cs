using System.Collections.Generic;
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HoverHauler
{
    // Makes the semiscooters hover while they are driven: Jump raises the
    // body above the ground and Crouch lowers it. The host runs the hover
    // from the driver's keys, which the driver's client sends to it.
    internal static class Hover
    {
        internal static bool HoverHauler = true;
        internal static bool HoverScout = true;

        // Hover height above the resting pose: where it starts, the range the
        // driver can move it in, and how fast.
        internal static float DefaultHeight = 0.5f;
        internal static float MinHeight = 0.25f;
        internal static float MaxHeight = 4f;
        internal static float ClimbSpeed = 2f;

        /// <summary>
        /// Each payload starts with a tag string, so another mod using this event code is ignored
        /// unless it also sends one of these tags.
        /// </summary>
        private const byte EventCode = 164;
        private const string Tag = "RW.Hover";
        private const string SprintTag = "RW.HoverSprint";

        /// <summary>
        /// This is also the resting offset used until RestOffset is measured.
        /// </summary>
        private const float StepDown = 0.6f;
        private const float DescendSpeed = 2f;
        private const float CeilingClearance = 1.2f;

        /// <summary>
        /// Entries are keyed by Unity instance ID and are never removed in the shown code.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        // Stiffness of the body's spring toward its target height, and the
        // fastest it may rise or sink.
        private const float Stiffness = 4f;
        private const float MaxRise = 5f;
        private const float MaxSink = 4f;

        // Fastest the empty body is let fall back toward the floor.
        private const float SettleSpeed = 2.5f;

        private const float ProbeRadius = 0.35f;
        /// <summary>
        /// Keys older than this are treated as released. Clients repeat held keys every 0.25 s, so
        /// about two resends can be lost before a held key drops.
        /// </summary>
        private const float InputTimeout = 0.6f;

        /// <summary>
        /// The value -1 marks the mask as not yet looked up. GetMask never returns -1 for a single
        /// layer.
        /// </summary>
        private static int _floorMask = -1;
        private static bool _subscribed;
        private static bool _loggedHover;

        // The game's own grounded flags.
        private static AccessTools.FieldRef<ItemVehicle, bool> _frontGrounded;
        private static AccessTools.FieldRef<ItemVehicle, bool> _backGrounded;

        // Stair climbing: how far above the floor the look-ahead starts, the
        // highest single tread, and the distances it looks ahead at.
        private const float StepUpAhead = 1.1f;
        private const float MaxStepRise = 0.35f;
        private static readonly float[] AheadDistances =
        {
            0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f,
        };

        // The pitch ramps toward its target by at most this many degrees per
        // second.
        private const float PitchSpeed = 120f;

        // A climb stays in effect for this long after the stairs were last
        // seen, so the nose does not flick level between treads.
        private const float ClimbHold = 0.5f;
        // Extra hover height at full pitch, scaled by the sine of the pitch.
        private const float ClimbLift = 0.9f;

        // Range the climb pitch is clamped to.
        private const float MinClimbPitch = 15f;
        private const float MaxClimbPitch = 32f;
        private const float UprightTurnSpeed = 360f;

        private sealed class State
        {
            internal bool HasFloor;
            internal float FloorY;
            internal Vector3 LastPos;
            internal bool Hovering;
            internal int Input;
            internal float InputTime;
            internal bool Sprint;
            /// <summary>
            /// This starts far enough in the past that sprint reads as stale before the first
            /// update.
            /// </summary>
            internal float SprintTime = -10f;

            // The driver's hover height; -1 until driven.
            internal float Height = -1f;

            // How far above the floor the body rests on its wheels, measured
            // while it stands still on the ground; -1 until measured.
            internal float RestOffset = -1f;

            internal bool Locked;
            internal RigidbodyConstraints SavedConstraints;
            internal bool WasDriving;
            internal bool LoggedHole;
            internal bool LoggedPitCrouch;
            internal float ClimbLogTime = -10f;
            internal float ClimbSeen = -10f;
            internal bool Climbing;
            internal float Pitch;
            internal float ClimbPitch;
        }

        // Measures the resting height, and reports the body grounded while
        // it hovers so the game's own grounded checks treat it as on the ground.
        [HarmonyPatch(typeof(ItemVehicle), "PerformGroundCheck")]
        internal static class GroundCheckPatch
        {
            private static void Postfix(ItemVehicle __instance)
            {
                try
                {
                    if (!IsHoverVehicle(__instance)) return;
                    var state = Get(__instance);
                    bool front = FrontGrounded.Invoke(__instance);
                    bool back = BackGrounded.Invoke(__instance);

                    // Standing on its wheels and not moving up or down: the
                    // distance down to the floor is how high the body rests.
                    float floor;
                    // A rest height is measured only while both wheels are on the ground, the
                    // vehicle is not hovering and it is nearly still vertically, so a hover height
                    // is never taken as the rest height.
                    if (front && back && !state.Hovering
                        && __instance.rb != null
                        && Mathf.Abs(__instance.rb.velocity.y) < 0.5f)
                    {
                        if (!Probe(__instance, __instance.rb.worldCenterOfMass, out floor)) return;
                        float offset = __instance.rb.worldCenterOfMass.y - floor;
                        // Readings outside 0.05 to 2 m are ignored. After the first reading, each
                        // new one moves the value 10% of the way, so one odd hit barely shifts it.
                        if (offset > 0.05f && offset < 2f)
                            state.RestOffset = state.RestOffset < 0f ? offset : Mathf.Lerp(state.RestOffset, offset, 0.1f);
                    }

                    // This is written after the measurement, so the forced flags never feed back
                    // into the rest height.
                    if (state.Hovering)
                    {
                        FrontGrounded.Invoke(__instance) = true;
                        BackGrounded.Invoke(__instance) = true;
                    }
                }
                catch (Exception ex)
                {
                    Suppressed.Report("ItemVehicle.PerformGroundCheck (hover)", ex);
                }
            }
        }

        // The host runs the hover every physics step, in a level, the shop
        // or the lobby.
        [HarmonyPatch(typeof(ItemVehicle), "FixedUpdate")]
        internal static class FixedUpdatePatch
        {
            private static void Postfix(ItemVehicle __instance)
            {
                try
                {
                    // Only the host moves the body. Clients see the result through the game's own
                    // sync.
                    if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsHoverVehicle(__instance)) return;
                    Rigidbody rb = __instance.rb;
                    if (rb == null || rb.isKinematic) return;
                    if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return;
                    // State is created on the first hovering step here, as well as on the first
                    // key input.
                    Step(__instance, rb, Get(__instance));
                }
                catch (Exception ex)
                {
                    Suppressed.Report("ItemVehicle.FixedUpdate (hover)", ex);
                }
            }
        }

        private static AccessTools.FieldRef<ItemVehicle, bool> FrontGrounded
        {
            get { return _frontGrounded ?? (_frontGrounded = AccessTools.FieldRefAccess<ItemVehicle, bool>("isFrontGrounded")); }
        }

        private static AccessTools.FieldRef<ItemVehicle, bool> BackGrounded
        {
            get { return _backGrounded ?? (_backGrounded = AccessTools.FieldRefAccess<ItemVehicle, bool>("isBackGrounded")); }
        }

        private static int FloorMask
        {
            get
            {
                // Looked up on first use rather than in a static field
                // initializer.
                if (_floorMask == -1) return _floorMask = LayerMask.GetMask("Default");
                return _floorMask;
            }
        }

        private static int _lastSent;
        private static float _lastSendTime;
        private static bool _lastSprint;
        private static float _lastSprintTime;
        private static int _lastVehicleView = -1;
        private static readonly SendOptions Reliable = SendOptions.SendReliable;
        private static readonly RaiseEventOptions ToServer = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };

        // Every ItemVehicle shares this script, so gate on the semiscooter's
        // name and let the settings pick which one hovers.
        internal static bool IsHoverVehicle(ItemVehicle vehicle)
        {
            if (vehicle == null) return false;
            string name = vehicle.name;

            // "Semiscooter" is a substring of "Semiscooter Small", so the
            // scout has to be told apart before the hauler is matched.
            if (name.IndexOf("Semiscooter Small", StringComparison.OrdinalIgnoreCase) >= 0)
                return HoverScout;

            return HoverHauler && name.IndexOf("Semiscooter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsHaulerOrScout(ItemVehicle vehicle)
        {
            // This matches both sizes whatever their hover settings, so the boost rule still
            // applies to a semiscooter that does not hover.
            return vehicle != null && vehicle.name.IndexOf("Semiscooter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static PlayerAvatar Driver(ItemVehicle vehicle)
        {
            if (vehicle.seats == null || vehicle.seats.Length == 0) return null;
            // Seat 0 is the driver's seat.
            return vehicle.seats[0].seatedPlayer;
        }

        internal static PlayerAvatar DriverOf(ItemVehicle vehicle)
        {
            return vehicle == null ? null : Driver(vehicle);
        }

        internal static bool SprintHeld(ItemVehicle vehicle)
        {
            State state;
            return States.TryGetValue(vehicle.GetInstanceID(), out state)
                && state.Sprint && Time.time - state.SprintTime <= InputTimeout;
        }

        private static State Get(ItemVehicle vehicle)
        {
            int id = vehicle.GetInstanceID();
            State state;
            if (!States.TryGetValue(id, out state))
            {
                state = new State();
                States[id] = state;
            }
            return state;
        }

        private static void Step(ItemVehicle vehicle, Rigidbody rb, State state)
        {
            float dt = Time.fixedDeltaTime;
            Vector3 pos = rb.worldCenterOfMass;

            // Teleport, respawn, or the game reassigning the rigidbody.
            if (state.HasFloor && (pos - state.LastPos).sqrMagnitude > 25f) state.HasFloor = false;
            state.LastPos = pos;

            var driver = Driver(vehicle);

            // An empty seat means nobody is controlling the car: it falls back
            // to the ground.
            bool driven = vehicle.currentState == ItemVehicle.State.Drivable && driver != null;

            // A driver nobody has pressed a key for is treated as holding
            // nothing, rather than holding the last thing they pressed.
            int input = 0;
            // With an empty seat the input stays 0, even if fresh keys are stored.
            if (driven && Time.time - state.InputTime <= InputTimeout) input = state.Input;

            // The body's resting height above the floor, or a default until
            // it has been measured.
            float restOffset = state.RestOffset > 0f ? state.RestOffset : StepDown;

            float floorY;
            bool probedFloor = Probe(vehicle, pos, out floorY);
            // A floor that simply drops away is not bottomless. Only a pit or no floor at all
            // holds the body up.
            bool bottomless = PitBelow(vehicle, pos, probedFloor, floorY);
            // No floor found at all also counts as a pit, so probedGround is false whenever
            // probedFloor is false.
            bool probedGround = probedFloor && !bottomless;

            // A floor that drops away by more than a step, or a death pit, is
            // not followed at once: the car keeps the old floor. Crouching at
            // the lowest height while driving lowers it toward a solid floor
            // below, never into a pit.
            bool keepFloor = state.HasFloor && (!probedGround || floorY < state.FloorY - StepDown);
            if (probedGround && !keepFloor)
            {
                state.FloorY = floorY;
                state.HasFloor = true;
                state.LoggedPitCrouch = false;
            }
            else if (state.HasFloor && driven && input < 0
                && state.Height <= MinHeight + 0.01f)
            {
                if (probedGround)
                {
                    state.FloorY = Mathf.Max(state.FloorY - DescendSpeed * dt, floorY);
                    state.LoggedPitCrouch = false;
                }
                else if (!state.LoggedPitCrouch)
                {
                    state.LoggedPitCrouch = true;
                    Plugin.Log.LogInfo("[Hover] Crouch over a death pit: not going lower.");
                }
            }

            // Stairs going up ahead: the hover target follows the higher floor
            // in front, and the body pitches to match the climb.
            float climbFront, climbSlope;
            float frontFloor = state.FloorY;
            float frontPitch = 0f;
            if (driven && state.HasFloor
                && StairsAhead(vehicle, rb, pos, state.FloorY, out climbFront, out climbSlope))
            {
                frontFloor = climbFront;
                // The slope, clamped to the pitch range; negative when backing
                // up the stairs, so the back end comes up instead.
                frontPitch = Mathf.Sign(climbSlope)
                    * Mathf.Clamp(Mathf.Abs(climbSlope), MinClimbPitch, MaxClimbPitch);
                state.ClimbPitch = frontPitch;
                state.ClimbSeen = Time.time;

                if (!state.Climbing && Time.time - state.ClimbLogTime > 5f)
                {
                    state.ClimbLogTime = Time.time;
                    Plugin.Log.LogInfo(string.Format("[Hover] Stairs going up ahead: rising {0:0.00} m, ", climbFront - state.FloorY)
                                       + (frontPitch > 0f
                                           ? string.Format("nose up {0:0} deg.", frontPitch)
                                           : string.Format("backing up them, back end up {0:0} deg.", -frontPitch)));
                }
            }
            else if (driven && state.Climbing && Time.time - state.ClimbSeen < ClimbHold)
            {
                // Rides the top of one step until the next reads, rather than
                // settling back down a step that was only a glimpse long.
                frontPitch = state.ClimbPitch;
            }
            // This stays true through the ClimbHold window, so the hold branch can keep running
            // until the window ends.
            state.Climbing = frontPitch != 0f;

            // Eased toward rather than snapped.
            state.Pitch = Mathf.MoveTowards(state.Pitch, frontPitch, PitchSpeed * dt);

            // Kept upright while driven, or while nobody outside the seats is
            // carrying it.
            Upright(vehicle, rb, state, driven || !GrabbedByOthers(vehicle), dt);

            // With no floor known there is nothing to hover over: it falls
            // like any loose prop.
            if (!state.HasFloor)
            {
                state.Hovering = false;
                return;
            }

            if (driven)
            {
                // The first driven step starts at DefaultHeight. Leaving the seat resets it to -1,
                // so each new drive starts there again.
                if (state.Height < 0f) state.Height = DefaultHeight;
                // The Max keeps the range valid even if MaxHeight is set below MinHeight.
                state.Height = Mathf.Clamp(state.Height + input * ClimbSpeed * dt, MinHeight, Mathf.Max(MinHeight, MaxHeight));

                // For example, floor 0, rest 0.6 and height 0.5 give a target 1.1 m above the
                // floor reference.
                float hover = state.FloorY + restOffset + state.Height;
                // The target follows the ground *ahead* while it climbs, so a
                // step is carried over rather than hauled up under the vehicle.
                if (frontFloor > state.FloorY)
                    hover = Mathf.Max(hover, frontFloor + restOffset + state.Height);
                // The pitched body needs more room under it as the pitch grows.
                if (state.Pitch != 0f)
                    hover += ClimbLift * Mathf.Sin(Mathf.Abs(state.Pitch) * Mathf.Deg2Rad);

                // A ceiling above pulls the target down, with clearance.
                RaycastHit ceiling;
                // The ray reaches 4 m above the body's own hover span. The result can put the
                // target below the floor's hover height, because a ceiling takes priority.
                if (Physics.Raycast(pos, Vector3.up, out ceiling, state.Height + restOffset + 4f, FloorMask, QueryTriggerInteraction.Ignore)
                    // Not the car's own colliders.
                    && !ceiling.collider.transform.IsChildOf(vehicle.transform))
                    hover = Mathf.Min(hover, ceiling.point.y - CeilingClearance);

                HoldHeight(rb, pos.y, hover, MaxRise, MaxSink, dt);

                if (!state.Hovering && !_loggedHover)
                {
                    _loggedHover = true;
                    Plugin.Log.LogInfo(string.Format(
                        "[Hover] {0} is hovering (resting height {1:0.00} m, hover height {2:0.00} m).",
                        vehicle.name, restOffset, state.Height));
                }
                state.Hovering = true;
                state.WasDriving = true;
                return;
            }

            state.Hovering = false;
            state.Height = -1f;

            // Without a driver the body goes back to its resting pose.
            float rest = state.FloorY + restOffset;

            if (state.WasDriving)
            {
                state.WasDriving = false;
                // One line per time it is let go: it says whether it settles to
                // the ground or is held over a pit.
                Plugin.Log.LogInfo(string.Format("[Hover] Driver got out {0:0.0} m up; ", pos.y - (probedFloor ? floorY : state.FloorY) - restOffset)
                    + (bottomless ? "over a death pit, so it stays floating at floor height."
                                  : "settling to the ground."));
            }

            // Let go above a drop, it takes the floor below and falls to it.
            if (keepFloor && !bottomless)
            {
                state.FloorY = floorY;
                rest = floorY + restOffset;
            }

            // Over a pit it is held at the height over the last floor.
            if (bottomless && pos.y <= rest + 0.05f)
            {
                if (!state.LoggedHole)
                {
                    state.LoggedHole = true;
                    Plugin.Log.LogInfo("[Hover] Over a death pit: holding it at the last floor's height.");
                }
                HoldHeight(rb, pos.y, rest, MaxRise, MaxSink, dt);
                return;
            }
            if (!bottomless)
            {
                state.LoggedHole = false;
            }
            // It falls under gravity, and the fall speed is only capped. Upward motion is never
            // touched here.
            if (pos.y > rest + 0.1f)
            {
                rb.WakeUp();
                // Falls back down on its own, but no faster than SettleSpeed.
                if (rb.velocity.y < -SettleSpeed) HoldVerticalSpeed(rb, -SettleSpeed, dt);
            }
        }

        // Whether a player who is not seated in the car is holding it.
        private static bool GrabbedByOthers(ItemVehicle vehicle)
        {
            var grab = vehicle.GetComponent<PhysGrabObject>();
            if (grab == null || grab.playerGrabbing == null) return false;
            for (int i = 0; i < grab.playerGrabbing.Count; i++)
            {
                var grabber = grab.playerGrabbing[i];
                if (grabber == null || grabber.playerAvatar == null) continue;
                bool seated = false;
                var seats = vehicle.seats;
                if (seats != null)
                {
                    for (int s = 0; s < seats.Length; s++)
                    {
                        if (seats[s] != null && seats[s].seatedPlayer == grabber.playerAvatar)
                        {
                            seated = true;
                            break;
                        }
                    }
                }
                // One grabber who is not seated is enough to count as carried by someone else.
                if (!seated) return true;
            }
            return false;
        }

        // Freezes the body's rotation about world X and Z and turns it toward
        // level, keeping its heading and adding the climb pitch, at a limited
        // rate. Turned off, the saved constraints are put back.
        private static void Upright(ItemVehicle vehicle, Rigidbody rb, State state, bool on, float dt)
        {
            if (!on)
            {
                if (state.Locked)
                {
                    rb.constraints = state.SavedConstraints;
                    state.Locked = false;
                }
                return;
            }

            if (!state.Locked)
            {
                state.SavedConstraints = rb.constraints;
                state.Locked = true;
            }
            // The freeze is re-applied on top of the saved flags every step, so a change the game
            // makes to rb.constraints while locked is overwritten.
            rb.constraints = state.SavedConstraints | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

            // Target pose: level, keeping the heading, with the climb pitch
            // composed in about its own X axis.
            Quaternion rot = rb.rotation;
            Vector3 forward = rot * Vector3.forward;
            forward.y = 0f;
            // A nose turned near vertical has no heading left to read, so
            // the up axis gives it instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                // When the nose points nearly straight up or down, the body's up or down axis is
                // used as the heading, whichever faces the way the nose came from.
                forward = rot * (Vector3.up * -Mathf.Sign((rot * Vector3.forward).y));
                forward.y = 0f;
            }
            // With no horizontal direction at all, the rotation is left as it is for this step.
            if (forward.sqrMagnitude < 1e-4f) return;

            Quaternion target = Quaternion.LookRotation(forward.normalized, Vector3.up)
                * Quaternion.Euler(-state.Pitch, 0f, 0f);

            // Turned at a limited rate rather than snapped.
            if (Quaternion.Angle(rot, target) > 0.2f)
                rb.MoveRotation(Quaternion.RotateTowards(rot, target, UprightTurnSpeed * dt));

            if (rb.isKinematic) return;
            Vector3 spin = rb.angularVelocity;
            // Clearing the X and Z spin keeps the rotation fully under MoveRotation. Yaw spin is
            // kept, so steering is not affected.
            rb.angularVelocity = new Vector3(0f, spin.y, 0f);
        }

        // Ground point under the body, used both to measure how much room the
        // wheels leave below it and to follow the floor.
        private static bool Probe(ItemVehicle vehicle, Vector3 from, out float groundY)
        {
            // The probe starts 0.2 m up and reaches MaxHeight + 6 m down. A floor farther below
            // than that is not found.
            Vector3 origin = from + Vector3.up * 0.2f;

            // A real sphere, not a ray from inside it: a ray that starts
            // inside a collider never reports it.
            float best = float.MaxValue;
            groundY = 0f;
            foreach (RaycastHit hit in Physics.SphereCastAll(origin, ProbeRadius, Vector3.down, MaxHeight + 6f, FloorMask, QueryTriggerInteraction.Ignore))
            {
                // Hits at distance 0 overlap the start sphere and have no valid point, so they are
                // skipped.
                if (hit.distance <= 0f) continue;
                if (hit.collider == null) continue;
                // Not the car's own colliders.
                if (hit.collider.transform.IsChildOf(vehicle.transform)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                groundY = hit.point.y;
            }
            return best < float.MaxValue;
        }

        // A death pit below: no floor at all, or a trigger with a HurtCollider
        // marked as a death pit between the body and the floor found under it.
        private static bool PitBelow(ItemVehicle vehicle, Vector3 from, bool hit, float groundY)
        {
            if (!hit) return true;
            Vector3 origin = from + Vector3.up * 0.2f;
            // The search stops just above the floor. The 0.02 m minimum keeps the cast length
            // positive when the body sits at floor height.
            float depth = Mathf.Max(0.02f, origin.y - ProbeRadius - groundY);
            foreach (RaycastHit hole in Physics.SphereCastAll(origin, ProbeRadius, Vector3.down, depth,
                ~0, QueryTriggerInteraction.Collide))
            {
                if (hole.collider == null || !hole.collider.isTrigger) continue;
                if (hole.collider.transform.IsChildOf(vehicle.transform)) continue;
                // A trigger that ends at or below the floor is not between
                // the body and it.
                if (hole.collider.bounds.max.y <= groundY + 0.05f) continue;
                var hurt = hole.collider.GetComponentInParent<HurtCollider>();
                if (hurt != null && hurt.deathPit) return true;
            }
            return false;
        }

        // Whether there are stairs going UP in front of the body, and how
        // steep: at least two rising treads, none higher than MaxStepRise
        // above the last. Reports the front floor and the slope in degrees.
        private static bool StairsAhead(ItemVehicle vehicle, Rigidbody rb, Vector3 pos, float floorY,
                                        out float front, out float slope)
        {
            front = floorY;
            slope = 0f;

            // Ahead is where the body is travelling (its nose on a parked one).
            Vector3 ahead = rb.rotation * Vector3.forward;
            ahead.y = 0f;
            Vector3 travel = rb.velocity;
            travel.y = 0f;
            // Below 0.3 m/s (0.09 is 0.3 squared), the nose direction is used instead of the
            // velocity.
            if (travel.sqrMagnitude < 0.09f) travel = ahead;
            if (travel.sqrMagnitude < 1e-4f) return false;
            travel.Normalize();

            float top = floorY;
            float topAt = 0f;
            float riseAt = 0f;
            int rise = 0;

            for (int d = 0; d < AheadDistances.Length; d++)
            {
                // Each look starts 1.2 m above the current floor, so a tread up to about 1.1 m
                // higher is still seen from above.
                Vector3 origin = new Vector3(pos.x, floorY + StepUpAhead + 0.1f, pos.z)
                    + travel * AheadDistances[d];

                float topHere = float.MinValue;
                foreach (RaycastHit step in Physics.SphereCastAll(origin, 0.15f, Vector3.down,
                    StepUpAhead + 0.4f, FloorMask, QueryTriggerInteraction.Ignore))
                {
                    if (step.distance <= 0f || step.collider == null) continue;
                    // Loose props with rigidbodies and steep faces (normal.y below 0.7, steeper
                    // than about 45 degrees) are not treated as treads.
                    if (step.collider.attachedRigidbody != null) continue;
                    if (step.collider.transform.IsChildOf(vehicle.transform)) continue;
                    if (step.normal.y < 0.7f) continue;
                    topHere = Mathf.Max(topHere, step.point.y);
                }

                // The first gap or drop ends the look-ahead. Treads beyond it are ignored.
                if (topHere == float.MinValue || topHere < top - 0.05f) break; // nothing there, or a drop
                if (topHere <= top + 0.03f) continue; // the same floor

                // Too tall for a tread: the climb ends here.
                if (topHere - top > MaxStepRise) break;

                if (rise == 0) riseAt = AheadDistances[d];
                top = topHere;
                topAt = AheadDistances[d];
                rise++;
            }

            // A single rise is treated as a kerb, not stairs.
            if (rise < 2) return false;
            front = top;

            // Backing up the stairs (travelling against the nose) turns the
            // slope negative, so the back end is the one that comes up.
            float dot = Vector3.Dot(travel, ahead);
            // For example, rises first found at 0.5 m and last at 1.25 m, 0.6 m up in total, give
            // a run of 1.0 and a slope of atan2(0.6, 1.0), about 31 degrees.
            float run = Mathf.Max(topAt - riseAt + 0.25f, 0.25f);
            slope = Mathf.Atan2(top - floorY, run) * Mathf.Rad2Deg;
            if (dot < 0f) slope = -slope;
            return true;
        }

        private static void HoldHeight(Rigidbody rb, float y, float targetY, float maxRise, float maxSink, float dt)
        {
            // For example, 0.5 m below the target asks for 2 m/s upward. Speeds are capped at
            // MaxRise up and MaxSink down.
            HoldVerticalSpeed(rb, Mathf.Clamp((targetY - y) * Stiffness, -maxSink, maxRise), dt);
        }

        // Sets the car's vertical speed to a target without touching its
        // horizontal motion.
        private static void HoldVerticalSpeed(Rigidbody rb, float wantedVy, float dt)
        {
            // Counts gravity and the forces already added this step, so the
            // speed after the step is the wanted one.
            float gravity = rb.useGravity ? Physics.gravity.y : 0f;
            // GetAccumulatedForce counts only forces added before this call in the current step.
            float extra = rb.GetAccumulatedForce().y / Mathf.Max(rb.mass, 0.01f);
            float vy = rb.velocity.y + (extra + gravity) * dt;
            // The change cancels the predicted speed, so after integration the vertical speed
            // equals wantedVy, while the horizontal velocity is untouched.
            rb.AddForce(Vector3.up * (wantedVy - vy), ForceMode.VelocityChange);
        }

        // The driver's keys, read on the driver's own client. The host writes
        // them straight into the state; every other client sends them to the
        // host, repeating held keys every quarter second, and the host
        // forgets them after InputTimeout.
        internal static void LocalDriverUpdate()
        {
            try
            {
                // Only the host listens for the drivers' keys.
                if (SemiFunc.IsMasterClientOrSingleplayer()) Subscribe();

                PlayerAvatar local = PlayerAvatar.instance;
                ItemVehicle vehicle = local == null ? null : ItemVehicle.GetVehicleForPlayer(local);

                bool seated = vehicle != null && IsHaulerOrScout(vehicle)
                    && Driver(vehicle) == local && vehicle.GetComponent<PhotonView>() != null;

                if (!seated)
                {
                    // A single release is sent for the last vehicle when the driver leaves, so the
                    // host does not wait out the timeout.
                    if (_lastSent != 0 && _lastVehicleView != -1) Send(_lastVehicleView, 0);
                    if (_lastSprint && _lastVehicleView != -1) SendSprint(_lastVehicleView, false);
                    return;
                }

                bool hover = IsHoverVehicle(vehicle);
                int input = hover
                    ? ((SemiFunc.InputHold(InputKey.Jump) ? 1 : 0) - (SemiFunc.InputHold(InputKey.Crouch) ? 1 : 0))
                    : 0;
                bool sprint = SemiFunc.InputHold(InputKey.Sprint);

                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // On the host the keys go straight into the state.
                    State held = Get(vehicle);
                    held.Input = input;
                    held.InputTime = Time.time;
                    held.Sprint = sprint;
                    // Sprint is stamped every frame on the host, so held keys never time out
                    // there.
                    held.SprintTime = Time.time;
                    return;
                }

                int view = vehicle.GetComponent<PhotonView>().ViewID;

                // Sent on any change, and repeated while held. The height keys
                // are sent only for a hover vehicle.
                if (hover && (input != _lastSent || view != _lastVehicleView
                              || (input != 0 && Time.time - _lastSendTime > 0.25f)))
                    Send(view, input);

                if (sprint != _lastSprint || view != _lastVehicleView
                              || (sprint && Time.time - _lastSprintTime > 0.25f))
                    SendSprint(view, sprint);
            }
            catch (Exception ex)
            {
                Suppressed.Report("Hover driver input", ex);
            }
        }

        private static void Send(int view, int input)
        {
            _lastSent = input;
            _lastVehicleView = view;
            _lastSendTime = Time.time;
            // The last sent values are recorded even when offline, so leaving the room does not
            // cause a burst of resends.
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, view, input }, ToServer, Reliable);
        }

        private static void SendSprint(int view, bool sprint)
        {
            _lastSprint = sprint;
            _lastVehicleView = view;
            _lastSprintTime = Time.time;
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { SprintTag, view, sprint }, ToServer, Reliable);
        }

        private static void Subscribe()
        {
            if (_subscribed || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        private static void OnEvent(EventData ev)
        {
            try
            {
                if (ev.Code != EventCode || !PhotonNetwork.IsMasterClient) return;

                var data = ev.CustomData as object[];
                if (data == null || data.Length != 3) return;
                string tag = data[0] as string;
                if (tag != Tag && tag != SprintTag) return;
                if (!(data[1] is int)) return;

                var vehicleView = PhotonView.Find((int)data[1]);
                var vehicle = vehicleView != null ? vehicleView.GetComponent<ItemVehicle>() : null;
                var driver = vehicle != null ? Driver(vehicle) : null;
                if (driver == null || driver.photonView == null || driver.photonView.Owner == null) return;
                // Keys are accepted only from the client that owns the avatar in the driver's
                // seat, so a passenger or anyone else cannot steer the hover.
                if (driver.photonView.Owner.ActorNumber != ev.Sender) return;

                var state = Get(vehicle);
                if (tag == SprintTag)
                {
                    if (data[2] is bool)
                    {
                        state.Sprint = (bool)data[2];
                        state.SprintTime = Time.time;
                    }
                    return;
                }

                if (!(data[2] is int)) return;
                // Any integer is clamped to -1..1, so one event cannot move the height by more
                // than ClimbSpeed per second.
                state.Input = Mathf.Clamp((int)data[2], -1, 1);
                state.InputTime = Time.time;
            }
            catch (Exception ex)
            {
                Suppressed.Report("Hover input event", ex);
            }
        }
    }
}
