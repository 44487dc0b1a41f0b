/*
 * Checks the hover physics of a driven vehicle. This covers the resting height, climbing and
 * sinking with Jump and Crouch, clearance under a ceiling, pitching up stairs, settling once the
 * seat is empty, giving the game's constraints back when grabbed, and which vehicles hover for
 * each setting and kind of level. Each test starts the World afresh and advances physics with
 * FrameRunner. It measures height as the bottom of the body's collider, reads private fields by
 * reflection and looks for the plug-in's log lines.
 */
using System;
using Example;
using UnityEngine;
using Xunit;

namespace HoverHauler.Tests;

public class HoverTests
{
    [Fact]
    public void A_driven_Hauler_hovers_at_the_drivers_height()
    {
        World.Start();
        var hauler = World.Drive();

        FrameRunner.Run(1.5f);
        // The body rests at the default height of 0.5 m, within 0.05 m.
        Assert.InRange(World.Height(hauler), 0.45f, 0.55f);
        Assert.True(World.Field<bool>(hauler, "isFrontGrounded").Value && World.Field<bool>(hauler, "isBackGrounded").Value);

        World.Hold(InputKey.Jump);
        // From 0.5 m up to a MaxHeight of 4 m at a ClimbSpeed of 2 m/s takes (4 − 0.5) / 2 = 1.75
        // s, so 3 s is enough to settle there.
        FrameRunner.Run(3f);
        Assert.InRange(World.Height(hauler), 3.95f, 4.05f);

        World.Hold(InputKey.Crouch);
        // Going down from 4 m to a MinHeight of 0.25 m takes (4 − 0.25) / 2 = 1.875 s, within the
        // 3 s.
        FrameRunner.Run(3f);
        Assert.InRange(World.Height(hauler), 0.2f, 0.3f);
    }

    [Fact]
    public void A_ceiling_keeps_the_body_its_clearance_below_it()
    {
        World.Start();
        // A box centred at 3 m and 1 m tall has its underside at 2.5 m.
        Level.Box("Ceiling", new Vector3(0f, 3f, 0f), new Vector3(10f, 1f, 10f));
        var hauler = World.Drive();

        World.Hold(InputKey.Jump);
        FrameRunner.Run(3f);
        // The body's centre 1.2 m below the ceiling at 2.5 m.
        Assert.InRange(hauler.rb.worldCenterOfMass.y, 1.25f, 1.35f);
    }

    // Five treads 0.25 m deep and 0.15 m high, from 0.9 m ahead of the body's centre.
    [Theory]
    [InlineData(0f, 0f, "nose up 31 deg.")]
    [InlineData(180f, 0.5f, "backing up them, back end up 31 deg.")]
    public void Stairs_ahead_pitch_the_body_up_them(float heading, float speed, string logged)
    {
        World.Start();
        for (int i = 0; i < 5; i++)
            Level.Box("Tread", new Vector3(0f, 0.075f * (i + 1), 1.025f + 0.25f * i), new Vector3(1f, 0.15f * (i + 1), 0.25f));
        var hauler = World.Drive();
        // Heading 180 faces away from the stairs, and a speed of +0.5 m/s on z backs the body onto
        // them.
        hauler.rb.rotation = Quaternion.Euler(0f, heading, 0f);
        hauler.rb.velocity = new Vector3(0f, 0f, speed);

        FrameRunner.Run(1f);
        float pitch = MathF.Asin((hauler.rb.rotation * Vector3.forward).y) * Mathf.Rad2Deg;
        // When backing up, the nose points down, so the sign of the pitch is flipped. Both cases
        // expect 15 to 32 degrees.
        Assert.InRange(speed > 0f ? -pitch : pitch, 15f, 32f);
        Assert.Contains("[Hover] Stairs going up ahead: rising 0.75 m, " + logged, World.Log);
    }

