// The program's start, doing the host's part: the stand-in loader loads the plug-in from its built
// assembly, then one small level runs in single player with the local player driving the Hauler.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Example;

/// <summary>
/// Builds what a level holds. A box's centre is its object's position.
/// </summary>
public static class Level
{
    public const string Hauler = "Item Semiscooter";
    public const string Scout = "Item Semiscooter Small";

    // Settings go to BepInEx/config under the game folder.
    public static List<BaseUnityPlugin> LoadPlugin(string gameFolder) =>
        Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "HoverHauler.dll"), gameFolder);

    public static GameObject Box(string name, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(name);
        box.transform.position = centre;
        box.AddComponent<Collider>().size = size;
        return box;
    }

    public static PlayerAvatar Player(string name, int actor)
    {
        var player = new GameObject(name).AddComponent<PlayerAvatar>();
        player.photonView = player.gameObject.AddComponent<PhotonView>();
        player.photonView.Owner = new Player(actor);
        return player;
    }

    // A 1 x 0.6 x 1.6 m body with a driver's and a passenger's seat, a battery, a grab object and a
    // network view, ready to drive.
    public static ItemVehicle Vehicle(string name, Vector3 position, PlayerAvatar driver, int viewId)
    {
        var body = Box(name, position, new Vector3(1f, 0.6f, 1.6f));
        body.AddComponent<Rigidbody>();
        body.AddComponent<ItemBattery>();
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhotonView>().ViewID = viewId;
        var vehicle = body.AddComponent<ItemVehicle>();
        vehicle.seats = new[] { new ItemVehicle.VehicleSeat { seatedPlayer = driver }, new ItemVehicle.VehicleSeat() };
        vehicle.currentState = ItemVehicle.State.Drivable;
        return vehicle;
    }
}

internal static class Program
{
    private static void Main()
    {
        Level.LoadPlugin(AppContext.BaseDirectory);
        SemiFunc.CurrentRun = SemiFunc.Run.Level;
        Level.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        PlayerAvatar.instance = Level.Player("Player", 1);
        var vehicle = Level.Vehicle(Level.Hauler, new Vector3(0f, 0.3f, 0f), PlayerAvatar.instance, 1);
        var body = vehicle.GetComponent<Collider>();

        // Jump for 1.5 s, then Crouch for 1.5 s, then nothing; the driver gets out at 4.5 s.
        for (int frame = 0; frame <= 300; frame++)
        {
            float t = frame * Time.fixedDeltaTime;
            SemiFunc.KeysHeld.Clear();
            if (frame < 75) SemiFunc.KeysHeld.Add(InputKey.Jump);
            else if (frame < 150) SemiFunc.KeysHeld.Add(InputKey.Crouch);
            if (frame == 225) vehicle.seats[0].seatedPlayer = null;
            if (frame % 25 == 0) Console.WriteLine($"{t:0.0} s: the Hauler is {body.bounds.min.y:0.00} m above the floor");
            FrameRunner.Frame();
        }
    }
}
