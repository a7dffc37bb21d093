/*
 * Runs a money levy for a boss player and the player they have a pact with. On the master client
 * or in singleplayer, BossMoney picks two or three valuables per level as boss objects and
 * remembers who last grabbed each one. When one of them loses value while the pacted player was
 * its last holder, the loss goes into a boss pool and a pact pool, split by a share that the boss
 * chooses. The two Harmony patches feed those losses in from breaking and destroying. Pools and
 * object ids are sent to the boss and the pacted player through Photon events, at most every 0.25
 * s and only when something changed. On the boss's client, the received ids become red outlines
 * and on-screen marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UI = UnityEngine.UI;

namespace SelteRel {

    internal class Offer {
        public string id;
        public int price;
        public bool bought;
    }

    /// <summary>
    /// Runs on every client. The host half keeps the real pools, tracked objects and share, while
    /// the client half only mirrors MyPool, Share and the marked ids that the host sends.
    /// </summary>
    internal class BossMoney : MonoBehaviour, IOnEventCallback {

        /// <summary>
        /// Set in Awake. The Harmony patches reach the component through this field and check it
        /// for null first.
        /// </summary>
        internal static BossMoney Instance;

        // local view of the own pool
        internal float MyPool;

        /// <summary>
        /// Percentage from 0 to 100 of each payout that goes to the pacted player. RequestShare
        /// sets it locally, and the host's money event overwrites it, but only on the boss.
        /// </summary>
        internal int Share;

        // fraction of the haul goal the boss objects may add up to
        private const float Budget = 0.15f;

        /// <summary>
        /// Payload is object[] { toBoss, pool, share }. EventShare carries a single int percent,
        /// and EventObjects carries an int[] of ids.
        /// </summary>
        public const byte EventMoney = 186;
        public const byte EventShare = 187;
        public const byte EventObjects = 172;

        /// <summary>
        /// Host-only list of the current level's boss objects.
        /// </summary>
        private readonly List<Tracked> tracked = new List<Tracked>();
        /// <summary>
        /// Actor numbers seen on the last tick, with -1 meaning none. HostTick compares them with
        /// BossState to detect a change and reset.
        /// </summary>
        private int hostBoss = -1;
        private int hostPact = -1;
        private float bossPool;
        private float pactPool;
        /// <summary>
        /// The host's authoritative share, which HostLoss uses for the split.
        /// </summary>
        private int hostShare;
        /// <summary>
        /// Instance ID of the LevelGenerator whose objects were already chosen, so that Select
        /// succeeds once per level.
        /// </summary>
        private int selectedLevel;
        /// <summary>
        /// Earliest Time.time at which Select may run. 0 means it is not scheduled.
        /// </summary>
        private float selectAt;
        /// <summary>
        /// Dirty flags collect changes between syncs so that each kind of event is sent at most
        /// once per 0.25 s.
        /// </summary>
        private bool dirtyMoney;
        private bool dirtyObjects;
        private float syncTimer;
        private float outlineTimer;
        /// <summary>
        /// Marks only appear for objects within 14 units of the camera, and at most once every 10 s
        /// per id.
        /// </summary>
        private const float MarkRange = 14f;
        private const float MarkCooldown = 10f;

        private static readonly Color MarkCorner = new Color(0.9f, 0.06f, 0.04f, 1f);
        private static readonly Color MarkMiddle = new Color(0.55f, 0f, 0f, 0.18f);
        private static readonly Color OutlineColor = new Color(0.85f, 0.03f, 0.02f, 1f);

        /// <summary>
        /// Time each id was last marked, used for the cooldown.
        /// </summary>
        private readonly Dictionary<int, float> lastMarked = new Dictionary<int, float>();
        private readonly Dictionary<int, List<GameObject>> outlines = new Dictionary<int, List<GameObject>>();

        /// <summary>
        /// Ids from the host: Photon view IDs in a room, Unity instance IDs offline.
        /// </summary>
        private int[] marked = new int[0];

        /// <summary>
        /// payable starts at the object's value and shrinks with each payout, so one object never
        /// pays out more than that in total. lastActor is -1 until someone grabs the object.
        /// </summary>
        private class Tracked {
            public PhysGrabObject obj;
            public ValuableObject valuable;
            public float payable;
            public int lastActor = -1;
        }

        void Awake() {
            Instance = this;
            // Registers for OnEvent. OnDestroy removes the registration again.
            PhotonNetwork.AddCallbackTarget(this);
        }

        void OnDestroy() { PhotonNetwork.RemoveCallbackTarget(this); }

        /// <summary>
        /// Returns 0 when not in a room.
        /// </summary>
        static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        // client: display and assurance
        void Update() {
            var s = BossState.Instance;
            // With no boss, or when the local player is neither boss nor pacted, the local pool,
            // share and marks are cleared on every frame.
            if (s.BossActor < 0) {
                MyPool = 0f;
                Share = 0;
                marked = new int[0];
            }
            else if (!s.LocalIsBoss && !s.LocalIsPacted) {
                MyPool = 0f; Share = 0;
                marked = new int[0];
            }

            // The host logic runs inside the same Update, so on the host both halves run each
            // frame.
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostTick(s);

            // Unscaled time keeps the refresh going when the time scale is changed. Marks are
            // shown only to the boss inside a level; passing false removes every outline.
            outlineTimer -= Time.unscaledDeltaTime;
            if (outlineTimer <= 0f) {
                outlineTimer = 0.25f;
                RefreshMarks(s.LocalIsBoss && SemiFunc.RunIsLevel());
            }
        }

        // host

        void HostTick(BossState s) {
            // a new boss starts from scratch
            if (s.BossActor != hostBoss) {
                // A new boss, or the boss going away (-1), resets pools, share, tracked objects
                // and selection. The dirty flags then push the zeroed state.
                hostBoss = s.BossActor;
                hostPact = -1;
                bossPool = 0f; pactPool = 0f;
                hostShare = 0;
                tracked.Clear();
                selectedLevel = 0;
                dirtyMoney = true; dirtyObjects = true;
            }
            // The pact pool and share are dropped only when there was a previous pact, so a first
            // pact keeps them. Clearing lastActor stops grabs made before the change from counting
            // for the new pacted player.
            if (s.PactedActor != hostPact) {
                // the pact pool is dropped when the pact changes
                if (hostPact >= 0) { pactPool = 0f; hostShare = 0; }
                hostPact = s.PactedActor;
                foreach (var t in tracked) t.lastActor = -1;
                dirtyMoney = true; dirtyObjects = true;
            }

            // the level's objectives are not drawn until generated
            var level = LevelGenerator.Instance;
            // Acc.Get reads a non-public member by name, with a default. Outside a level or before
            // generation, tracked objects are dropped and any scheduled selection is cancelled.
            if (level == null || !SemiFunc.RunIsLevel() || !Acc.Get<bool>(level, "Generated", false)) {
                if (tracked.Count > 0) { tracked.Clear(); dirtyObjects = true; }
                selectAt = 0f;
            }
            // pick the objectives a few seconds after generation
            else if (hostBoss >= 0 && selectedLevel != level.GetInstanceID()) {
                // The first tick schedules selection 6 s later. If Select returns false, selectAt
                // stays in the past and Select is retried on every tick.
                if (selectAt <= 0f) selectAt = Time.time + 6f;
                else if (Time.time >= selectAt && Select()) {
                    selectedLevel = level.GetInstanceID();
                    selectAt = 0f;
                    dirtyObjects = true;
                }
            }

            // Iterates backwards so that RemoveAt does not skip entries. Destroyed Unity objects
            // compare equal to null here.
            for (int i = tracked.Count - 1; i >= 0; i--) {
                var t = tracked[i];
                if (t.obj == null) {
                    tracked.RemoveAt(i);
                    dirtyObjects = true;
                    continue;
                }
                // remember who grabbed last
                var by = t.obj.playerGrabbing;
                if (by != null && by.Count > 0) {
                    // When several players hold the object, the last entry in playerGrabbing
                    // counts as the grabber.
                    var g = by[by.Count - 1];
                    var p = g != null ? g.playerAvatar : null;
                    if (p != null) t.lastActor = SoulPlayers.ActorOf(p);
                }
            }

            syncTimer -= Time.unscaledDeltaTime;
            // Sends are throttled to every 0.25 s.
            if (syncTimer > 0) return;
            syncTimer = 0.25f;

            if (dirtyMoney) { dirtyMoney = false; SendMoney(); }
            if (dirtyObjects) { dirtyObjects = false; SendObjects(); }
        }

        // Spends from a pool; true for the boss',
        // false for the pact's.
        internal bool HostTrySpend(bool boss, float amount) {
            // The 0.01 margin absorbs float rounding, so a pool of 9.995 can still pay 10. The
            // result is clamped at 0.
            float pool = boss ? bossPool : pactPool;
            if (pool + 0.01f < amount) return false;
            if (boss) bossPool = Mathf.Max(0f, bossPool - amount);
            else pactPool = Mathf.Max(0f, pactPool - amount);
            dirtyMoney = true;
            return true;
        }

        internal void HostGrant(bool boss, float amount) {
            if (boss) bossPool += amount; else pactPool += amount;
            dirtyMoney = true;
        }

        internal bool HostIsBossObject(PhysGrabObject o) {
            // Matches by object reference.
            return tracked.Any(t => t.obj == o);
        }

        // host: the levy

        internal bool HostTrack(PhysGrabObject o) {
            // Rejected with no boss, a missing ValuableObject, or an object already tracked. Its
            // payable cap is its current value.
            var v = o != null ? o.GetComponent<ValuableObject>() : null;
            if (v == null || hostBoss < 0) return false;
            if (tracked.Any(t => t.obj == o)) return false;
            tracked.Add(new Tracked { obj = o, valuable = v, payable = Value(v) });
            dirtyObjects = true;
            return true;
        }

        internal bool HostLastHeldByPact(PhysGrabObject o) {
            // True only when a pact exists and the pacted actor was the object's last grabber.
            return hostPact >= 0 && tracked.Any(t => t.obj == o && t.lastActor == hostPact);
        }

        // Selects the level's boss objects among the valuables.
        // On success, returns true.
        bool Select() {
            // A haul goal of 0 or a missing one fails, so HostTick retries.
            int haulGoal = Acc.Get<int>(RoundDirector.instance, "haulGoal", 0);
            if (haulGoal <= 0) return false;
            // Candidates are non-phantom valuables that have a PhysGrabObject and a value that is
            // set and positive.
            var all = UnityEngine.Object.FindObjectsOfType<ValuableObject>()
                .Where(v => v != null && !Compat.IsPhantom(v) && v.GetComponent<PhysGrabObject>() != null
                            && Acc.Get<bool>(v, "dollarValueSet", false)
                            && Acc.Get<float>(v, "dollarValueCurrent", 0f) > 0f)
                .ToList();
            if (all.Count == 0) return false;
            // For example, a haul goal of 10000 gives a budget of 1500.
            float budget = haulGoal * Budget;

            // 2-3 objectives, preferably random ones up to half the budget each,
            // otherwise the cheapest that fit.
            int want = UnityEngine.Random.Range(2, 4);
            var picked = new List<ValuableObject>();
            float total = 0f;
            // Random pass: only items worth at most half the budget (750 in the example) in
            // shuffled order. Items that would push the total past the budget are skipped.
            foreach (var v in all.Where(v => Value(v) <= budget / 2f).OrderBy(_ => UnityEngine.Random.value)) {
                if (picked.Count >= want) break;
                if (total + Value(v) > budget) continue;
                picked.Add(v);
                total += Value(v);
            }
            // Fallback in ascending value, stopping at the first item that does not fit. It can
            // end with fewer than two picks, and Select still returns true.
            if (picked.Count < 2) {
                picked.Clear();
                total = 0f;
                foreach (var v in all.OrderBy(Value)) {
                    if (picked.Count >= want) break;
                    if (total + Value(v) > budget) break;
                    picked.Add(v);
                    total += Value(v);
                }
            }

            // Replaces everything tracked so far, including objects added through HostTrack.
            tracked.Clear();
            foreach (var v in picked)
                tracked.Add(new Tracked { obj = v.GetComponent<PhysGrabObject>(), valuable = v, payable = Value(v) });
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SelteRel][GELD] Boss-Objekte: {string.Join(", ", picked.Select(v => $"{v.name} ${Value(v):0}"))} (Summe ${total:0}, Grenze ${budget:0})");
            else
                Plugin.Log.LogInfo($"[SelteRel][GELD] {picked.Count} Boss-Objekte gewählt");
            return true;
        }

        /// <summary>
        /// Current dollar value, or 0 when it cannot be read.
        /// </summary>
        static float Value(ValuableObject v) => Acc.Get<float>(v, "dollarValueCurrent", 0f);

        /// <summary>
        /// Counts only with a pact and when the pacted actor last held the object. Example: payable
        /// 500 and a loss of 300 pays 300 and leaves 200, and a later loss of 400 is capped to 200.
        /// The cap applies before the Payout upgrade multiplier of 1 + 0.25 per level, so 300 at
        /// level 2 becomes 450. With a share of 40, the pact then gets 180 and the boss 270.
        /// </summary>
        internal void HostLoss(PhysGrabObjectImpactDetector detector, float amount) {
            if (amount <= 0f || detector == null || hostPact < 0) return;
            // The detector sits on the tracked object, so the two are matched by GameObject.
            var t = tracked.FirstOrDefault(x => x.obj != null && x.obj.gameObject == detector.gameObject);
            if (t == null || t.lastActor != hostPact) return;
            // an object pays out at most its value once
            amount = Mathf.Min(amount, t.payable);
            if (amount <= 0f) return;
            t.payable -= amount;
            if (BossShop.Instance != null)
                amount *= 1f + 0.25f * BossShop.Instance.HostBossLevel(Upgrade.Payout);
            // split between the pact and the boss by the agreed share
            float toPact = amount * hostShare / 100f;
            pactPool += toPact;
            bossPool += amount - toPact;
            dirtyMoney = true;
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SelteRel][GELD] +${amount:0} aus {t.obj.name} (Gepakter {hostShare} %)");
        }

        // host: Send

        void SendMoney() {
            // The boss gets its pool and the share. The pacted player gets only its pool, with 0
            // in the share slot.
            if (hostBoss < 0) return;
            ToActor(hostBoss, EventMoney, new object[] { true, bossPool, hostShare });
            if (hostPact >= 0) ToActor(hostPact, EventMoney, new object[] { false, pactPool, 0 });
        }

        void SendObjects() {
            if (hostBoss < 0) return;
            // only synchronized objects can be found again on the client
            var ids = tracked.Where(t => t.obj != null && t.obj.GetComponent<PhotonView>() != null)
                .Select(t => PhotonNetwork.InRoom
                    ? t.obj.GetComponent<PhotonView>().ViewID
                    : t.obj.gameObject.GetInstanceID())
                .ToArray();
            ToActor(hostBoss, EventObjects, ids);
        }

        // host → client

        void ToActor(int actor, byte code, object data) {
            // A local target is handled directly without the network. Offline, a target that is
            // not local gets nothing.
            if (actor == LocalActor) Receive(code, data);
            else if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(code, data,
                    new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        // Client → host

        internal void RequestShare(int percent) {
            // Share is updated right away for the local display. The host applies the value
            // itself, and a client sends it to the master client.
            percent = Mathf.Clamp(percent, 0, 100);
            Share = percent;
            if (SemiFunc.IsMasterClientOrSingleplayer()) {
                hostShare = percent;
                dirtyMoney = true;
            } else {
                PhotonNetwork.RaiseEvent(EventShare, percent,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
        }

        public void OnEvent(EventData e) {
            // A share is accepted only on the master client, only from the current boss, and only
            // as an int.
            if (e.Code == EventShare) {
                // only the host applies it, and only from the boss
                if (PhotonNetwork.IsMasterClient
                    && e.Sender == BossState.Instance.BossActor
                    && e.CustomData is int share) {
                    hostShare = Mathf.Clamp(share, 0, 100);
                    dirtyMoney = true;
                }
                return;
            }
            if (e.Code != EventMoney && e.Code != EventObjects) return;
            // Money and object events are accepted only from the master client.
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            Receive(e.Code, e.CustomData);
        }

        void Receive(byte code, object data) {
            if (code == EventObjects) {
                // Resetting the timer forces RefreshMarks on the next Update. The payload must be
                // an int[].
                marked = (int[])data; outlineTimer = 0f;
                return;
            }
            var o = (object[])data;
            bool toBoss = (bool)o[0];
            // The payload is ignored when its role flag does not match the local role. Only the
            // boss's payload carries a share.
            if (toBoss != BossState.Instance.LocalIsBoss) return;
            MyPool = (float)o[1];
            if (toBoss) {
                Share = (int)o[2];
            }
        }

        // marking

        // Outlines of objects no longer marked, or with lost parts, are removed;
        // marked objects without one get a new outline.
        void RefreshOutlines(bool show) {
            // Copies the keys because entries are removed during the loop. An outline survives
            // only while it is shown, still marked and has all its parts alive. Anything else is
            // destroyed and rebuilt by the loop below.
            foreach (int id in outlines.Keys.ToList()) {
                if (show && marked.Contains(id) && outlines[id].Count > 0 && outlines[id].All(g => g != null)) continue;
                foreach (var g in outlines[id])
                    if (g != null) Destroy(g);
                outlines.Remove(id);
            }
            if (!show) return;
            foreach (int id in marked) {
                if (outlines.ContainsKey(id)) continue;
                var pgo = FindMarked(id);
                if (pgo == null) continue;
                // An empty result is not stored, so the next refresh tries again.
                var parts = Outline.Add(pgo.gameObject, OutlineColor, 0.02f);
                if (parts.Count == 0) continue;
                outlines[id] = parts;
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[SelteRel][GELD] Umriss: {pgo.name} ({parts.Count} Teile)");
            }
        }

        /// <summary>
        /// Clearing lastMarked while hidden lets marks appear immediately once they are shown
        /// again.
        /// </summary>
        void RefreshMarks(bool show) {
            RefreshOutlines(show);
            if (!show || marked.Length == 0) {
                if (lastMarked.Count > 0) lastMarked.Clear();
                return;
            }
            var cam = Camera.main;
            var discover = ValuableDiscover.instance;
            if (cam == null || discover == null || discover.graphicPrefab == null) return;
            foreach (int id in marked) {
                // Each id is marked at most once per 10 s, and only while Seen holds.
                if (lastMarked.TryGetValue(id, out float last) && Time.time - last < MarkCooldown) continue;
                var pgo = FindMarked(id);
                if (pgo == null || !Seen(cam, pgo)) continue;
                lastMarked[id] = Time.time;
                ShowMark(discover, pgo);
            }
        }

        /// <summary>
        /// In a room, ids resolve through PhotonView. Offline, the scan looks for a ValuableObject
        /// whose GameObject has that instance ID.
        /// </summary>
        static PhysGrabObject FindMarked(int id) {
            GameObject go = null;
            if (PhotonNetwork.InRoom) {
                var view = PhotonView.Find(id);
                if (view != null) go = view.gameObject;
            } else {
                go = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                    .Select(v => v.gameObject)
                    .FirstOrDefault(g => g.GetInstanceID() == id);
            }
            return go != null ? go.GetComponent<PhysGrabObject>() : null;
        }

        // in range, on screen and not hidden behind something else
        static bool Seen(Camera cam, PhysGrabObject pgo) {
            // Fails beyond 14 units or outside the screen margin of 0.1. The raycast ignores
            // triggers and passes if nothing is hit or the first hit belongs to this same object.
            Vector3 center = pgo.centerPoint;
            Vector3 dir = center - cam.transform.position;
            if (dir.magnitude > MarkRange || !SemiFunc.OnScreen(center, 0.1f, 0.1f)) return false;
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject");
            return !Physics.Raycast(cam.transform.position, dir.normalized, out RaycastHit hit, dir.magnitude, mask, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<PhysGrabObject>() == pgo;
        }

        static void ShowMark(ValuableDiscover discover, PhysGrabObject pgo) {
            // Clones the discovery graphic, retargets it, colours it red and plays its sound lower
            // and quieter, with a 2.5 s wait.
            var clone = Instantiate(discover.graphicPrefab, discover.transform).GetComponent<ValuableDiscoverGraphic>();
            if (clone == null) return;
            clone.target = pgo;
            clone.waitTime = 2.5f;
            foreach (var r in new RectTransform[] { clone.topLeft, clone.topRight, clone.botLeft, clone.botRight }) {
                var img = r != null ? r.GetComponent<UI.Image>() : null;
                if (img != null) img.color = MarkCorner;
            }
            var middle = clone.middle != null ? clone.middle.GetComponent<UI.Image>() : null;
            if (middle != null) middle.color = MarkMiddle;
            if (clone.sound != null) { clone.sound.Pitch = 0.6f; clone.sound.Volume *= 0.6f; }
            if (Plugin.Verbose)
                Plugin.Log.LogInfo("[SelteRel][GELD] Markierung: " + pgo.name);
        }
    }

    // value lost by breaking a tracked object
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    static class MoneyBreakPatch {
        /// <summary>
        /// Prefix stores the value before BreakRPC, or -1 when it cannot be read. Postfix pays the
        /// drop, before minus max(0, after): 800 falling to 650 gives 150. A missing value
        /// afterwards defaults to the value before, giving 0.
        /// </summary>
        static void Prefix(PhysGrabObjectImpactDetector __instance, out float __state) {
            var v = __instance.GetComponent<ValuableObject>();
            __state = v != null ? Acc.Get<float>(v, "dollarValueCurrent", -1f) : -1f;
        }
        static void Postfix(PhysGrabObjectImpactDetector __instance, float __state) {
            if (__state < 0f || BossMoney.Instance == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var v = __instance.GetComponent<ValuableObject>();
            if (v == null) return;
            BossMoney.Instance.HostLoss(__instance, __state - Mathf.Max(0f, Acc.Get<float>(v, "dollarValueCurrent", __state)));
        }
    }

    // the remaining value is lost when a tracked object is destroyed
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    static class MoneyDestroyPatch {
        /// <summary>
        /// Skipped in the tutorial, for already dead objects, and when destroyDisable is set
        /// without forced. Otherwise the whole remaining value goes to HostLoss, which caps it at
        /// payable.
        /// </summary>
        static void Prefix(PhysGrabObjectImpactDetector __instance, bool forced) {
            if (BossMoney.Instance == null || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsTutorial()) return;
            if (Acc.Get<bool>(__instance, "destroyDisable", false) && !forced) return;
            var pgo = __instance.GetComponent<PhysGrabObject>();
            var v = __instance.GetComponent<ValuableObject>();
            if (pgo == null || v == null || Acc.Get<bool>(pgo, "dead", false)) return;
            BossMoney.Instance.HostLoss(__instance, Mathf.Max(0f, Acc.Get<float>(v, "dollarValueCurrent", 0f)));
        }
    }
}
