using System.Collections.Generic;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HoverHauler.Tests;

/// <summary>
/// One process plays the Hauler's driver's client (actor 2) and then the host (actor 1, the master
/// client), who drives the Scout.
/// </summary>
public class DriverKeysTests
{
    private readonly PlayerAvatar _host, _driver;
    private readonly ItemVehicle _hauler;

    public DriverKeysTests()
    {
        World.Start();
        _host = Level.Player("Host", 1);
        _driver = Level.Player("Driver", 2);
        _hauler = Level.Vehicle(Level.Hauler, new Vector3(0f, 0.3f, 0f), _driver, 7);
        Level.Vehicle(Level.Scout, new Vector3(3f, 0.3f, 0f), _host, 8);
        PhotonNetwork.InRoom = true;
        PhotonNetwork.MasterClient = _host.photonView.Owner;
        // A frame as the host first, which starts listening for the drivers' keys.
        ActAs(_host, _host.photonView.Owner);
        FrameRunner.Frame();
    }

    // Switching to the host delivers what the client sent.
    private static void ActAs(PlayerAvatar avatar, Player player)
    {
        PlayerAvatar.instance = avatar;
        PhotonNetwork.LocalPlayer = player;
    }

    // The client holds Jump for a while, then the host runs for some seconds.
    private void Drive(Player sender, float hostSeconds)
    {
        ActAs(_driver, sender);
        World.Hold(InputKey.Jump);
        FrameRunner.Run(0.3f);
        World.Hold();
        ActAs(_host, _host.photonView.Owner);
        FrameRunner.Run(hostSeconds);
    }

    [Fact]
    public void The_drivers_Jump_reaches_the_host_and_lifts_the_vehicle_until_it_is_no_longer_repeated()
    {
        Drive(_driver.photonView.Owner, 0.5f);
        Assert.True(World.Height(_hauler) > 1f);

        // Not repeated for over 0.6 s, the key stops acting: 1.7 m, far under MaxHeight.
        FrameRunner.Run(1.5f);
        Assert.InRange(World.Height(_hauler), 1.6f, 1.8f);
    }

    [Fact]
    public void The_host_ignores_keys_from_an_actor_who_is_not_the_driver()
    {
        Drive(new Player(3), 1f);
        Assert.InRange(World.Height(_hauler), 0.45f, 0.55f);
    }

    [Fact]
    public void Leaving_the_seat_sends_one_release()
    {
        var sent = new List<object[]>();
        void Keep(EventData ev) => sent.Add((object[])ev.CustomData);
        PhotonNetwork.NetworkingClient.EventReceived += Keep;
        try
        {
            ActAs(_driver, _driver.photonView.Owner);
            World.Hold(InputKey.Jump, InputKey.Sprint);
            FrameRunner.Run(0.6f);
            _hauler.seats[0].seatedPlayer = null;
            FrameRunner.Run(1f);
            ActAs(_host, _host.photonView.Owner);
        }
        finally
        {
            PhotonNetwork.NetworkingClient.EventReceived -= Keep;
        }

        // Held keys went out every 0.25 s; the release went out once.
        Assert.Equal(new object[] { "RW.Hover", 7, 1 }, sent[0]);
        Assert.Equal(3, sent.FindAll(e => e[0] is "RW.Hover" && e[2] is 1).Count);
        Assert.Equal(new object[] { "RW.Hover", 7, 0 }, sent.FindLast(e => e[0] is "RW.Hover"));
        Assert.Single(sent, e => e[0] is "RW.Hover" && e[2] is 0);
        Assert.Single(sent, e => e[0] is "RW.HoverSprint" && e[2] is false);
    }
}
