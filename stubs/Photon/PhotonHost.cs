// Host side of the Photon stand-in: the room, puppets (remote players), injected events and the out-box.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class SentEvent
    {
        public byte Code; public object Content; public ReceiverGroup Receivers; public int[] TargetActors; public bool Reliable; public int Frame;
    }

    public static class PhotonHost
    {
        public static List<SentEvent> Outbox = new List<SentEvent>();
        public static int MasterActor = 1;   // the room's master client: the local player (1) or a puppet
        internal static List<object> Callbacks = new List<object>();
        internal static List<EventData> Queue = new List<EventData>();

        // Events reach the local callbacks at the start of the next frame, in the order sent;
        // events raised during delivery wait for the frame after.
        static PhotonHost() { EngineLoop.PreFrame += Deliver; }

        static void Deliver()
        {
            if (Queue.Count == 0) return;
            var batch = Queue.ToArray();
            Queue.Clear();
            foreach (var e in batch)
                foreach (var c in Live<IOnEventCallback>()) c.OnEvent(e);
        }

        static List<T> Live<T>() => Callbacks.OfType<T>().Where(c => !(c is UnityEngine.Object o) || o != null).ToList();
        internal static void ForRoomCallbacks(Action<IInRoomCallbacks> a) { foreach (var c in Live<IInRoomCallbacks>()) a(c); }

        public static void JoinRoom(string name = "room")
        {
            var me = PhotonNetwork.LocalPlayer;
            me.ActorNumber = 1;
            me.CustomProperties.Clear();
            PhotonNetwork.CurrentRoom = new Room { Name = name };
            PhotonNetwork.CurrentRoom.Players[1] = me;
        }

        public static void LeaveRoom() { PhotonNetwork.CurrentRoom = null; Queue.Clear(); }

        public static Player AddPuppet(int actor, string nick)
        {
            var p = new Player(actor, nick);
            PhotonNetwork.CurrentRoom.Players[actor] = p;
            ForRoomCallbacks(c => c.OnPlayerEnteredRoom(p));
            return p;
        }

        public static void RemovePuppet(int actor)
        {
            // Removing the master's puppet picks no new master, so MasterClient becomes null, and
            // fires no OnMasterClientSwitched, as Photon would.
            if (!PhotonNetwork.CurrentRoom.Players.Remove(actor, out var p)) return;
            ForRoomCallbacks(c => c.OnPlayerLeftRoom(p));
        }

        public static void Inject(int senderActor, byte code, object content)
            => Queue.Add(new EventData { Code = code, CustomData = content, Sender = senderActor });

        public static void Reset()
        {
            LeaveRoom();
            MasterActor = 1;
            Outbox.Clear();
            Callbacks.Clear();
            PhotonNetwork.LocalPlayer.CustomProperties.Clear();
            PhotonView.Clear();
        }
    }
}
