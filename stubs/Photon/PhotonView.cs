// Stand-in for Photon.Pun's PhotonView: a view id registry and local RPC calls by reflection.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        internal static Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int lastId;
        internal static int NextId() => ++lastId;

        public Player Owner;
        int viewId;
        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId != 0 && Views.TryGetValue(viewId, out var old) && old == this) Views.Remove(viewId);
                viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        // Clones carry the template's id: they get a fresh one.
        void Awake()
        {
            if (viewId == 0 || (Views.TryGetValue(viewId, out var other) && other != this && other != null)) ViewID = NextId();
            else Views[viewId] = this;
        }

        void OnDestroy() { if (Views.TryGetValue(viewId, out var v) && v == this) Views.Remove(viewId); }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        /// <summary>
        /// Runs the method on this client at once whatever the target, and calls any method of that
        /// name even without the [PunRPC] attribute, and sends nothing; PUN invokes only [PunRPC]
        /// methods and also delivers the call to the other clients.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            foreach (var c in GetComponents<MonoBehaviour>())
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    var args = ps.Length == parameters.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(default(PhotonMessageInfo)).ToArray() : parameters;
                    m.Invoke(c, args);
                    break;
                }
        }

        public void RefreshRpcMonoBehaviourCache() { }

        internal static void Clear() { Views.Clear(); lastId = 0; }
    }
}
