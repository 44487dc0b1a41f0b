/*
 * Checks that the game's boosting on the Hauler (hyper speed, the ramp boost, drifting and the
 * drift boost) works only while its driver holds Sprint. It also checks that the boosting stays as
 * the game has it for other vehicles, for the setting turned off, for a client in a room and for a
 * sprinting avatar. Boosting runs frames and then calls the vehicle's private boost methods by
 * reflection. AssertBoosts holds the values the unchanged game gives.
 */
using Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HoverHauler.Tests;

public class BoostTests
{
    // After half a second of driving: the hyper speed built, the speed a ramp adds, whether a turn
    // drifts, and the drift boost level.
    private static (float Hyper, float Ramp, bool Drifting, int DriftBoost) Boosting(ItemVehicle vehicle)
    {
        FrameRunner.Run(0.5f);
        float hyper = World.Field<float>(vehicle, "hyperSpeedOverTime").Value;
        float before = vehicle.rb.velocity.z;
        World.Call(vehicle, "ApplyRampBoost");
        // Twenty drift steps in a row give an allowed drift time to build up before the drift
        // boost is read. The assertion expects boost level 1.
        for (int i = 0; i < 20; i++) World.Call(vehicle, "ApplyVehicleDrift");
        World.Call(vehicle, "ApplyDriftBoost");
        // The speed change is taken on z, from before the ramp boost to after all three calls.
        return (hyper, vehicle.rb.velocity.z - before, World.Field<bool>(vehicle, "isDrifting").Value,
                World.Field<int>(vehicle, "driftBoostLevel").Value);
    }

    // The game's boosting, untouched.
    private static void AssertBoosts(ItemVehicle vehicle)
    {
        var (hyper, ramp, drifting, driftBoost) = Boosting(vehicle);
        Assert.True(hyper > 0.4f);
        Assert.Equal(3f, ramp, 3);
        Assert.True(drifting);
        Assert.Equal(1, driftBoost);
    }

    [Fact]
    public void A_driven_Hauler_boosts_only_while_the_driver_holds_Sprint()
    {
        World.Start();
        var hauler = World.Drive();
        // Without Sprint, all four readings stay at zero or false.
        Assert.Equal((0f, 0f, false, 0), Boosting(hauler));

        // The same vehicle, now with Sprint held, gets the game's values back.
        World.Hold(InputKey.Sprint);
        AssertBoosts(hauler);
    }

    [Fact]
    public void A_drift_already_under_way_still_runs_but_cannot_be_queued()
    {
        World.Start();
        var hauler = World.Drive();
        // A drift is set up as already running, with a timer and a drift queued while airborne,
        // before a frame lets the plug-in see it.
        World.Field<bool>(hauler, "isDrifting").Value = true;
        World.Field<float>(hauler, "driftTimer").Value = 1f;
        World.Field<bool>(hauler, "driftQueuedWhileAirborne").Value = true;
        FrameRunner.Frame();
        World.Call(hauler, "ApplyVehicleDrift");
        // The timer is cleared, then the game's drift builds it one step.
        Assert.Equal(Time.fixedDeltaTime, World.Field<float>(hauler, "driftTimer").Value);
        Assert.False(World.Field<bool>(hauler, "driftQueuedWhileAirborne").Value);
    }

    [Fact]
    public void An_empty_seat_never_boosts()
    {
        World.Start();
        var hauler = Level.Vehicle(Level.Hauler, new Vector3(0f, 0.3f, 0f), null, 1);
        World.Hold(InputKey.Sprint);
        // A built-up hyper speed of 5 must read 0 after half a second, so an empty seat clears it
        // and does not merely stop it growing.
        World.Field<float>(hauler, "hyperSpeedOverTime").Value = 5f;
        Assert.Equal((0f, 0f, false, 0), Boosting(hauler));
    }

    [Theory]
    [InlineData("another vehicle")]
    [InlineData("the setting off")]
    [InlineData("a client that is not the host")]
    [InlineData("the avatar sprinting")]
    public void The_game_keeps_its_boosting_for(string what)
    {
        // Only the setting case writes a .cfg that turns BoostOnlyWithSprint off. Every other case
        // starts with an empty .cfg.
        World.Start(what == "the setting off" ? "[Vehicles]\nBoostOnlyWithSprint = false\n" : "");
        var vehicle = World.Drive(what == "another vehicle" ? "Item Cart" : Level.Hauler);
        if (what == "a client that is not the host")
        {
            // The local player becomes actor 2 inside a room.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.LocalPlayer = new Player(2);
        }
        if (what == "the avatar sprinting") World.Field<bool>(PlayerAvatar.instance, "isSprinting").Value = true;

        AssertBoosts(vehicle);
    }
}
