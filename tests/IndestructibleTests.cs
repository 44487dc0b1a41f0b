/*
 * Checks that the Hauler's battery loses nothing from a crash or an enemy hit, and that a charge
 * still raises it. The game's losses are kept for other vehicles and when Indestructible is off.
 * CrashAndCharge records the battery after each round of a crash and a hit, then adds 20. For a
 * vehicle that loses, this reads 60 − 20 = 40, then 40 + 20 − 20 = 40. The Hauler reads 60, then
 * 60 + 20 = 80.
 */
using Example;
using UnityEngine;
using Xunit;

namespace HoverHauler.Tests;

public class IndestructibleTests
{
    // A parked vehicle at 60% is hit twice, charged to 80%, and hit twice again.
    private static float[] CrashAndCharge(string name, string cfg = "")
    {
        World.Start(cfg);
        var vehicle = Level.Vehicle(name, new Vector3(0f, 0.3f, 0f), null, 1);
        var battery = vehicle.GetComponent<ItemBattery>();
        battery.batteryLife = 60f;
        FrameRunner.Frame();
        var levels = new float[2];
        for (int i = 0; i < 2; i++)
        {
            // A crash: the body stops dead from 10 m/s.
            vehicle.rb.velocity = new Vector3(10f, 0f, 0f);
            FrameRunner.Frame();
            vehicle.rb.velocity = Vector3.zero;
            FrameRunner.Frame();
            World.Call(vehicle, "ApplyEnemyHitDurabilityLoss");
            levels[i] = battery.batteryLife;
            battery.batteryLife += 20f;
            FrameRunner.Frame();
        }
        return levels;
    }

    [Fact]
    public void The_Hauler_keeps_its_battery_through_crashes_and_enemy_hits_and_keeps_its_charge()
    {
        Assert.Equal(new[] { 60f, 80f }, CrashAndCharge(Level.Hauler));
    }

    [Theory]
    [InlineData("Item Cart", "")]
    [InlineData(Level.Scout, "[Vehicles]\nIndestructible = false\n")]
    public void Other_vehicles_and_the_setting_off_keep_the_games_losses(string name, string cfg)
    {
        Assert.Equal(new[] { 40f, 40f }, CrashAndCharge(name, cfg));
    }
}
