/*
 * Holds the effects of several soul gems and the sounds that go with them. RewindRecorder records
 * the local player's state every half second while a level runs. On Rewind it restores the entry
 * nearest to ten seconds ago, killing, reviving or teleporting the player as that entry requires.
 * A non-master client asks the master for revival through a Photon event and keeps the restore
 * pending until it is alive. SilenceEffect and EnergyEffect re-apply short overrides to players
 * within 20 units until their timer destroys them. SwitchEffects chooses two actor numbers in Pick
 * and moves only the local avatar in Swap; SoulSounds borrows sounds from item prefabs on first
 * use; Sounds plays the mod's own WAV files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace SelteRel
{
    /// <summary>
    /// Rewind: jeder Client nimmt sich selbst alle 0,5 s auf (Ort, Kamera,
    /// Leben, Energie, Ausrüstung). Rewind nimmt den Eintrag von vor 10 s und
    /// setzt den Spieler dorthin zurück; damals tot -> wieder tot. Tote
    /// Nicht-Master lassen sich vom Master wiederbeleben, der Zustand folgt danach.
    /// </summary>
    internal class RewindRecorder : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Photon event code a non-master raises to ask the master to revive an actor; OnEvent acts
        /// on it only on the master client.
        /// </summary>
        public const byte EvRevive = 195;
        /// <summary>
        /// Target age of the rewound entry in seconds; Update keeps history for this plus 4
        /// seconds.
        /// </summary>
        private const float Back = 10f;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static RewindRecorder Instance;

        private struct Snap
        {
            public float t;
            public Vector3 pos;
            public Quaternion aim;
            public int health;
            public bool dead;
            public float energy;
            /// <summary>
            /// One entry per inventory spot, in GetAllSpots order, null for an empty spot; the
            /// whole array stays null when no Inventory existed, and Restore then leaves equipment
            /// alone.
            /// </summary>
            public ItemEquippable[] items;
        }
        /// <summary>
        /// Appended in time order, so the oldest entries sit at the front, where Update trims them.
        /// </summary>
        private readonly List<Snap> snaps = new List<Snap>();
        /// <summary>
        /// Countdown to the next recording; it starts at zero, so the first level frame records at
        /// once.
        /// </summary>
        private float timer;
        /// <summary>
        /// Snapshot waiting to be applied after a revival; it is applied at most once and then
        /// cleared.
        /// </summary>
        private Snap? pending;
        /// <summary>
        /// The window in which a pending restore may run. For a rewind at 100 s, Restore may happen
        /// from 100.8 s and the request is dropped after 106 s.
        /// </summary>
        private float pendingFrom, pendingUntil;
        /// <summary>
        /// Slot index and item pairs queued by Restore and equipped by EquipNow once equipAt has
        /// passed.
        /// </summary>
        private readonly List<(int, ItemEquippable)> equipLater = new List<(int, ItemEquippable)>();
        private float equipAt;

        private void Awake()
        {
            Instance = this;
            // Registers for Photon events so OnEvent receives revive requests; OnDestroy
            // unregisters.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            // Without a local avatar or outside a level, all history and queued work is dropped,
            // so a rewind can never reach into a previous level.
            if (me == null || !SemiFunc.RunIsLevel())
            {
                snaps.Clear();
                pending = null;
                equipLater.Clear();
                return;
            }
            // ausstehende Wiederbelebung abgreifen
            if (pending.HasValue)
            {
                // If the player is still dead when the window closes, the snapshot is discarded
                // and nothing is restored.
                if (Time.unscaledTime > pendingUntil) { pending = null; }
                else if (Time.unscaledTime >= pendingFrom && !SoulPlayers.IsDead(me))
                {
                    Restore(me, pending.Value);
                    pending = null;
                }
            }
            if (equipLater.Count > 0 && Time.unscaledTime >= equipAt) EquipNow();

            // Uses unscaled time, so the half-second cadence and all timestamps ignore
            // Time.timeScale.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0) return;
            timer = 0.5f;
            // The timer is already reset here, so while out of body no entry is recorded and the
            // next attempt comes half a second later.
            if (OutOfBodyController.Active || OutOfBodyController.Busy) return;
            Snap s = new Snap
            {
                t = Time.unscaledTime,
                pos = SoulPlayers.PositionOf(me),
                aim = CameraAim.Instance != null ? CameraAim.Instance.transform.localRotation : Quaternion.identity,
                health = Acc.Get(me.playerHealth, "health", 0),
                dead = SoulPlayers.IsDead(me),
                energy = PlayerController.instance != null ? PlayerController.instance.EnergyCurrent : -1f
            };
            Inventory inv = Inventory.instance;
            if (inv != null)
            {
                List<InventorySpot> spots = inv.GetAllSpots();
                s.items = new ItemEquippable[spots.Count];
                for (int i = 0; i < spots.Count; i++)
                    s.items[i] = spots[i] != null ? spots[i].CurrentItem : null;
            }
            snaps.Add(s);
            while (snaps.Count > 0 && snaps[0].t < Time.unscaledTime - Back - 4f) snaps.RemoveAt(0);
        }

        /// <summary>
        /// Picks the entry whose time is nearest to now minus 10 s, accepting only distances under
        /// 1.5 s. At now = 50 the target is 40; entries at 39.7 and 40.2 give 0.3 and 0.2, so 40.2
        /// wins. With less than 8.5 s of history nothing qualifies and the rewind is only logged.
        /// </summary>
        public void Rewind(Vector3 center)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null || OutOfBodyController.Active || Poltergeist.DebugActive) return;
            float target = Time.unscaledTime - Back;
            Snap? best = null;
            float bestD = 1.5f;
            foreach (Snap s in snaps)
            {
                float d = Mathf.Abs(s.t - target);
                if (d < bestD) { bestD = d; best = s; }
            }
            if (best == null) { Plugin.Log.LogInfo("[SelteRel][SOUL] Rewind: kein Eintrag von vor 10 s"); return; }
            Snap s0 = best.Value;
            // After clearing, another rewind needs at least 8.5 s of fresh history.
            snaps.Clear();   // Verlauf beginnt neu
            bool wasDead = SoulPlayers.IsDead(me);
            // If the chosen entry was dead, an alive player is killed and nothing else is
            // restored; a player already dead is left as is.
            if (s0.dead)
            {
                if (!wasDead) { me.PlayerDeath(-1); Plugin.Log.LogInfo("[SelteRel][SOUL] Rewind: damals tot -> wieder tot"); }
                return;
            }
            // Revives first, by event when a non-master client is in a room and directly
            // otherwise, then stores the entry so Update calls Restore once the player is alive
            // again.
            if (wasDead)
            {
                // erst wiederbeleben, den Zustand danach setzen
                int actor = SoulPlayers.ActorOf(me);
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                    PhotonNetwork.RaiseEvent(EvRevive, new object[] { actor },
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                        SendOptions.SendReliable);
                else me.Revive(false);
                pending = s0;
                pendingFrom = Time.unscaledTime + 0.8f;
                pendingUntil = Time.unscaledTime + 6f;
                Plugin.Log.LogInfo("[SelteRel][SOUL] Rewind: Wiederbelebung angefordert");
                return;
            }
            // Alive then and now: state is restored at once.
            Restore(me, s0);
        }

        /// <summary>Zum Aufnahme-Ort teleportieren, Kamera, Leben, Energie und
        /// Ausrüstung auf den damaligen Stand setzen.</summary>
        private void Restore(PlayerAvatar me, Snap s)
        {
            // Tint is taken from the Tints table by the enum value of the gem type.
            Color tint = SoulCrystals.Tints[(int)SoulType.Rewind];
            Vector3 from = SoulPlayers.PositionOf(me) + Vector3.up;
            Vfx.Sparks(from, tint, 30, 4f);
            Vfx.Puff(from, tint * 0.6f, 14, 0.4f);
            OutOfBodyController.Teleport(me, s.pos);
            if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(s.aim, true);
            Vfx.Sparks(s.pos + Vector3.up, tint, 30, 3f);
            Vfx.LightFlash(s.pos + Vector3.up, tint, 6f, 3f, 0.6f);
            VanillaLook.GlitchLong();
            // Distortion, desaturation and filter are scaled by 1 - k, so they are strongest at k
            // = 0 and vanish at k = 1.
            Vfx.ScreenPulse(0.9f, (owner, k) =>
            {
                float a = 1f - k;
                PostProcessing pp = PostProcessing.Instance;
                if (pp != null) pp.LensDistortionOverride(-45f * a, 8f, 3f, 0.1f, owner);
                VanillaLook.Saturation(owner, -70f * a, 500, 3f, 2f);
                VanillaLook.Filter(tint, 0.35f * a);
            });
            // Leben auf den damaligen Stand
            int health = Acc.Get(me.playerHealth, "health", 0);
            if (s.health > health) me.playerHealth.Heal(s.health - health, true);
            else if (s.health < health) me.playerHealth.Hurt(health - s.health, false, -1, false);
            // A negative recorded value means energy was unknown, so the current value is kept.
            if (s.energy >= 0 && PlayerController.instance != null) PlayerController.instance.EnergyCurrent = s.energy;
            // Ausrüstung
            Inventory inv = Inventory.instance;
            // Compares slot by slot up to the shorter of the current spots and the recorded array.
            // Changed items are unequipped now and their recorded items queued for EquipNow.
            equipLater.Clear();
            if (inv != null && s.items != null)
            {
                List<InventorySpot> spots = inv.GetAllSpots();
                for (int i = 0; i < spots.Count && i < s.items.Length; i++)
                {
                    ItemEquippable cur = spots[i] != null ? spots[i].CurrentItem : null;
                    ItemEquippable want = s.items[i];
                    if (cur == want) continue;
                    if (cur != null) cur.RequestUnequip();
                    if (want != null) equipLater.Add((i, want));
                }
                // Set even when nothing was queued; Update only calls EquipNow for a non-empty
                // queue.
                equipAt = Time.unscaledTime + 0.7f;
            }
            // Logs the health read before the change next to the recorded value.
            Plugin.Log.LogInfo($"[SelteRel][SOUL] Rewind: zurück nach {s.pos}, Leben {health} -> {s.health}, Inventar-Änderungen {equipLater.Count}");
        }

        private void EquipNow()
        {
            Inventory inv = Inventory.instance;
            PlayerAvatar me = PlayerAvatar.instance;
            if (inv != null && me != null)
            {
                List<InventorySpot> spots = inv.GetAllSpots();
                // Multiplayer requests carry the local avatar's view ID; single player passes -1.
                int view = SemiFunc.IsMultiplayer() && me.photonView != null ? me.photonView.ViewID : -1;
                foreach ((int slot, ItemEquippable want) in equipLater)
                {
                    // Skips items already equipped, slots beyond the current spot count and slots
                    // that are occupied again; a request that throws is logged and the rest still
                    // run.
                    if (want == null || want.IsEquipped() || slot >= spots.Count) continue;
                    if (spots[slot] != null && spots[slot].IsOccupied()) continue;
                    try { want.RequestEquip(slot, view); }
                    catch (Exception e) { Plugin.Log.LogWarning("[SelteRel][SOUL] Rewind ausrüsten: " + e.Message); }
                }
            }
            // The queue is cleared whether or not each equip succeeded, so nothing is retried.
            equipLater.Clear();
        }

        // ----- Wiederbelebung auf Anforderung Nicht-Master -----
        public void OnEvent(EventData e)
        {
            // Ignores other event codes and any client that is not master; the first data element
            // is the actor number to revive.
            if (e.Code != EvRevive || !PhotonNetwork.IsMasterClient) return;
            object[] d = (object[])e.CustomData;
            PlayerAvatar target = SoulPlayers.AvatarOf((int)d[0]);
            // Revives only an avatar that exists and is still dead.
            if (target != null && SoulPlayers.IsDead(target)) target.Revive(false);
        }
    }

    /// <summary>Stille-Juwel: 15 s lang lösen Spieler und ihre Stimmen im Umkreis
    /// keine Gegner-Aufmerksamkeit aus; der eigene Spieler hört gedämpft und
    /// sieht blasser.</summary>
    internal class SilenceEffect : MonoBehaviour
    {
        /// <summary>
        /// Duration of the effect in seconds.
        /// </summary>
        private const float Seconds = 15f;
        private float t, tick;
        private AudioLowPassFilter filter;
        /// <summary>
        /// Captured once at Start, so the area stays where the gem broke even if the object moves.
        /// </summary>
        private Vector3 center;

        private void Start()
        {
            center = transform.position;
            Color tint = SoulCrystals.Tints[(int)SoulType.Silence];
            Vfx.Shockwave(center + Vector3.up * 0.1f, tint, 8f, 1.2f);
            Vfx.Puff(center + Vector3.up * 0.5f, tint * 0.5f, 25, 0.8f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            tick -= Time.deltaTime;
            // Every 0.4 s, each living player within 20 units gets enemy-investigation overrides
            // lasting 1 s, so consecutive ticks overlap and the coverage stops about a second
            // after the object is gone. Since tick starts at zero, the first frame applies at
            // once.
            if (tick <= 0)
            {
                tick = 0.4f;
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (p == null || SoulPlayers.IsDead(p)) continue;
                    if ((p.transform.position - center).magnitude > 20f) continue;
                    p.OverrideDisableEnemyInvestigate(1f);
                    PlayerVoiceChat vc = Acc.Get<PlayerVoiceChat>(p, "voiceChat");
                    if (vc != null) vc.OverrideDisableEnemyInvestigate(1f);
                }
            }
            PlayerAvatar me = PlayerAvatar.instance;
            // The local player is affected only while alive, in body, within 20 units and before
            // the duration ends.
            bool here = me != null && !SoulPlayers.IsDead(me) && !OutOfBodyController.Active
                     && (me.transform.position - center).magnitude <= 20f
                     && t < Seconds;
            // The low-pass filter on the listener's object is created once and reused while the
            // player stays affected; the 320 Hz cutoff muffles what it hears.
            if (here && filter == null)
            {
                AudioListener l = UnityEngine.Object.FindObjectOfType<AudioListener>();
                if (l != null)
                {
                    filter = l.gameObject.GetComponent<AudioLowPassFilter>()
                             ?? l.gameObject.AddComponent<AudioLowPassFilter>();
                    filter.cutoffFrequency = 320f;
                    filter.lowpassResonanceQ = 1f;
                }
            }
            else if (!here && filter != null) { UnityEngine.Object.Destroy(filter); filter = null; }
            if (here)
            {
                // Fades in over the first half second and out over the last second. At t = 0.25
                // the factor is 0.5, from 0.5 to 14 it is 1, and at t = 14.5 it is 0.5.
                float fade = Mathf.Clamp01(Seconds - t) * Mathf.Clamp01(t * 2f);
                VanillaLook.Vignette(gameObject, new Color(0.12f, 0.13f, 0.15f), 0.42f * fade, 0.85f, 500, 4f, 3f);
                VanillaLook.Saturation(gameObject, -55f * fade, 500, 3f, 2f);
            }
            // The object destroys itself at 15 s, and OnDestroy then removes any filter it still
            // holds.
            if (t >= Seconds) UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (filter != null) UnityEngine.Object.Destroy(filter);
        }
    }

    /// <summary>Energie-Juwel: Sprinttempo x3,9, Schau- und Animationstempo x3,
    /// Stimme hoch, Pupille und Augen, weitere Sicht, 30 Energie/s.</summary>
    internal class EnergyEffect : MonoBehaviour
    {
        /// <summary>
        /// Duration of the effect in seconds.
        /// </summary>
        private const float Seconds = 10f;
        private float t;
        private Vector3 center;

        private void Start()
        {
            center = transform.position;
            Color tint = SoulCrystals.Tints[(int)SoulType.Energy];
            Vfx.Sparks(center, Color.Lerp(tint, Color.white, 0.4f), 60, 7f);
            Vfx.Shockwave(center + Vector3.up * 0.1f, tint, 6f, 0.5f);
            Vfx.LightFlash(center, tint, 10f, 6f, 0.5f);
            // The glitch and shake play only when Vfx.Near reports the center within 20 units.
            if (Vfx.Near(center, 20f))
            {
                VanillaLook.GlitchTiny();
                VanillaLook.Shake(3f, 0.3f);
            }
        }

        private void Update()
        {
            t += Time.deltaTime;
            PlayerAvatar me = PlayerAvatar.instance;
            PlayerController pc = PlayerController.instance;
            // Only the local player is changed, and only while alive, in body and within 20 units;
            // every override is re-applied each frame.
            if (me != null && pc != null && !SoulPlayers.IsDead(me) && !OutOfBodyController.Active)
            {
                if ((me.transform.position - center).magnitude <= 20f)
                {
                    try
                    {
                        // Original sprint speed minus purchased upgrades, times 3.9. With the
                        // fallback of 5 and no upgrades that is 19.5.
                        float speed = (Acc.Get(pc, "playerOriginalSprintSpeed", 5f) - pc.SprintSpeedUpgrades) * 3f * 1.3f;
                        pc.OverrideSpeed(3f, 0.1f, speed);
                        pc.OverrideLookSpeed(100f, 2f, 1f, 0.1f);
                        pc.OverrideAnimationSpeed(3f, 1f, 2f, 0.1f);
                        // Adds 30 energy per second, capped at EnergyStart; at 60 frames per
                        // second that is 0.5 per frame.
                        pc.EnergyCurrent = Mathf.Min(pc.EnergyCurrent + 30f * Time.deltaTime,
                                                     pc.EnergyStart);
                        PlayerVoiceChat vc = Acc.Get<PlayerVoiceChat>(me, "voiceChat");
                        if (vc != null) vc.OverridePitch(2f, 1f, 2f, 0.1f);
                        me.OverridePupilSize(3f, 4, 1f, 1f, 5f, 0.5f, 0.1f);
                        me.playerHealth.EyeMaterialOverride((PlayerHealth.EyeOverrideState)6, 0.25f, 0);
                        CameraZoom.Instance.OverrideZoomSet(85f, 0.1f, 0.5f, 1f, gameObject);
                        PostProcessing.Instance.SaturationOverride(50f, 0.1f, 0.5f, 0.1f, gameObject, 999);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[SelteRel][SOUL] Energy: " + e.Message);
                        // Any failure logs once and ends the effect by moving the timer to its
                        // end, so the object is destroyed this same frame.
                        t = Seconds;
                    }
                }
            }
            if (t >= Seconds) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>Switch: Werfer = letzter Halter, sonst der nächste Spieler in der
    /// echten Welt. Werfer tot, Geist oder in einer Dimension -> wirkungslos.
    /// Partner zufällig aus den übrigen Spielern in der echten Welt; jeder
    /// Client versetzt nur sich selbst.</summary>
    internal static class SwitchEffects
    {
        public static void Pick(SoulCrystal crystal, bool inRealWorld, out int a, out int b)
        {
            // -1 in both outputs means no swap, and Swap returns at once for negative actors.
            a = b = -1;
            if (!inRealWorld)
            {
                Plugin.Log.LogInfo("[SelteRel][SOUL] Switch im Traumraum zerbrochen: wirkungslos");
                return;
            }
            PhysGrabObject pgo = crystal.GetComponent<PhysGrabObject>();
            // The thrower is the last player grabbing the crystal; if that player is dead, a ghost
            // or in a dimension, the swap does nothing.
            PlayerAvatar thrower = pgo != null ? Acc.Get<PlayerAvatar>(pgo, "lastPlayerGrabbing") : null;
            if (thrower != null && Away(thrower))
            {
                Plugin.Log.LogInfo("[SelteRel][SOUL] Switch: Werfer ist Geist oder in einer Dimension, wirkungslos");
                return;
            }
            // Without a known thrower, the nearest player who is not away is chosen by squared
            // distance to the crystal.
            if (thrower == null)
            {
                float bestD = float.MaxValue;
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (p == null || SoulPlayers.IsDead(p) || Away(p)) continue;
                    float d = (p.transform.position - crystal.transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; thrower = p; }
                }
            }
            if (thrower == null) return;
            // alle anderen Spieler in der echten Welt
            List<PlayerAvatar> pool = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p != null && p != thrower && !Away(p)) pool.Add(p);
            if (pool.Count == 0)
            {
                Plugin.Log.LogInfo("[SelteRel][SOUL] Switch: kein anderer Spieler in der echten Welt");
                return;
            }
            // Integer Random.Range excludes the upper bound, so every index in the pool can be
            // drawn.
            PlayerAvatar other = pool[UnityEngine.Random.Range(0, pool.Count)];
            a = SoulPlayers.ActorOf(thrower);
            b = SoulPlayers.ActorOf(other);
            Plugin.Log.LogInfo($"[SelteRel][SOUL] Switch: Actor {a} tauscht mit Actor {b}{(SoulPlayers.IsDead(other) ? " (tot)" : "")}");
        }

        /// <summary>In einer Dimension, tot oder Geist.</summary>
        private static bool Away(PlayerAvatar p)
        {
            // Away is true for a non-empty result from VoiceRooms.SpaceOf, a dead player or a
            // ghost.
            return VoiceRooms.SpaceOf(p).Length > 0 || SoulPlayers.IsDead(p) || Poltergeist.IsGhost(p);
        }

        /// <summary>
        /// Both positions are read before either move, so each avatar goes to the other's original
        /// place.
        /// </summary>
        public static void Swap(int actorA, int actorB)
        {
            if (actorA < 0 || actorB < 0) return;
            PlayerAvatar avA = SoulPlayers.AvatarOf(actorA), avB = SoulPlayers.AvatarOf(actorB);
            if (avA == null || avB == null) return;
            Vector3 posA = SoulPlayers.PositionOf(avA), posB = SoulPlayers.PositionOf(avB);
            PlayerAvatar me = PlayerAvatar.instance;
            Color tint = SoulCrystals.Tints[(int)SoulType.Switch];
            foreach (Vector3 p in new[] { posA, posB })
            {
                Vfx.Sparks(p + Vector3.up, tint, 35, 4f);
                Vfx.Puff(p + Vector3.up * 0.8f, tint * 0.6f, 16, 0.5f);
                Vfx.LightFlash(p + Vector3.up, tint, 6f, 4f, 0.5f);
            }
            // The glitch is shown only to the two swapped players.
            if (me == avA || me == avB) VanillaLook.GlitchShort();
            Move(avA, posB, me);
            Move(avB, posA, me);
        }

        /// <summary>
        /// Teleports only when the avatar is the local one and it is alive and in body, so each
        /// client moves only its own player.
        /// </summary>
        private static void Move(PlayerAvatar who, Vector3 target, PlayerAvatar me)
        {
            if (who == me && !SoulPlayers.IsDead(me) && !OutOfBodyController.Active) OutOfBodyController.Teleport(me, target);
        }
    }

    /// <summary>Juwelen-Klänge, aus den Item-Prefabs des Spiels geliehen.</summary>
    internal static class SoulSounds
    {
        /// <summary>
        /// Set only once the item dictionary has entries, so calls made before then retry the scan.
        /// </summary>
        private static bool init;
        public static AudioClip LoopClip;
        public static float LoopVolume = 0.5f;
        private static Sound pickup, shutdown, chainStart, shatterStart, treasureStart, charge, boom;

        /// <summary>Aus den Item-Prefabs: Ketten-Start, Loch-Start und Loop =
        /// Void-Stab, Zerlegen-Start und Knall = Schockwellen-Granate,
        /// Aufnehmen/Zerbrechen = Orb-Batterie, Schätze-Start = Zero-Orb.</summary>
        private static void Init()
        {
            if (init) return;
            StatsManager mgr = StatsManager.instance;
            if (mgr == null || mgr.itemDictionary.Count == 0) return;
            init = true;
            // Matches lower-cased item keys by substring; each item enters at most one branch, and
            // a later item matching the same text overwrites the earlier values.
            foreach (System.Collections.Generic.KeyValuePair<string, Item> kv in mgr.itemDictionary)
            {
                string key = kv.Key.ToLowerInvariant();
                GameObject prefab;
                // Items whose prefab cannot be read are skipped instead of stopping the scan.
                try { prefab = kv.Value?.prefab?.Prefab; } catch { continue; }
                if (prefab == null) continue;
                if (key.Contains("staff void"))
                {
                    ItemStaffVoid staff = prefab.GetComponentInChildren<ItemStaffVoid>(true);
                    if (staff != null)
                    {
                        SoulPlayers.ScannerSound = staff.loadedLowSoundLoop;   // Scanner-Richtgeräusch
                        chainStart = staff.choir01Sound;
                        charge = staff.chargeUpSound;
                        // Falls back to the charge loop when there is no low loop; the clip and
                        // volume are taken only from a non-empty sound list.
                        Sound loop = staff.loadedLowSoundLoop ?? staff.chargeUpSoundLoop;
                        if (loop != null && loop.Sounds != null && loop.Sounds.Length > 0)
                        { LoopClip = loop.Sounds[0]; LoopVolume = loop.Volume; }
                    }
                }
                else if (key.Contains("grenade shockwave"))
                {
                    ItemShockwave sw = prefab.GetComponentInChildren<ItemShockwave>(true);
                    if (sw != null) { shatterStart = sw.soundExplosion; boom = sw.soundExplosionGlobal ?? sw.soundExplosion; }
                }
                else if (key.Contains("orb battery"))
                {
                    ItemOrb bat = prefab.GetComponentInChildren<ItemOrb>(true);
                    if (bat != null) { pickup = bat.soundOrbBoot; shutdown = bat.soundOrbShutdown; }
                }
                else if (key.Contains("orb zero gravity"))
                {
                    ItemOrb zero = prefab.GetComponentInChildren<ItemOrb>(true);
                    if (zero != null) treasureStart = zero.soundOrbBoot;
                }
            }
            Plugin.Log.LogInfo("[SelteRel][SOUL] Sounds: " + string.Join(", ",
                Describe("Aufnehmen", pickup), Describe("Zerbrochen", shutdown),
                Describe("Ketten", chainStart), Describe("Zerlegen", shatterStart), Describe("Schätze", treasureStart),
                Describe("Loch-Start", charge), Describe("Knall", boom),
                "Loop=" + (LoopClip != null ? LoopClip.name : "-")));
        }

        /// <summary>
        /// Names the first clip of a sound, or "-" when there is none.
        /// </summary>
        private static string Describe(string label, Sound s)
        {
            return label + "=" + (s != null && s.Sounds != null && s.Sounds.Length > 0 && s.Sounds[0] != null
                ? s.Sounds[0].name : "-");
        }

        /// <summary>
        /// Volume is scaled by Plugin.Vol; a null sound plays nothing and a failing playback is
        /// only logged.
        /// </summary>
        private static void PlaySound(Sound s, Vector3 pos, float volume = 1f)
        {
            Init();
            if (s == null) return;
            try { s.Play(pos, volume * Plugin.Vol, 1f, 1f, 1f); }
            catch (Exception e) { Plugin.Log.LogWarning("[SelteRel][SOUL] Sound-Fehler: " + e.Message); }
        }

        /// <summary>
        /// The null-coalescing fallbacks here and in Start let a sound play even if only one of the
        /// two candidates was found.
        /// </summary>
        public static void Pickup(Vector3 pos) { Init(); PlaySound(pickup ?? shutdown, pos); }
        public static void Break(Vector3 pos)  { Init(); PlaySound(shutdown ?? pickup, pos, 1.2f); }
        public static void Charge(Vector3 pos) { Init(); PlaySound(charge, pos, 1.3f); }
        public static void Boom(Vector3 pos)   { Init(); PlaySound(boom ?? shutdown, pos, 2f); }

        /// <summary>Anfangsgeräusch je Juwelen-Art.</summary>
        public static void Start(SoulType type, Vector3 pos)
        {
            Init();
            switch (type)
            {
                case SoulType.Chain: PlaySound(chainStart, pos, 1.3f); break;
                case SoulType.Shatter: PlaySound(shatterStart ?? shutdown, pos, 1.6f); break;
                case SoulType.Treasure: PlaySound(treasureStart ?? pickup, pos, 1.2f); break;
                case SoulType.BlackHole: PlaySound(charge, pos, 1.4f); break;
                case SoulType.Unknown: PlaySound(chainStart ?? pickup, pos, 1.2f); break;
                case SoulType.Rewind: PlaySound(treasureStart ?? pickup, pos, 1.2f); break;
                case SoulType.Silence: PlaySound(shutdown ?? pickup, pos); break;
                case SoulType.Energy: PlaySound(pickup ?? treasureStart, pos, 1.3f); break;
                case SoulType.Switch: PlaySound(chainStart ?? pickup, pos, 1.2f); break;
            }
        }

        /// <summary>
        /// Runs the scan early so the first sound does not wait for it.
        /// </summary>
        public static void Prepare() => Init();
    }

    /// <summary>Mod-eigene Klänge aus dem Ordner sounds/ neben der DLL: eine
    /// Umgebungsschleife beim Betreten (ein- und ausgeblendet) und ein
    /// Teleport-Klang. Lautstärke über die Mod-Optionen.</summary>
    internal class Sounds : MonoBehaviour
    {
        /// <summary>
        /// Points at the most recently awakened instance; the static methods do nothing without
        /// one.
        /// </summary>
        private static Sounds instance;
        private AudioSource ambient;       // Schleife, ein- und ausgeblendet
        private AudioSource oneShot;       // einmalig beim Teleport
        private AudioClip teleportClip;
        private float ambientTarget;

        private void Awake()
        {
            instance = this;
            // A missing or unreadable file is logged; the clip that failed stays null, and Enter
            // checks the clips before playing.
            try
            {
                // The sounds folder is looked up next to the loaded assembly.
                string dir = Path.Combine(Path.GetDirectoryName(typeof(Sounds).Assembly.Location), "sounds");
                ambient = NewSource();
                ambient.clip = LoadWav(Path.Combine(dir, "ambient.wav"));
                ambient.loop = true;
                ambient.volume = 0f;
                // Teleport ohne Halleffekte, direkt am Ohr
                oneShot = NewSource();
                teleportClip = LoadWav(Path.Combine(dir, "teleport.wav"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SelteRel] Sounds nicht geladen: " + e.Message); }
        }

        private AudioSource NewSource()
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // A spatial blend of 0 makes playback 2D, and the bypass flags keep reverb and filters
            // off these sources.
            s.spatialBlend = 0f;        // überall gleich
            s.bypassEffects = true;
            s.bypassReverbZones = true;
            s.bypassListenerEffects = true;
            return s;
        }

        /// <summary>
        /// Plays the teleport clip once and restarts the ambient loop from silence, which Update
        /// then fades up toward the target.
        /// </summary>
        public static void Enter()
        {
            if (instance == null) return;
            if (instance.teleportClip != null) instance.oneShot.PlayOneShot(instance.teleportClip, Plugin.TeleportVolume.Value * Plugin.Vol);
            if (instance.ambient != null && instance.ambient.clip != null)
            {
                instance.ambientTarget = Plugin.AmbientVolume.Value;
                instance.ambient.volume = 0f;
                instance.ambient.Play();
            }
        }

        /// <summary>
        /// Only lowers the target; Update fades the loop out and stops it.
        /// </summary>
        public static void Leave()
        {
            if (instance != null) instance.ambientTarget = 0f;
        }

        private void Update()
        {
            if (ambient == null || !ambient.isPlaying) return;
            // Einblenden 2 s, Ausblenden 0,6 s
            float speed = ambientTarget > 0 ? Plugin.AmbientVolume.Value / 2f : Plugin.AmbientVolume.Value / 0.6f;
            ambient.volume = Mathf.MoveTowards(ambient.volume, ambientTarget * Plugin.Vol,
                Mathf.Max(0.01f, speed) * Time.unscaledDeltaTime);
            // Stops playback once the fade-out reaches silence, which also ends Update's work.
            if (ambientTarget <= 0f && ambient.volume <= 0f) ambient.Stop();
        }

        /// <summary>
        /// Walks the RIFF chunks from byte 12, just past the RIFF header and WAVE tag, reading
        /// channels, sample rate and bits per sample from the fmt chunk at offsets 2, 4 and 14.
        /// </summary>
        private static AudioClip LoadWav(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            int channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), data = pos + 8;
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, data + 2); rate = BitConverter.ToInt32(b, data + 4); bits = BitConverter.ToInt16(b, data + 14); }
                else if (id == "data")
                {
                    // Only 16-bit PCM is accepted, and the fmt chunk must come before the data
                    // chunk.
                    if (bits != 16 || channels < 1) throw new InvalidDataException("nur 16-Bit-PCM: " + path);
                    // The sample count is clamped to the bytes actually present, and each sample
                    // is divided by 32768 to fall in -1 to just under 1.
                    int count = Math.Min(size, b.Length - data) / 2;
                    float[] s = new float[count];
                    for (int i = 0; i < count; i++) s[i] = BitConverter.ToInt16(b, data + i * 2) / 32768f;
                    // Frames are samples divided by channels, so 88200 stereo samples give 44100
                    // frames.
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), count / channels, channels, rate, false);
                    clip.SetData(s, 0);
                    return clip;
                }
                // Chunks are padded to an even size, so an odd size skips one extra byte.
                pos = data + size + (size & 1);
            }
            // A file without a data chunk throws, which Awake catches and logs.
            throw new InvalidDataException("keine Audiodaten: " + path);
        }
    }
}