    // Past the floor's edge at z = 5 lies a floor 6 m lower, or nothing, with or without a death
    // pit above it.
    [Theory]
    [InlineData(true, false)]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Left_alone_it_settles_to_the_floor_unless_over_a_death_pit(bool lowerFloor, bool deathPit)
    {
        World.Start();
        // The lower floor's top is at −6 m. The pit trigger spans −5 to −3 m, between the two
        // floors.
        if (lowerFloor) Level.Box("Lower floor", new Vector3(0f, -6.5f, 15f), new Vector3(10f, 1f, 20f));
        if (deathPit)
        {
            var pit = new GameObject("Death pit");
            pit.AddComponent<HurtCollider>().deathPit = true;
            var trigger = Level.Box("Pit trigger", new Vector3(0f, -4f, 15f), new Vector3(10f, 2f, 20f));
            trigger.GetComponent<Collider>().isTrigger = true;
            trigger.transform.parent = pit.transform;
        }
        var hauler = World.Drive();
        // Starting at z 3.5 and moving at 2 m/s pushes the body out past the floor's edge at z 5.
        hauler.rb.position = new Vector3(0f, 0.3f, 3.5f);
        hauler.rb.velocity = new Vector3(0f, 0f, 2f);
        FrameRunner.Run(1.5f);
        hauler.rb.velocity = Vector3.zero;
        // Only a lower floor with no pit over it lets the body go below floor height.
        bool held = !lowerFloor || deathPit;

        // Crouching at the lowest height lets it down toward a solid floor only.
        World.Hold(InputKey.Crouch);
        FrameRunner.Run(1f);
        if (held) Assert.InRange(World.Height(hauler), 0.2f, 0.3f);
        else Assert.True(World.Height(hauler) < -0.5f);
        Assert.Equal(held, World.Log.Contains("[Hover] Crouch over a death pit: not going lower."));

        World.Hold();
        hauler.seats[0].seatedPlayer = null;
        // A held body rests at floor height 0. Otherwise it rests on the lower floor at −6 m.
        float rest = held ? 0f : -6f;
        for (int frame = 0; frame < 200; frame++)
        {
            FrameRunner.Frame();
            // Above the last 0.1 m, no faster than SettleSpeed, passed by at most one step of gravity.
            if (World.Height(hauler) > rest + 0.1f)
                Assert.True(hauler.rb.velocity.y > -2.5f + Physics.gravity.y * Time.fixedDeltaTime - 0.01f);
        }
        Assert.InRange(World.Height(hauler), rest - 0.05f, rest + 0.05f);
        Assert.Contains(held ? "over a death pit, so it stays floating at floor height." : "settling to the ground.", World.Log);
    }

    [Fact]
    public void A_player_outside_the_seats_who_grabs_the_parked_vehicle_gets_the_games_constraints_back()
    {
        World.Start();
        var hauler = World.Drive();
        FrameRunner.Run(0.5f);
        hauler.seats[0].seatedPlayer = null;
        FrameRunner.Run(0.5f);
        // Once the seat is empty, only rotation about X and Z is frozen.
        Assert.Equal(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ, hauler.rb.constraints);

        var grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
        grabber.playerAvatar = Level.Player("Other", 2);
        // A grab by another player, actor 2, must give back RigidbodyConstraints.None within one
        // frame.
        hauler.GetComponent<PhysGrabObject>().playerGrabbing.Add(grabber);
        FrameRunner.Frame();
        Assert.Equal(RigidbodyConstraints.None, hauler.rb.constraints);
    }

    // The Hauler at x = -3 and the Scout at x = 3, each with a driver.
    [Theory]
    [InlineData("[Vehicles]\nHauler = false\n", SemiFunc.Run.Level, false, true)]
    [InlineData("[Vehicles]\nScout = false\n", SemiFunc.Run.Shop, true, false)]
    [InlineData("", SemiFunc.Run.Menu, false, false)]
    public void The_settings_and_the_kind_of_level_pick_what_hovers(string cfg, SemiFunc.Run run, bool hauler, bool scout)
    {
        World.Start(cfg);
        SemiFunc.CurrentRun = run;
        // Player 1 drives the Hauler and the player "Other", actor 2, drives the Scout. A height
        // above 0.4 m counts as hovering, since the body would otherwise rest at 0. In the menu
        // case neither vehicle hovers.
        var vehicles = new[] { World.Drive(Level.Hauler, -3f), Level.Vehicle(Level.Scout, new Vector3(3f, 0.3f, 0f), Level.Player("Other", 2), 2) };
        FrameRunner.Run(1f);
        Assert.Equal(new[] { hauler, scout }, Array.ConvertAll(vehicles, v => World.Height(v) > 0.4f));
    }
}
