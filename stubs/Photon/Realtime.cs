// Stand-in for Photon.Realtime: players, room, event options and callback interfaces (one local client).
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public Hashtable CustomProperties = new Hashtable();
        public Player(int actor, string nick) { ActorNumber = actor; NickName = nick; }

        // Applied at once; room callbacks hear about it.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
        {
            // expectedProperties and webFlags are ignored and the result is always true; PUN uses
            // expectedProperties as a check-and-set the server can refuse.
            var changed = new Hashtable();
            foreach (var kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key); else CustomProperties[kv.Key] = kv.Value;
                changed[kv.Key] = kv.Value;
            }
            Pun.PhotonHost.ForRoomCallbacks(c => c.OnPlayerPropertiesUpdate(this, changed));
            return true;
        }
        public override string ToString() => "#" + ActorNumber + " " + NickName;
    }

    public class Room
    {
        public string Name;
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
