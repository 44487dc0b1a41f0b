using System;
using System.IO;
using Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The host, the game and the plug-in keep their state in statics, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoverHauler.Tests;

/// <summary>
/// Starts the plug-in afresh through the stand-in loader, as the host does, over an empty level in
/// single player with a 10 x 10 m floor whose top is at 0.
/// </summary>
internal static class World
{
    private static readonly string Game = Path.Combine(Path.GetTempPath(), "hoverhauler-tests");
    internal static readonly string Cfg = Path.Combine(Game, "BepInEx", "config", Plugin.GUID + ".cfg");
    private static StringWriter _log;

    internal static string Log => _log.ToString();

    // The .cfg file holds these lines before the start. The last start's patches go first, as
    // they would with the game process that held them.
    internal static void Start(string cfg = "")
    {
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        foreach (var obj in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(obj);
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, cfg);
        Console.SetOut(_log = new StringWriter());
        SemiFunc.CurrentRun = SemiFunc.Run.Level;
        SemiFunc.KeysHeld.Clear();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.LocalPlayer = null;
        PlayerAvatar.instance = null;
        Level.LoadPlugin(Game);
        Level.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(10f, 1f, 10f));
    }

    // The local player drives a vehicle that rests on the floor.
    internal static ItemVehicle Drive(string name = Level.Hauler, float x = 0f)
    {
        PlayerAvatar.instance = Level.Player("Player", 1);
        return Level.Vehicle(name, new Vector3(x, 0.3f, 0f), PlayerAvatar.instance, 1);
    }

    internal static void Hold(params InputKey[] keys)
    {
        SemiFunc.KeysHeld.Clear();
        SemiFunc.KeysHeld.UnionWith(keys);
    }

    // How high the bottom of the body is.
    internal static float Height(ItemVehicle vehicle) => vehicle.GetComponent<Collider>().bounds.min.y;

    internal static Traverse<T> Field<T>(object obj, string name) => Traverse.Create(obj).Field<T>(name);

    internal static void Call(ItemVehicle vehicle, string method) => Traverse.Create(vehicle).Method(method).GetValue();
}
