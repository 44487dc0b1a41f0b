/*
 * Keeps the Hauler and the Scout floating on the master client. Each physics step of such a
 * vehicle, FixedUpdatePatch calls Step. Step probes the floor below the centre of mass and keeps a
 * remembered floor height in a per-vehicle State. It then levels the body through Upright and sets
 * the vertical speed through HoldHeight. Height commands come from LocalDriverUpdate: on the
 * master client it writes them straight into State, and elsewhere it sends Photon events that
 * OnEvent accepts only from the seated driver. GroundCheckPatch shares the same State to learn the
 * resting offset from the wheels, and it fakes grounded axles while Step reports hovering.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;

namespace HoverHauler.V1_0_0
{
    /// <summary>
    /// The hover. The host keeps a hovering vehicle at a chosen height above the floor it probes. It reports
    /// both axles as grounded while hovering. It keeps the body level in pitch and roll. Once the driver gets
    /// out, the vehicle settles back to the ground, or it is held at rest height over a hole.
    /// </summary>
    internal static class Hover
    {
        /// <summary>
        /// Custom Photon event code for height commands; OnEvent ignores events with any other
        /// code.
        /// </summary>
        private const byte EventCode = 164;
        /// <summary>
        /// Sent as the first payload element and checked on receipt, so another event that shares
        /// the code is ignored.
        /// </summary>
        private const string Tag = "RW.Hover";

        /// <summary>
        /// Step also uses this constant as the drop below the known floor that marks a probe as
        /// downhill.
        /// </summary>
        private const float StepDown = 0.6f;   // fallback resting height of the centre of mass over the floor
        private const float DescendSpeed = 2f; // metres per second the known floor gives way over a hole

        // Gap to keep below any ceiling.
        private const float CeilingClearance = 1.2f;

        /// <summary>
        /// Gain of HoldHeight: a target 0.5 m above the body asks for 0.5 × 4 = 2 m/s, and MaxRise
        /// and MaxSink then clamp the result in m/s.
        /// </summary>
        private const float Stiffness = 4f;         // 1/s
        private const float MaxRise = 5f;
        private const float MaxSink = 4f;
        private const float SettleSpeed = 2.5f;     // at most this fast downward while settling
        /// <summary>
        /// Radius of the sphere that Probe sweeps down, so the floor is found across a small gap
        /// right under the centre.
        /// </summary>
        private const float ProbeRadius = 0.35f;
        /// <summary>
        /// A command older than this many seconds counts as zero in Step; remote drivers repeat
        /// held commands every 0.25 s, well inside it.
        /// </summary>
        private const float InputTimeout = 0.6f;
        // A drop this much deeper than the known floor counts as a hole.
        private const float PitDepth = 3f;

        private const float UprightTurnSpeed = 360f; // degrees per second while levelling from an angle

        /// <summary>
        /// Set once the event handler is attached, so Subscribe attaches it only once.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Makes the hovering log line appear once per session, for the first vehicle only.
        /// </summary>
        private static bool _loggedHover;

        /// <summary>
        /// Cached accessors for the game's private grounded flags; the properties below create them
        /// on first use.
        /// </summary>
        private static AccessTools.FieldRef<ItemVehicle, bool> _frontGrounded;
        private static AccessTools.FieldRef<ItemVehicle, bool> _backGrounded;
        /// <summary>
        /// The returned field reference lets GroundCheckPatch both read and overwrite the flag.
        /// </summary>
        private static AccessTools.FieldRef<ItemVehicle, bool> FrontGrounded => _frontGrounded ??
                   (_frontGrounded = AccessTools.FieldRefAccess<ItemVehicle, bool>("isFrontGrounded"));
        private static AccessTools.FieldRef<ItemVehicle, bool> BackGrounded => _backGrounded ??
                   (_backGrounded = AccessTools.FieldRefAccess<ItemVehicle, bool>("isBackGrounded"));

        /// <summary>
        /// Mask of the Default layer, looked up on first use; -1 marks it as not yet computed.
        /// </summary>
        private static int FloorMask
        {
            get
            {
                if (_floorMask == -1) _floorMask = LayerMask.GetMask("Default");
                return _floorMask;
            }
        }
        private static int _floorMask = -1;

        /// <summary>
        /// Photon view ID of the vehicle this client last sent a command for, -1 before any send.
        /// </summary>
        private static int _lastVehicleView = -1;

        // ---------------- decision ----------------

        internal static bool IsHoverVehicle(ItemVehicle vehicle)
        {
            // A missing or destroyed vehicle never hovers.
            if (!(bool)vehicle) return false;
            // The Scout's name also contains "Semiscooter", so it must be tested first.
            string name = vehicle.name;
            if (name.IndexOf("Semiscooter Small", StringComparison.OrdinalIgnoreCase) >= 0) return HoverScout;
            // Any other name with the word hovers only under the Hauler setting, so a Scout with
            // HoverScout off stays grounded even when HoverHauler is on.
            return HoverHauler && name.IndexOf("Semiscooter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // What indestructibility applies to: the two Haulers, driven or not.
        internal static bool IsHaulerOrScout(ItemVehicle vehicle)
            => (bool)vehicle && vehicle.name.IndexOf("Semiscooter", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The first seat is the driver's seat; with no seats there is no driver and the vehicle is
        /// never driven.
        /// </summary>
        private static PlayerAvatar Driver(ItemVehicle vehicle)
            => vehicle.seats != null && vehicle.seats.Length > 0 ? vehicle.seats[0].seatedPlayer : null;

        // ---------------- state ----------------

        private sealed class State
        {
            /// <summary>
            /// The floor height last accepted; Step keeps it through gaps in the probe and drops it
            /// after a large jump.
            /// </summary>
            internal bool HasFloor;
            internal float FloorY;
            /// <summary>
            /// Centre of mass from the previous step, compared against the current one to spot
            /// jumps.
            /// </summary>
            internal Vector3 LastPos;
            /// <summary>
            /// True while Step holds a driven vehicle up; GroundCheckPatch reads it to fake
            /// grounded axles and to skip learning the offset.
            /// </summary>
            internal bool Hovering;
            // The height of the centre of mass above the floor while resting on the wheels, learnt in
            // GroundCheckPatch.
            internal float RestOffset = -1f;

            /// <summary>
            /// Chosen hover height above resting height, -1 until a ride starts and reset to -1
            /// when nobody drives, so each ride starts at DefaultHeight.
            /// </summary>
            internal float Height = -1f;
            /// <summary>
            /// The last command, -1, 0 or 1, together with the Time.time it arrived.
            /// </summary>
            internal int Input;
            internal float InputTime;

            // The constraints the game set on this rigidbody, saved when the rotation lock takes over.
            internal bool Locked;
            internal RigidbodyConstraints SavedConstraints;

            // Edge detectors for the log lines.
            internal bool WasDriving;
            /// <summary>
            /// Set while a parked vehicle is held over a hole, so the message is logged once per
            /// stay.
            /// </summary>
            internal bool LoggedHole;
        }
        /// <summary>
        /// Per-vehicle state keyed by the Unity instance ID and created on demand by Get.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        // The last input this client put on the wire.
        private static int _lastSent;
        /// <summary>
        /// Time of the last send, used to repeat a held command.
        /// </summary>
        private static float _lastSendTime;

        /// <summary>
        /// Returns the vehicle's State, creating a fresh one on first use.
        /// </summary>
        private static State Get(ItemVehicle vehicle)
        {
            int key = vehicle.GetInstanceID();
            if (!States.TryGetValue(key, out State state)) States[key] = state = new State();
            return state;
        }

        // ---------------- the mechanism ----------------

        private static void Step(ItemVehicle vehicle, Rigidbody rb, State state)
        {
            // The known floor is updated first, then the body is levelled. After that, a driven
            // vehicle is held at floor plus offset plus height, a parked one over a hole is held
            // at resting height, and any other parked one only has its fall speed capped.
            float dt = Time.fixedDeltaTime;
            Vector3 center = rb.worldCenterOfMass;

            // A jump of the body leaves the old floor far behind; forget it rather than drag to it.
            if (state.HasFloor)
            {
                // 25 is a squared distance, so moving more than 5 m in one step drops the known
                // floor.
                if ((center - state.LastPos).sqrMagnitude > 25f) state.HasFloor = false;
            }
            state.LastPos = center;

            PlayerAvatar driver = Driver(vehicle);
            bool driving = vehicle.currentState == ItemVehicle.State.Enabled && (bool)driver;
            // An out-of-date command must not keep pulling on the height.
            int input = driving && Time.time - state.InputTime <= InputTimeout ? state.Input : 0;
            // The offset learnt by GroundCheckPatch once there is one, otherwise the StepDown
            // fallback.
            float restOffset = state.RestOffset > 0f ? state.RestOffset : StepDown;

            bool probed = Probe(vehicle, center, out float probeY);
            // A missing hit, or a probe more than StepDown below the known floor, is not taken at
            // once; with the floor at 10, a probe at 9.5 is accepted and one at 9.3 is downhill.
            bool downhill = state.HasFloor && (!probed || probeY < state.FloorY - StepDown);
            if (probed && !downhill)
            {
                state.FloorY = probeY;
                state.HasFloor = true;
            }
            else if (state.HasFloor && driving && input < 0 && state.Height <= MinHeight + 0.01f)
            {
                // Held down over a drop: the known floor gives way slowly.
                float dragged = state.FloorY - DescendSpeed * dt;
                // Never below a floor the probe still sees: with the floor at 10, dt 0.02 and a
                // probe at 9.99, the drag gives 9.96, but the floor becomes 9.99.
                state.FloorY = probed ? Mathf.Max(dragged, probeY) : dragged;
            }

            // Levelling runs while driving, or while nobody outside the seats holds the vehicle;
            // such a holder gets the saved constraints back.
            Upright(vehicle, rb, state, driving || !GrabbedByOthers(vehicle), dt);

            // With no known floor nothing holds the body, and it moves under ordinary physics.
            if (!state.HasFloor)
            {
                state.Hovering = false;
                return;
            }

            if (driving)
            {
                // First driven step of a ride starts at DefaultHeight.
                if (state.Height < 0f) state.Height = DefaultHeight;
                // Max(MinHeight, MaxHeight) keeps the range valid if the config sets MaxHeight
                // below MinHeight; with ClimbSpeed 2 and a 0.02 s step, holding Jump adds 0.04 m
                // per step.
                state.Height = Mathf.Clamp(state.Height + input * ClimbSpeed * dt, MinHeight, Mathf.Max(MinHeight, MaxHeight));
                // Target for the centre of mass: a floor at 10, an offset of 0.6 and a height of
                // 0.5 give 11.1.
                float target = state.FloorY + restOffset + state.Height;

                // Never hold the body through a ceiling. Only geometry that is not the vehicle counts.
                if (Physics.Raycast(center, Vector3.up, out RaycastHit up, state.Height + restOffset + 4f,
                                    FloorMask, QueryTriggerInteraction.Ignore)
                    && !up.collider.transform.IsChildOf(vehicle.transform))
                {
                    // With a ceiling hit at 12, the target is no higher than 10.8.
                    target = Mathf.Min(target, up.point.y - CeilingClearance);
                }

                HoldHeight(rb, center.y, target, MaxRise, MaxSink, dt);

                if (!state.Hovering && !_loggedHover)
                {
                    _loggedHover = true;
                    Plugin.Log.LogInfo(string.Format("[Hover] {0} is hovering (resting height {1:0.00} m, hover height {2:0.00} m).",
                        vehicle.name, restOffset, state.Height));
                }
                state.Hovering = true;
                // Marks the ride, so the first step without a driver logs how the driver got out.
                state.WasDriving = true;
                return;
            }

            state.Hovering = false;
            state.Height = -1f;

            // Resting height over the known floor, the point a parked vehicle settles to.
            float anchor = state.FloorY + restOffset;
            // A vehicle over a hole is held at rest height instead of falling in.
            bool pit = !probed || probeY < state.FloorY - PitDepth;

            if (state.WasDriving)
            {
                state.WasDriving = false;
                // Height above rest when the driver left, measured from the probe when there is
                // one.
                float dropped = center.y - (probed ? probeY : state.FloorY) - restOffset;
                Plugin.Log.LogInfo(string.Format("[Hover] Driver got out {0:0.0} m up; ", dropped)
                    + (pit ? "over a hole, so it stays floating at floor height." : "settling to the ground."));
            }

            // Over a shallow drop rather than a hole, the floor follows the probe down so the
            // vehicle settles lower; with the floor at 10, a probe at 8 is downhill but not a pit,
            // which needs a probe below 7.
            if (downhill && !pit)
            {
                state.FloorY = probeY;
                anchor = probeY + restOffset;
            }

            // The hole hold starts only at or below resting height; above it, the vehicle keeps
            // descending at the capped speed.
            if (pit && center.y <= anchor + 0.05f)
            {
                if (!state.LoggedHole)
                {
                    state.LoggedHole = true;
                    Plugin.Log.LogInfo("[Hover] Kept a parked vehicle from falling into a hole.");
                }
                HoldHeight(rb, center.y, anchor, MaxRise, MaxSink, dt);
                return;
            }
            // Cleared so that the next hole is logged again.
            state.LoggedHole = false;

            // Limit the descent speed while above rest height.
            if (center.y > anchor + 0.1f)
            {
                // A sleeping body is woken so that it keeps being simulated while above resting
                // height.
                rb.WakeUp();
                // Only a faster fall is slowed; a slower fall or a rise is left alone, and within
                // 0.1 m of rest the wheels take over.
                if (rb.velocity.y < -SettleSpeed) HoldVerticalSpeed(rb, -SettleSpeed, dt);
            }
        }

        // Keep the vehicle level in pitch and roll, leaving yaw free.
        private static void Upright(ItemVehicle vehicle, Rigidbody rb, State state, bool on, float dt)
        {
            // Restore the saved constraints once someone else holds the vehicle.
            if (!on)
            {
                // Restores the constraints only if this code had replaced them.
                if (state.Locked) { rb.constraints = state.SavedConstraints; state.Locked = false; }
                return;
            }

            // Freeze X and Z rotation in the solver and zero the angular velocity on those axes.
            if (!state.Locked) { state.SavedConstraints = rb.constraints; state.Locked = true; }
            // Rebuilt every step from the saved value, so the locked axes hold while the lock is
            // on.
            rb.constraints = state.SavedConstraints | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

            Quaternion current = rb.rotation;
            // The heading is the forward vector flattened onto the horizontal; the level target
            // keeps that heading with world up.
            Vector3 facing = current * Vector3.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) // pointing along gravity: use the body's up to pick a plane
            {
                // When the nose points straight up or down, the body's down axis (nose up) or up
                // axis (nose down) gives the horizontal heading instead.
                facing = current * (Vector3.up * -Mathf.Sign((current * Vector3.forward).y));
                facing.y = 0f;
            }
            // Both candidates are near vertical, so the rotation is left alone this step.
            if (facing.sqrMagnitude < 0.0001f) return;

            Quaternion level = Quaternion.LookRotation(facing.normalized, Vector3.up);
            // Within 0.2 degrees of level nothing turns; otherwise the turn is at most
            // UprightTurnSpeed × dt, which is 7.2 degrees in a 0.02 s step.
            if (Quaternion.Angle(current, level) > 0.2f)
                rb.MoveRotation(Quaternion.RotateTowards(current, level, UprightTurnSpeed * dt));

            Vector3 angular = rb.angularVelocity;
            // Only the spin about the vertical axis survives, so the vehicle can still turn.
            rb.angularVelocity = new Vector3(0f, angular.y, 0f);
        }

        /// <summary>
        /// True when any grabber who sits in none of this vehicle's seats holds it; grabs by seated
        /// players do not count.
        /// </summary>
        private static bool GrabbedByOthers(ItemVehicle vehicle)
        {
            PhysGrabObject grab = vehicle.GetComponent<PhysGrabObject>();
            if (!grab || grab.playerGrabbing == null) return false;
            foreach (PhysGrabber grabber in grab.playerGrabbing)
            {
                if (!grabber || !grabber.playerAvatar) continue;
                bool seated = false;
                if (vehicle.seats != null)
                    foreach (ItemVehicle.VehicleSeat seat in vehicle.seats)
                        if (seat != null && seat.seatedPlayer == grabber.playerAvatar) { seated = true; break; }
                if (!seated) return true;
            }
            return false;
        }

        /// <summary>
        /// Sweeps a sphere down from 0.2 m above the point over MaxHeight + 6 m and keeps the
        /// nearest hit that is not part of the vehicle; returns false when there is none.
        /// </summary>
        private static bool Probe(ItemVehicle vehicle, Vector3 from, out float groundY)
        {
            groundY = 0f;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.SphereCastAll(from + Vector3.up * 0.2f, ProbeRadius, Vector3.down,
                                                              MaxHeight + 6f, FloorMask, QueryTriggerInteraction.Ignore))
            {
                // A zero distance marks a shape the sphere already overlaps at the start, whose
                // hit point is not a floor contact.
                if (hit.distance <= 0f) continue;
                if (!hit.collider || hit.collider.transform.IsChildOf(vehicle.transform)) continue;
                if (hit.distance >= nearest) continue;
                nearest = hit.distance;
                groundY = hit.point.y;
            }
            return nearest < float.MaxValue;
        }

        // ---------------- physics ----------------

        // A vertical speed proportional to the height error, clamped.
        private static void HoldHeight(Rigidbody rb, float y, float targetY, float maxRise, float maxSink, float dt)
        {
            // A body 0.5 m below the target asks for 2 m/s up; one 3 m below asks for 12 m/s,
            // which is clamped to maxRise.
            HoldVerticalSpeed(rb, Mathf.Clamp((targetY - y) * Stiffness, -maxSink, maxRise), dt);
        }

        // Sets the vertical velocity the body will have after this step, allowing for gravity and the forces
        // already applied this step.
        private static void HoldVerticalSpeed(Rigidbody rb, float wantedVy, float dt)
        {
            // Predicts the vertical speed at the end of the step from the current velocity,
            // gravity and the forces already added, then adds the difference as an instant
            // velocity change.
            float gravity = rb.useGravity ? Physics.gravity.y : 0f;
            // Mass is floored at 0.01 so that a zero mass cannot divide by zero.
            float a = rb.GetAccumulatedForce().y / Mathf.Max(rb.mass, 0.01f);
            float sim = rb.velocity.y + (a + gravity) * dt;
            rb.AddForce(Vector3.up * (wantedVy - sim), ForceMode.VelocityChange);
        }

        // ---------------- driver input ----------------

        // Runs on the driving client: the height commands come off the keyboard there.
        internal static void LocalDriverUpdate()
        {
            // Called every frame from Plugin.Update on every client.
            try
            {
                // Kept subscribed for as long as we are the master client, so a client that becomes master
                // mid-match starts hearing the height commands too.
                if (SemiFunc.IsMasterClientOrSingleplayer()) Subscribe();

                PlayerAvatar me = PlayerAvatar.instance;
                ItemVehicle vehicle = me ? ItemVehicle.GetVehicleForPlayer(me) : null;
                // Not in a hover vehicle, not in its first seat, or no network view: there is
                // nothing to command.
                if (!vehicle || !IsHoverVehicle(vehicle) || Driver(vehicle) != me
                    || !vehicle.GetComponent<PhotonView>())
                {
                    // Clear the master client's view of us once, so its height does not linger past the ride.
                    if (_lastSent != 0 && _lastVehicleView != -1) Send(_lastVehicleView, 0);
                    return;
                }

                // Jump gives +1 and Crouch gives -1; holding both or neither gives 0.
                int input = (SemiFunc.InputHold(InputKey.Jump) ? 1 : 0) - (SemiFunc.InputHold(InputKey.Crouch) ? 1 : 0);

                // The master client runs the hover itself, so its own input goes straight into
                // State without the network.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    State state = Get(vehicle);
                    state.Input = input;
                    state.InputTime = Time.time;
                    return;
                }

                int view = vehicle.GetComponent<PhotonView>().ViewID;
                // Send on change, and repeat a held command every 0.25 s so it does not time out on the host.
                if (input != _lastSent || view != _lastVehicleView || (input != 0 && Time.time - _lastSendTime > 0.25f))
                    Send(view, input);
            }
            catch (Exception e) { Suppressed.Report("Hover driver input", e); }
        }

        private static void Send(int view, int input)
        {
            // The record is kept even outside a room, so change detection works the same either
            // way.
            _lastSent = input;
            _lastVehicleView = view;
            _lastSendTime = Time.time;
            if (!PhotonNetwork.InRoom) return;
            // Sent reliably to the master client only; the payload is the tag, the view ID and the
            // command.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, view, input },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        private static void Subscribe()
        {
            // Needs the networking client; until it exists, later calls try again.
            if (_subscribed || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        private static void OnEvent(EventData ev)
        {
            try
            {
                // Only the current master client acts, even when this client subscribed earlier
                // and has since lost that role.
                if (ev.Code != EventCode || !PhotonNetwork.IsMasterClient) return;
                // A payload of any other shape is dropped without a message.
                if (!(ev.CustomData is object[] d) || d.Length != 3 || !(d[0] is string tag)
                    || tag != Tag || !(d[1] is int viewId) || !(d[2] is int input)) return;

                PhotonView view = PhotonView.Find(viewId);
                ItemVehicle vehicle = view ? view.GetComponent<ItemVehicle>() : null;
                PlayerAvatar driver = vehicle ? Driver(vehicle) : null;
                // Only the driver may command the height.
                if (!driver || !driver.photonView || driver.photonView.Owner == null
                    || driver.photonView.Owner.ActorNumber != ev.Sender) return;

                State state = Get(vehicle);
                // Clamped, so a command can never climb or sink faster than ClimbSpeed.
                state.Input = Mathf.Clamp(input, -1, 1);
                state.InputTime = Time.time;
            }
            catch (Exception e) { Suppressed.Report("Hover input event", e); }
        }

        /// <summary>
        /// Copied in from config by Plugin.Awake; heights are in metres and ClimbSpeed is in metres
        /// per second.
        /// </summary>
        internal static bool HoverHauler = true;
        internal static bool HoverScout = true;
        internal static float DefaultHeight = 0.5f;
        internal static float MinHeight = 0.25f;
        internal static float MaxHeight = 4f;
        internal static float ClimbSpeed = 2f;

        // ---------------- patches ----------------

        // Learns the resting height while both axles touch the ground, and reports both axles as grounded
        // while hovering.
        [HarmonyPatch(typeof(ItemVehicle), "PerformGroundCheck")]
        internal static class GroundCheckPatch
        {
            /// <summary>
            /// Runs after the game's ground check, so its grounded result can be overwritten.
            /// </summary>
            private static void Postfix(ItemVehicle __instance)
            {
                try
                {
                    if (!IsHoverVehicle(__instance)) return;
                    State state = Get(__instance);
                    bool front = FrontGrounded(__instance);
                    bool back = BackGrounded(__instance);
                    // Learns only while resting on both axles, not hovering and nearly still
                    // vertically.
                    if (front && back && !state.Hovering && __instance.rb && Mathf.Abs(__instance.rb.velocity.y) < 0.5f
                        && Probe(__instance, __instance.rb.worldCenterOfMass, out float groundY))
                    {
                        float offset = __instance.rb.worldCenterOfMass.y - groundY;
                        // Readings outside 0.05 to 2 m are ignored; the first is taken as it is
                        // and later ones move the value 10 percent of the way, so 0.6 and a
                        // reading of 0.7 give 0.61.
                        if (offset > 0.05f && offset < 2f)
                            state.RestOffset = state.RestOffset < 0f ? offset : Mathf.Lerp(state.RestOffset, offset, 0.1f);
                    }
                    if (state.Hovering)
                    {
                        // While floating, the game treats both axles as grounded.
                        FrontGrounded(__instance) = true;
                        BackGrounded(__instance) = true;
                    }
                }
                catch (Exception e) { Suppressed.Report("ItemVehicle.PerformGroundCheck (hover)", e); }
            }
        }

        // Runs the hover on the master client, in levels, the shop and the lobby.
        [HarmonyPatch(typeof(ItemVehicle), "FixedUpdate")]
        internal static class FixedUpdatePatch
        {
            private static void Postfix(ItemVehicle __instance)
            {
                try
                {
                    // Only the master client or a single player runs the hover; other clients only
                    // send commands.
                    if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsHoverVehicle(__instance)) return;
                    Rigidbody rb = __instance.rb;
                    // A kinematic body does not respond to the velocity changes HoldVerticalSpeed
                    // adds.
                    if (!rb || rb.isKinematic) return;
                    if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return;
                    Step(__instance, rb, Get(__instance));
                }
                catch (Exception e) { Suppressed.Report("ItemVehicle.FixedUpdate (hover)", e); }
            }
        }
    }
}
