/*
 * Runs a space rift that the host schedules, opens and simulates for each generated level, while
 * every client only displays it and handles its own player's jump into it. Update resets all state
 * whenever the LevelGenerator instance changes. HostTick runs only on the master client or in
 * singleplayer, and TickJump runs locally whenever an open view exists. The host keeps the
 * simulation state, where a nonzero openId means open. RiftView is the local visual, and clients
 * mirror it from messages on the Ev event code. The host keys each message to openId, so stale
 * effects and closes for an older rift are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SelteRel
{
    // Ein Riss im Raum: Er öffnet sich einmal pro Level nach einer zufälligen Wartezeit an einer passenden
    // Stelle und zieht an, was in Reichweite kommt: Seelenkristalle, Köpfe von Toten, Tarotkarten und
    // Wertsachen. Eine Tarotkarte kommt eine Stufe höher zurück, ein Kopf wird wiederbelebt, eine Wertsache
    // bringt mit etwas Glück eine Karte. Gegner, die hineingeraten, werden verbannt. Nach Ablauf der Zeit
    // schliesst er sich.
    internal class LevelRift : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Photon event code shared by every rift message; the first array element selects which
        /// message it is.
        /// </summary>
        public const byte Ev = 175;
        /// <summary>
        /// Message kinds carried in slot 0 of the event payload; slot 1 is the rift id, except for
        /// MsgRevive, which carries an actor number.
        /// </summary>
        const int MsgOpen = 0, MsgClose = 1, MsgFx = 2, MsgRevive = 3;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so a newer instance
        /// is not wiped by an older one being destroyed.
        /// </summary>
        internal static LevelRift Instance;

        /// <summary>
        /// Effect codes passed to RiftView.Fx both locally and through MsgFx, so both sides must
        /// agree on these values.
        /// </summary>
        internal const int FxSwallow = 0, FxShard = 1, FxSpit = 2, FxJump = 3, FxBanish = 4;

        /// <summary>
        /// Mouth size used by the InMouth and TickJump shape tests, which derive half-height 1.05
        /// and half-width 0.475 from these values.
        /// </summary>
        public const float Height = 2.1f;
        public const float Width = 0.95f;

        /// <summary>
        /// True on the master client or in singleplayer; only then does HostTick run or open/close
        /// messages get ignored as redundant.
        /// </summary>
        static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        internal static bool NearOpen(Vector3 p, float radius)
        {
            // Uses the local view rather than host state, so it also works on clients; it is false
            // while no view exists or it has closed.
            var rv = Instance ? Instance.view : null;
            return rv != null && rv.IsOpen && (p - rv.Center).sqrMagnitude < radius * radius;
        }

        /// <summary>
        /// Instance id of the LevelGenerator this state belongs to; 0 outside a level.
        /// </summary>
        int levelId;

        void Awake()
        {
            Instance = this;
            PhotonNetwork.AddCallbackTarget(this);
        }

        void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            if (Instance == this) Instance = null;
            Clear();
        }

        /// <summary>
        /// Resets every per-level field so the next level schedules a fresh rift; openId = 0 also
        /// stops HostTick from treating a previous rift as open.
        /// </summary>
        void Clear()
        {
            if (view) Destroy(view.gameObject);
            view = null;
            openAt = -1f;
            used = false;
            openId = 0;
            banished.Clear();
            ignore.Clear();
            spat.Clear();
        }

        // ---------------------------------------------------------------------------

        void Update()
        {
            // Outside a level, state is cleared once, on the first frame after levelId was
            // nonzero, and then left idle.
            if (!SemiFunc.RunIsLevel())
            {
                if (levelId != 0) Clear();
                levelId = 0;
                return;
            }
            var lvl = LevelGenerator.Instance;
            var id = lvl ? lvl.GetInstanceID() : 0;
            // A new generator instance means a new level, so leftovers such as banished enemies
            // and spat ids are dropped before anything runs.
            if (id != levelId) { Clear(); levelId = id; }
            if (!lvl || !lvl.Generated) return;

            // HostTick runs before TickJump, so a close triggered this frame sets view to null and
            // skips the jump check.
            if (Host) HostTick();

            if (view != null && view.IsOpen) TickJump();
        }

        // ================= Host-Simulation ==============================================

        float openAt = -1f;
        Quaternion openRot = Quaternion.identity;
        /// <summary>
        /// Countdown for re-sending the open message every 5 s, so that clients that missed it or
        /// joined late still get the rift and its remaining time.
        /// </summary>
        float resend;
        /// <summary>
        /// Set once the scheduled rift has opened, so the timer path opens at most one rift per
        /// level; the test key does not set it.
        /// </summary>
        bool used;
        /// <summary>
        /// Random nonzero id of the currently open rift, or 0 when none is open; clients match
        /// messages against it via view.Id.
        /// </summary>
        int openId;
        Vector3 openPos;
        RiftKind openKind;
        float closeAt;

        /// <summary>
        /// Candidate lists refreshed every 0.15 s by HostScan and acted on every frame in between.
        /// </summary>
        readonly List<PhysGrabObject> nearObjects = new();
        readonly List<EnemyParent> nearEnemies = new();
        /// <summary>
        /// Maps an object instance id to the time until which the rift ignores it entirely; filled
        /// for spat-out items for 3 s.
        /// </summary>
        readonly Dictionary<int, float> ignore = new();
        /// <summary>
        /// Ids of items the rift spat out; they are never pulled or swallowed again until a player
        /// grabs them, which removes the id.
        /// </summary>
        readonly HashSet<int> spat = new();
        /// <summary>
        /// Enemies the rift banished, kept for the rest of the level so HostTick can keep pushing
        /// their respawn timer out.
        /// </summary>
        readonly List<EnemyParent> banished = new();

        void HostTick()
        {
            // Verbannte bleiben weg
            foreach (var ep in banished)
                if (ep && !Acc.Get(ep, "Spawned", true))
                    ep.DespawnedTimer = Mathf.Max(ep.DespawnedTimer, 99999f);

            var kb = UnityEngine.InputSystem.Keyboard.current;
            var chatting = ChatManager.instance != null && !ChatManager.instance.StateIsInactive();
            // The test key works only in test mode, while chat is inactive and no rift is open; it
            // opens a rift near the local player without setting used.
            if (kb != null && !chatting && Plugin.TestMode && kb[Plugin.RiftTestKey.Value].wasPressedThisFrame && openId == 0)
            {
                var me = PlayerAvatar.instance;
                if (me != null && RiftPlacement.Near(me.transform.position, out var tp, out var tr, out var tk))
                {
                    Plugin.Log.LogInfo($"[SelteRel][RISS] Test: Riss ({tk}) in deiner Nähe");
                    HostOpen(tp, tr, tk);
                }
                else Plugin.Log.LogInfo("[SelteRel][RISS] Test: keine freie Stelle in der Nähe");
            }

            // While a rift is open, the scheduling path below is skipped entirely and HostScan and
            // HostSpit run instead.
            if (openId != 0)
            {
                // After closing, return so that no scanning touches the now-closed rift in the
                // same frame.
                if (Time.unscaledTime >= closeAt) { HostClose(false, openPos); return; }
                resend -= Time.unscaledDeltaTime;
                if (resend <= 0f) { resend = 5f; Send(ReceiverGroup.Others); }
                HostScan();
                HostSpit();
                return;
            }

            if (used || !Plugin.RiftEnabled.Value) return;
            if (openAt < 0f)
            {
                // The delay is drawn from at least 30 s, and hi is kept above lo; for example,
                // settings 20 and 25 give lo 30, hi 31, so the rift opens 30–31 s into the level.
                var lo = Mathf.Max(30f, Plugin.RiftEarliest.Value);
                var hi = Mathf.Max(lo + 1f, Plugin.RiftLatest.Value);
                openAt = Time.unscaledTime + Random.Range(lo, hi);
                Plugin.Log.LogInfo($"[SelteRel][RISS] öffnet in {openAt - Time.unscaledTime:0} s");
                return;
            }
            if (Time.unscaledTime < openAt) return;
            // If RiftPlacement finds no valid spot, the attempt repeats every 10 s; used stays
            // false until a rift actually opens.
            if (RiftPlacement.Find(out var p, out var rot, out var kind))
            { used = true; HostOpen(p, rot, kind); }
            else openAt = Time.unscaledTime + 10f; // kein passender Spot im Level
        }

        void HostOpen(Vector3 pos, Quaternion rot, RiftKind kind)
        {
            // Starts at 1 so an open rift is never confused with the closed value 0.
            openId = Random.Range(1, int.MaxValue);
            openPos = pos;
            openRot = rot;
            openKind = kind;
            // At least 10 s open, plus 20 s per level of the team's best RiftSense upgrade; for
            // example, setting 5 with TeamMax 2 gives 10 + 40 = 50 s.
            closeAt = Time.unscaledTime + Mathf.Max(10f, Plugin.RiftSeconds.Value) + 20f * OracleGifts.TeamMax(OracleUp.RiftSense);
            resend = 5f;
            // The first spit comes 12–20 s after opening, and later ones every 20–30 s, as set by
            // HostSpit.
            spitAt = Time.unscaledTime + Random.Range(12f, 20f);
            Plugin.Log.LogInfo($"[SelteRel][RISS] offen ({kind}) bei {pos} für {closeAt - Time.unscaledTime:0} s");
            // The host calls Show directly because Send targets only Others and the host never
            // receives its own open message.
            Show(openId, pos, rot, kind, closeAt - Time.unscaledTime); // Host sieht es ohne Ping
            Send(ReceiverGroup.Others);
        }

        void Send(ReceiverGroup to)
        {
            if (!PhotonNetwork.InRoom) return;
            // Sends the remaining seconds rather than closeAt, since unscaledTime differs between
            // machines; clients hand it to the view as is.
            PhotonNetwork.RaiseEvent(Ev, new object[] { MsgOpen, openId, openPos, openRot, (int)openKind, closeAt - Time.unscaledTime },
                new RaiseEventOptions { Receivers = to }, SendOptions.SendReliable);
        }

        void HostClose(bool flare, Vector3 at)
        {
            // The id is captured before openId is cleared, so the close message and CloseView
            // still refer to the rift being closed.
            var id = openId;
            openId = 0;
            Plugin.Log.LogInfo(flare ? "[SelteRel][RISS] Riss bricht zusammen" : "[SelteRel][RISS] Riss schließt sich");
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Ev, new object[] { MsgClose, id, flare, at },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // Flare distinguishes collapsing after swallowing a head or crystal or banishing a
            // Medium enemy (true) from timing out (false).
            CloseView(id, flare, at);
        }

        // ---------------------------------------------------------------------------

        internal void Fx(int kind, Vector3 at)
        {
            // Sent with the current openId; after the rift closes this is 0, which no client view
            // matches.
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Ev, new object[] { MsgFx, openId, kind, at },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            view?.Fx(kind, at);
        }

        bool InMouth(Vector3 p, float margin)
        {
            // Converts the point into the rift's local frame: x across, y along the height, z
            // along Normal in front of the mouth.
            var local = Quaternion.Inverse(openRot) * (p - openPos);
            const float halfH = Height * 0.5f;
            // spitzoval: schmal oben und unten, am breitesten in der Mitte
            const float halfW = Width * 0.5f, squeeze = 0.75f;
            float tw = Mathf.Clamp(local.y / halfH, -1f, 1f); // -1..1 von unten nach oben
            // Width tapers toward the tips as cos^0.75; for example, tw 0 gives 0.475, tw 0.5
            // gives about 0.366, and tw ±1 gives 0.
            float wAt = halfW * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(tw * Mathf.PI * 0.5f)), squeeze);
            // Accepts points from 0.3 behind to 0.45 in front of the mouth plane; margin widens
            // all three bounds, and enemies use 0.4.
            return local.z > -0.3f && local.z < 0.45f + margin
                && Mathf.Abs(local.y) < halfH * 0.94f + margin * 0.5f
                && Mathf.Abs(local.x) < wAt + 0.15f + margin;
        }

        Vector3 Normal => openRot * Vector3.forward;
        /// <summary>
        /// Point 0.6 in front of the mouth where spat items spawn and the Shard effect plays.
        /// </summary>
        Vector3 Front => openPos + Normal * 0.6f;

        void HostScan()
        {
            // alle 0,15 s neu sammeln, aber jeden Frame darauf einwirken
            scan -= Time.unscaledDeltaTime;
            // Re-collects within 3.2 m of the rift including triggers; seen removes duplicates
            // from objects with several colliders.
            if (scan <= 0f)
            {
                scan = 0.15f;
                nearObjects.Clear();
                nearEnemies.Clear();

                var seen = new HashSet<int>();
                foreach (var c in Physics.OverlapSphere(openPos, 3.2f, ~0, QueryTriggerInteraction.Collide))
                {
                    var ep = c.GetComponentInParent<EnemyParent>();
                    if (ep)
                    {
                        // Any collider under an EnemyParent is consumed here even when the enemy
                        // is a phantom, so it never counts as an object.
                        if (!Compat.IsPhantom(ep) && seen.Add(ep.GetInstanceID())) nearEnemies.Add(ep);
                        continue;
                    }
                    var pgo = c.GetComponentInParent<PhysGrabObject>();
                    if (!pgo || Compat.IsPhantom(pgo)) continue;
                    // der Kopf eines Toten ist Seelengut (nur der lebende Spieler zählt nicht)
                    if (pgo.GetComponentInParent<PlayerAvatar>() && !pgo.GetComponent<PlayerDeathHead>()) continue;
                    if (seen.Add(pgo.GetInstanceID())) nearObjects.Add(pgo);
                }

                // Kurzer Schutz für ausgespuckte Dinge: abgelaufene Einträge entfernen.
                foreach (var id in ignore.Where(kv => kv.Value < Time.unscaledTime).Select(kv => kv.Key).ToList())
                    ignore.Remove(id);
            }

            var boss = BossState.Instance;
            // Crystals of unknown type are only drawn in during a live boss fight: a boss actor
            // exists and is not defeated.
            var live = boss != null && boss.BossActor >= 0 && !boss.Defeated;
            var dt = Time.deltaTime;

            // ---- Dinge -----------------------------------------------------------
            foreach (var pgo in nearObjects)
            {
                if (!pgo || !pgo.rb) continue;
                var id = pgo.GetInstanceID();
                if (ignore.ContainsKey(id)) continue;
                // Grabbing a spat item clears its protection, so a player can feed it back into
                // the rift.
                if (spat.Contains(id) && Acc.Get(pgo, "grabbed", false)) spat.Remove(id);

                var p = pgo.transform.position;
                var dist = Vector3.Distance(p, openPos);
                var crystal = pgo.GetComponent<SoulCrystal>();
                var card = pgo.GetComponent<TarotCard>();
                var head = pgo.GetComponent<PlayerDeathHead>();
                // Valuable is only looked up when the object is neither a crystal nor a card, so
                // those take their own branches in Swallow.
                var valuable = crystal == null && card == null ? pgo.GetComponent<ValuableObject>() : null;

                bool victim = crystal != null && crystal.type == SoulType.Unknown && live && !crystal.broken
                              || card != null && !card.consumed
                              || head != null && head.playerAvatar != null && SoulPlayers.IsDead(head.playerAvatar)
                              || valuable != null;
                if (spat.Contains(id)) victim = false; // eben ausgespuckt
                // Valuables are pulled only from within 1.1 m, and other victims from within 3 m.
                float reach = valuable ? 1.1f : 3f;

                // At most one swallow per frame: returning ends the whole scan, so enemies are
                // also skipped on that frame.
                if (victim && InMouth(p, 0f))
                { Swallow(pgo, crystal, card, head, valuable); return; }

                if (victim && dist < reach)
                {
                    // Pull grows toward the mouth; for example, a card at 1.5 m with reach 3 gets
                    // 1 + 6·0.5 = 4 m/s² of velocity change.
                    if (dist > 0.05f) pgo.rb.AddForce((openPos - p) / dist * (1f + 6f * (1f - dist / reach)) * dt, ForceMode.VelocityChange);
                }
                else if (crystal == null && head == null && pgo.GetComponent<PhysGrabCart>() == null
                         && !Acc.Get(pgo, "grabbed", false) && dist < 3f)
                {
                    // Übrige Dinge in der Nähe schweben
                    pgo.rb.AddForce((-Physics.gravity * 0.97f + Vector3.up * 0.15f * Mathf.Sin(Time.time * 1.3f + pgo.GetInstanceID())) * dt, ForceMode.VelocityChange);
                    pgo.rb.AddTorque(Random.insideUnitSphere * 0.4f * dt, ForceMode.VelocityChange);
                }
            }

            // ---- Feinde ----------------------------------------------------------
            foreach (var ep in nearEnemies)
            {
                // Only spawned, not yet banished enemies count, and only while targeting or being
                // thrown or grabbed at speeds above 3 m/s.
                if (ep == null || !Acc.Get(ep, "Spawned", false) || banished.Contains(ep)) continue;
                var e = Acc.Get<Enemy>(ep, "Enemy", null);
                if (e == null) continue;
                var er = Acc.Get<EnemyRigidbody>(e, "Rigidbody", null);
                var rb = er != null ? Acc.Get<Rigidbody>(er, "rb", null) : null;

                var chasing = e.CurrentState == EnemyState.Targeting;
                bool thrown = er != null && (Acc.Get(er, "grabbed", false)
                                             || rb != null && rb.linearVelocity.magnitude > 3f);
                if (!chasing && !thrown) continue;
                var p = e.CenterTransform != null ? e.CenterTransform.position : ep.transform.position;
                var dist = Vector3.Distance(p, openPos);

                // The 0.4 margin makes the mouth larger for enemies than for items.
                if (InMouth(p, 0.4f))
                { Banish(ep, p); return; }

                // Within 2 m the enemy is pulled in; for example, at 1 m: 2 + 8·0.5 = 6 m/s² of
                // velocity change.
                if (rb != null && dist < 2f && dist > 0.05f)
                    rb.AddForce((openPos - p) / dist * (2f + 8f * (1f - dist / 2f)) * dt, ForceMode.VelocityChange);
            }
        }

        // ---------------------------------------------------------------------------

        void Swallow(PhysGrabObject pgo, SoulCrystal crystal, TarotCard card, PlayerDeathHead head, ValuableObject valuable)
        {
            var at = pgo.transform.position;

            // A head revives its player and closes the rift, so a rift can revive at most once.
            if (head != null)
            {
                HostRevive(head);
                HostClose(true, at); // der Riss hat daran gezehrt
                return;
            }

            // A crystal breaks and closes the rift, then the boss is told through
            // HostCrystalBroken; this branch is only reached when a boss fight is live.
            if (crystal != null)
            {
                // der Riss zerbricht den Kristall selbst
                crystal.broken = true;
                Plugin.Log.LogInfo("[SelteRel][RISS] ??? Kristall fällt in den Riss und zerbricht im Boss-Raum");
                pgo.DestroyPhysGrabObject();
                HostClose(true, at);
                BossState.Instance.HostCrystalBroken();
                return;
            }

            Fx(FxSwallow, at);

            if (card != null)
            {
                card.consumed = true;
                // Returns one rank higher with a cap of 3, so a rank-3 card comes back as rank 3.
                var back = Mathf.Min(3, card.rank + 1);
                Plugin.Log.LogInfo($"[SelteRel][RISS] Tarotkarte {card.rank} hinein, {back} kommt heraus");
                pgo.DestroyPhysGrabObject();
                StartCoroutine(SpitCard(back, 1.4f));
            }
            else if (valuable != null)
            {
                var value = Acc.Get(valuable, "dollarValueCurrent", 0f);
                // Chance is value/10000 capped at 60%, and rank is chosen by value; for example,
                // 4500 $ gives a 45% chance of rank 2, and 8000 $ gives 60% of rank 3.
                var chance = Mathf.Min(0.6f, value / 10000f);
                var got = Random.value < chance;
                var rank = value < 3000f ? 1 : value < 7000f ? 2 : 3;
                Plugin.Log.LogInfo($"[SelteRel][RISS] Opfer: {valuable.name} ({value:0} $), Chance {chance:P0} → {(got ? "Tarotkarte " + rank : "nichts")}");
                pgo.DestroyPhysGrabObject();
                if (got) StartCoroutine(SpitCard(rank, 1.6f));
            }
        }

        System.Collections.IEnumerator SpitCard(int rank, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // The card is dropped only if the rift has closed and no view remains; closing clears
            // both, so a card due after the rift shuts is lost.
            if (openId == 0 && view == null) yield break;
            var go = TarotCards.Instance != null ? TarotCards.Instance.SpawnCard(Front, rank) : null;
            Launch(go);
        }

        void Launch(GameObject go)
        {
            if (go == null) return;
            var pgo = go.GetComponent<PhysGrabObject>();
            // The new item is ignored for 3 s and marked as spat, so the rift does not immediately
            // pull it back in.
            if (pgo != null) { ignore[pgo.GetInstanceID()] = Time.unscaledTime + 3f; spat.Add(pgo.GetInstanceID()); }
            var rb = go.GetComponent<Rigidbody>();
            Vector3 dir;
            // The launch direction depends on the rift's orientation: from the floor steeply
            // upward with sideways spread, from a wall forward and up, and from the ceiling
            // forward only.
            if (openKind == RiftKind.Floor)
            {
                // aus dem Boden: steil nach oben und ein gutes Stück zur Seite
                var a = Random.insideUnitCircle.normalized;
                dir = Vector3.up * Random.Range(3.5f, 4.5f) + new Vector3(a.x, 0f, a.y) * Random.Range(2.8f, 3.6f);
            }
            else
            {
                dir = Normal * Random.Range(2.5f, 4f) + Vector3.up * (openKind == RiftKind.Ceiling ? 0f : 1.5f)
                      + Random.insideUnitSphere * 0.8f;
            }
            if (rb != null) rb.AddForce(dir, ForceMode.VelocityChange);
            Fx(FxSpit, go.transform.position);
        }

        float scan, spitAt;

        void HostSpit()
        {
            if (Time.unscaledTime < spitAt) return;
            spitAt = Time.unscaledTime + Random.Range(20f, 30f);
            // Outcome split: below 0.55 (55%) only a shard effect, below 0.93 (38%) a small
            // valuable, and the remaining 7% a random soul crystal.
            var r = Random.value;

            if (r < 0.55f)
            {
                Fx(FxShard, Front);
                return;
            }

            if (r < 0.93f)
            {
                // eine kleine Wertsache
                var valuable = SmallValuable();
                // If no small valuable prefab is available, this falls back to the shard effect.
                if (valuable == null) { Fx(FxShard, Front); return; }
                // Spawned as a room object when networked, and locally otherwise.
                var spawned = PhotonNetwork.InRoom
                    ? PhotonNetwork.InstantiateRoomObject(valuable.ResourcePath, Front, Random.rotation)
                    : Object.Instantiate(valuable.Prefab, Front, Random.rotation);
                Plugin.Log.LogInfo($"[SelteRel][RISS] spuckt eine Wertsache aus: {(spawned != null ? spawned.name : "?")}");
                Launch(spawned);
                return;
            }

            SoulType[] types = { SoulType.Chain, SoulType.Shatter, SoulType.Treasure, SoulType.BlackHole, SoulType.Rewind, SoulType.Silence, SoulType.Energy, SoulType.Switch };
            var t = types[Random.Range(0, types.Length)];
            Plugin.Log.LogInfo($"[SelteRel][RISS] spuckt einen Seelenkristall aus: {t}");
            Launch(SoulCrystals.Instance?.SpawnForShop(Front, t));
        }

        static PrefabRef SmallValuable()
        {
            var d = ValuableDirector.instance;
            if (d == null) return null;
            // Tries the tiny list first and uses the small list only when no valid tiny prefab
            // exists.
            foreach (var field in new[] { "tinyValuables", "smallValuables" })
            {
                var list = Acc.Get<List<PrefabRef>>(d, field, null)?.Where(p => p != null && p.IsValid()).ToList();
                if (list is { Count: > 0 }) return list[Random.Range(0, list.Count)];
            }
            return null;
        }

        void Banish(EnemyParent ep, Vector3 at)
        {
            // Banishing an enemy of Medium difficulty also closes the rift.
            var dying = ep.difficulty == EnemyParent.Difficulty.Medium;
            Plugin.Log.LogInfo($"[SelteRel][RISS] {ep.enemyName} verbannt" + (dying ? " – der Riss ist erschöpft" : ""));
            banished.Add(ep);
            ep.Despawn();
            // The timer is set here and then held in HostTick every frame the enemy is despawned.
            ep.DespawnedTimer = 99999f; // nie zurückholen

            Fx(FxBanish, at);
            if (dying) HostClose(true, at);
        }

        // ---------------------------------------------------------------------------

        void HostRevive(PlayerDeathHead head)
        {
            PlayerAvatar player = head.playerAvatar;
            // For a ceiling rift, the head is placed 1.2 along Normal and then dropped to 0.4
            // above the floor hit within 4 m; otherwise 0.3 above Front.
            var pos = openKind == RiftKind.Ceiling ? openPos + Normal * 1.2f : Front + Vector3.up * 0.3f;
            if (openKind == RiftKind.Ceiling && Physics.Raycast(pos, Vector3.down, out var hit, 4f, ~4, QueryTriggerInteraction.Ignore))
                pos = hit.point + Vector3.up * 0.4f;
            Plugin.Log.LogInfo($"[SelteRel][RISS] Kopf von {SemiFunc.PlayerGetName(player)} im Riss: Wiederbelebung");
            head.GetComponent<PhysGrabObject>()?.Teleport(pos, Quaternion.identity);
            player.Revive(false);
            var actor = SoulPlayers.ActorOf(player);
            // The host's own player heals locally; another player gets MsgRevive sent only to
            // their actor, so the heal runs on the revived player's machine.
            if (player == PlayerAvatar.instance)
                StartCoroutine(RevivedHere());
            else if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Ev, new object[] { MsgRevive, actor }, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Waits 1.2 s after the revive, then tops health up to half of max; for example, max 100
        /// and current 20 heals 30.
        /// </summary>
        System.Collections.IEnumerator RevivedHere()
        {
            yield return new WaitForSecondsRealtime(1.2f);
            var me = PlayerAvatar.instance;
            if (me == null || me.playerHealth == null) yield break;
            var max = Acc.Get(me.playerHealth, "maxHealth", 100);
            var cur = Acc.Get(me.playerHealth, "health", 1);
            if (max / 2 > cur) me.playerHealth.Heal(max / 2 - cur, true);
            OutOfBodyController.Instance?.StartOracle(OracleKind.Persistent);
        }

        // ================= der Sprung durch den Riss ====================================

        float jumpCooldown;

        void TickJump()
        {
            jumpCooldown -= Time.deltaTime;
            var me = PlayerAvatar.instance;
            // An 8 s cooldown, out-of-body states, being dead or poltergeist debug all block the
            // jump.
            if (jumpCooldown > 0f || me == null || OutOfBodyController.Active || OutOfBodyController.Busy
                || SoulPlayers.IsDead(me) || Poltergeist.DebugActive)
                return;

            // Tested at chest height, 0.9 above the player's feet, using the same tapered shape as
            // InMouth but with its own bounds.
            var p = me.transform.position + Vector3.up * 0.9f;
            var local = Quaternion.Inverse(view.transform.rotation) * (p - view.Center);
            const float halfH = Height * 0.5f, halfW = Width * 0.5f;
            float tw = Mathf.Clamp(local.y / halfH, -1f, 1f);
            float wAt = halfW * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(tw * Mathf.PI * 0.5f)), 0.75f);
            // A floor rift accepts points up to 1.1 in front of its plane instead of 0.55, since
            // the player stands above it.
            var floor = view.Kind == RiftKind.Floor; // der Bodenriss braucht mehr Tiefe
            if (!(local.z > -0.4f && local.z < (floor ? 1.1f : 0.55f) && Mathf.Abs(local.y) < halfH * 0.9f
                  && Mathf.Abs(local.x) < wAt + 0.1f))
                return;

            jumpCooldown = 8f;
            // Any client can trigger this, so the effect is broadcast with the view's id rather
            // than the host's openId.
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Ev, new object[] { MsgFx, view.Id, FxJump, p },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            view.Fx(FxJump, p);
            RiftJump.Enter(view.Center, view.transform.forward);
        }

        // ---------------------------------------------------------------------------

        RiftView view;

        void Show(int id, Vector3 pos, Quaternion rot, RiftKind kind, float remaining)
        {
            // A repeated open message for the same id only refreshes the remaining time; a
            // different id replaces the old view.
            if (view != null && view.Id == id) { view.SetRemaining(remaining); return; }
            if (view != null) Destroy(view.gameObject);
            var go = new GameObject("SelteRel_Riss");
            go.transform.SetPositionAndRotation(pos, rot);
            view = go.AddComponent<RiftView>();
            view.Init(id, kind, remaining);
        }

        /// <summary>
        /// Ignores a close for any other id, so a late close cannot shut a newer rift.
        /// </summary>
        void CloseView(int id, bool flare, Vector3 at)
        {
            if (view == null || view.Id != id) return;
            view.Close(flare, at);
            view = null;
        }

        // ---------------------------------------------------------------------------

        public void OnEvent(EventData e)
        {
            if (e.Code != Ev || e.CustomData is not object[] d || d.Length < 2) return;
            // Open, close and revive are accepted only from the master client; effects are
            // accepted from anyone but must match the current view.
            bool fromHost = PhotonNetwork.MasterClient != null && e.Sender == PhotonNetwork.MasterClient.ActorNumber;
            if (!SemiFunc.RunIsLevel()) return;
            switch ((int)d[0])
            {
                case MsgOpen:
                    // The host already updated its own view directly, so it ignores these
                    // messages.
                    if (!fromHost || Host) break;
                    Show((int)d[1], (Vector3)d[2], (Quaternion)d[3], (RiftKind)(int)d[4], (float)d[5]);
                    break;
                case MsgClose:
                    if (!fromHost || Host) break;
                    CloseView((int)d[1], (bool)d[2], (Vector3)d[3]);
                    break;
                case MsgFx:
                    if (view != null && view.Id == (int)d[1]) view.Fx((int)d[2], (Vector3)d[3]);
                    break;
                case MsgRevive:
                    if (fromHost) StartCoroutine(RevivedHere());
                    break;
            }
        }
    }
}
