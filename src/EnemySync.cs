/*
 * On the host, Update sends a reliable event to everyone else every Interval seconds. The event
 * carries two parallel arrays: each enemy's view id, and whether that enemy is spawned and shown.
 * OnEvent on the other players compares each entry with the local enemy and counts disagreements
 * per id in mismatch. On the second disagreement in a row it calls ForceSpawn or ForceDespawn,
 * which set the Spawned field and the enable object directly.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    // Alle zwei Sekunden meldet der Host allen anderen, welche seiner Gegner gespawnt und
    // sichtbar sind. Weicht ein Client zweimal in Folge davon ab, holt er den Stand nach.
    // Nachholen ruft die normale Spawn-Sequenz auf (Health.OnSpawn, StateStunned.Spawn,
    // StuckReset, StateSpawn.OnSpawn, Enemy.Spawn).

    internal class EnemySync : MonoBehaviour, IOnEventCallback
    {
        public const byte Ev = 173;
        const float Interval = 2f;
        /// <summary>
        /// Counts consecutive disagreements per view id. A matching report removes the entry.
        /// </summary>
        readonly Dictionary<int, int> mismatch = new Dictionary<int, int>();
        float next;

        void Awake() { PhotonNetwork.AddCallbackTarget(this); }
        void OnDestroy() { PhotonNetwork.RemoveCallbackTarget(this); }

        void Update()
        {
            // Only the master client sends, and only during a level.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !SemiFunc.RunIsLevel()) return;
            if (Time.time < next) return;
            next = Time.time + Interval;
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            var ids = new List<int>();
            var act = new List<bool>();
            foreach (var ep in ed.enemiesSpawned)
            {
                // Enemies without an enable object or view are left out of both lists, keeping ids
                // and act equally long.
                if (ep == null || ep.EnableObject == null) continue;
                var pv = ep.GetComponent<PhotonView>();
                if (pv == null) continue;
                ids.Add(pv.ViewID);
                // wirklich gespawnt und sichtbar
                act.Add(Acc.Get<bool>(ep, "Spawned", false) && ep.EnableObject.activeSelf);
            }
            // Nothing is sent when no enemy qualifies.
            if (ids.Count == 0) return;
            var opt = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(Ev, new object[] { ids.ToArray(), act.ToArray() }, opt, SendOptions.SendReliable);
        }

        public void OnEvent(EventData e)
        {
            // Reports are accepted only on non-hosts, and only from the current master client.
            if (e.Code != Ev || PhotonNetwork.IsMasterClient) return;
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            object[] a = e.CustomData as object[];
            if (a == null || a.Length < 2) return;
            // Both arrays must be present and of equal length; otherwise the whole report is
            // dropped.
            if (!(a[0] is int[] ids) || !(a[1] is bool[] act) || ids.Length != act.Length) return;
            for (int i = 0; i < ids.Length; i++)
            {
                // Ids that no longer resolve to an enemy here are passed over.
                PhotonView pv = PhotonView.Find(ids[i]);
                EnemyParent ep = pv != null ? pv.GetComponent<EnemyParent>() : null;
                if (ep == null || ep.EnableObject == null) continue;
                if ((Acc.Get<bool>(ep, "Spawned", false) && ep.EnableObject.activeSelf) == act[i]) { mismatch.Remove(ids[i]); continue; }
                // erst bei zwei abweichenden Meldungen in Folge nachholen
                mismatch.TryGetValue(ids[i], out int n);
                // The first disagreement stores 1 and waits. The next report, 2 s later, makes n =
                // 2 and corrects the state.
                if (++n < 2) { mismatch[ids[i]] = n; continue; }
                mismatch.Remove(ids[i]);
                if (act[i]) ForceSpawn(ep);
                else ForceDespawn(ep);
            }
        }

        // ein einzelner Fehler in einer Zusatzroutine darf nicht das ganze Nachholen abbrechen
        static void Try(Action a)
        {
            try { a(); } catch (Exception ex) { Plugin.Log.LogWarning($"[SelteRel][GEGNER] {ex.Message}"); }
        }

        static void ForceSpawn(EnemyParent ep)
        {
            Plugin.Log.LogWarning($"[SelteRel][GEGNER] {ep.enemyName} beim Host gespawnt, hier unsichtbar – nachgeholt");
            // The flag and object are set first, so the enemy shows even when no Enemy component
            // is found below.
            Acc.Set(ep, "Spawned", true);
            ep.EnableObject.SetActive(true);
            Enemy en = Acc.Get<Enemy>(ep, "Enemy", null);
            if (en == null) return;
            // Each routine runs only if the enemy has the matching part, and each in its own Try
            // so that one failure leaves the rest running.
            Try(() => { if (Acc.Get<bool>(en, "HasHealth", false)) Acc.Get<EnemyHealth>(en, "Health", null)?.OnSpawn(); });
            Try(() => { if (Acc.Get<bool>(en, "HasStateStunned", false)) Acc.Get<EnemyStateStunned>(en, "StateStunned", null)?.Spawn(); });
            Try(() => { if (Acc.Get<bool>(en, "HasJump", false)) Acc.Get<EnemyJump>(en, "Jump", null)?.StuckReset(); });
            Try(() => Acc.Get<EnemyStateSpawn>(en, "StateSpawn", null)?.OnSpawn?.Invoke());
            Try(() => en.Spawn());
        }

        /// <summary>
        /// Despawning only clears the flag and hides the object; no enemy routines run.
        /// </summary>
        static void ForceDespawn(EnemyParent ep)
        {
            Plugin.Log.LogWarning($"[SelteRel][GEGNER] {ep.enemyName} beim Host weg, hier noch sichtbar – entfernt");
            Acc.Set(ep, "Spawned", false);
            ep.EnableObject.SetActive(false);
        }
    }
}
