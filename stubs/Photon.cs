// Stand-in for Photon networking (a plain stand-in, not the service): one room in one process. The
// server holds each raised event and hands it to the master client's EventReceived handlers, with
// Sender set to the actor that raised it, once this process plays the master client.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<EventData> Held = new();
        private static Player _local;

        public static bool InRoom;
        public static Player MasterClient;
        public static bool IsMasterClient => InRoom && _local == MasterClient;
        public static LoadBalancingClient NetworkingClient { get; } = new();

        // Switching this process to the master client's role delivers what the server holds.
        public static Player LocalPlayer
        {
            get => _local;
            set
            {
                _local = value;
                Deliver();
            }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Held.Add(new EventData { Code = eventCode, CustomData = eventContent, Sender = _local.ActorNumber });
            Deliver();
            return true;
        }

        private static void Deliver()
        {
            if (!IsMasterClient) return;
            var events = Held.ToArray();
            Held.Clear();
            foreach (var ev in events) NetworkingClient.Receive(ev);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public static PhotonView Find(int viewID)
        {
            foreach (var view in FindObjectsOfType<PhotonView>())
                if (view.ViewID == viewID) return view;
            return null;
        }
    }
}
