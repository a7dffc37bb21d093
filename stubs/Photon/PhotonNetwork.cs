// Stand-in for Photon.Pun's PhotonNetwork: one local client, master of its room (unless the host hands that to a puppet), no real network.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    /// <summary>
    /// Empty here, so RPC handlers get no Sender or SentServerTime, which PUN's PhotonMessageInfo
    /// carries.
    /// </summary>
    public struct PhotonMessageInfo { }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer = new Player(1, "Host");
        public static Room CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => InRoom && CurrentRoom.Players.TryGetValue(PhotonHost.MasterActor, out var m) ? m : null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static double Time => UnityEngine.Time.unscaledTime;

        public static void AddCallbackTarget(object target) { if (!PhotonHost.Callbacks.Contains(target)) PhotonHost.Callbacks.Add(target); }
        public static void RemoveCallbackTarget(object target) { PhotonHost.Callbacks.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var o = raiseEventOptions ?? new RaiseEventOptions();
            PhotonHost.Outbox.Add(new SentEvent { Code = eventCode, Content = eventContent, Receivers = o.Receivers, TargetActors = o.TargetActors,
                Reliable = sendOptions.Reliable, Frame = UnityEngine.Time.frameCount });
            bool local = o.TargetActors != null ? o.TargetActors.Contains(LocalPlayer.ActorNumber) : o.Receivers == ReceiverGroup.All || o.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (local) PhotonHost.Queue.Add(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // There is no master-client check, and group and data are ignored; PUN's
            // InstantiateRoomObject refuses callers that are not the master client.
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, position, rotation);
            foreach (var v in go.GetComponentsInChildren<PhotonView>(true)) { v.ViewID = PhotonView.NextId(); v.Owner = null; }
            return go;
        }

        /// <summary>
        /// Does nothing here; PUN deletes the view's buffered RPCs.
        /// </summary>
        public static void RemoveRPCs(PhotonView targetPV) { }
    }
}
