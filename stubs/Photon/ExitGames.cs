// Stand-in for Photon's ExitGames.Client.Photon types (event data, property hashtable, send options).
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws here, but Photon's Hashtable indexer returns null for a missing
    /// key.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliable;
        public static readonly SendOptions SendReliable = new SendOptions { Reliable = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliable = false };
    }
}
