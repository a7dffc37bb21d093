/*
 * While the local player dreams on a level, this component runs a timed haunting. After
 * WarnSeconds it plays whispers and makes lamps flicker. After AppearSeconds it spawns a figure
 * that steps toward the player only while unseen, and it ends the dream with a scare once the
 * figure is within catch distance. The figure's pose goes out as a Photon event every 0.12 s.
 * Other clients keep one Remote per sender and draw that figure only while they dream in the same
 * space. Update resets the static presence and warnFlicker each frame before LightFactor reads
 * them, and Awake must register the callback target or OnEvent never fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SelteRel
{
    // Der Schlaflähmungsdämon des Jenseitsvertrags. Er erscheint nur einem, der im Jenseits schläft.
    // Zuerst ein Flüstern, ein Schatten am Rand, flackerndes Licht. Dann Schritte, die auf dich zukommen,
    // solange du nicht hinsiehst.
    internal class Nightmare : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Photon event code shared by both message kinds; OnEvent ignores events with any other
        /// code.
        /// </summary>
        public const byte Ev = 176;
        /// <summary>
        /// Kind tag stored in the first payload element; a pose payload has seven elements in the
        /// order SendPose writes them, while an end payload carries only the tag.
        /// </summary>
        const int MsgPose = 0, MsgEnd = 1;
        /// <summary>
        /// State values sent with each pose; TickRemotes turns them into the Tick rate argument: 3
        /// for scare, 1.2 for frozen and 0.3 otherwise.
        /// </summary>
        const int StFrozen = 1, StMoving = 2, StScare = 3;
        /// <summary>
        /// Horizontal metres below which TickOwn starts the scare, together with a vertical gap
        /// under 2 m.
        /// </summary>
        const float CatchDistance = 1.5f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here; the static
        /// helpers fall back to defaults when it is null.
        /// </summary>
        internal static Nightmare Instance;

        // 1 ohne Nachtmahr in der Nähe, sinkt bis 0.5, je näher er ist.
        public static float FogFactor { get; private set; } = 1f;

        /// <summary>
        /// dreamTime is the dream clock in seconds and is zeroed when the dream starts and ends;
        /// nextWhisper is measured on that clock, while nextBreath and nextBeat are Time.time
        /// values.
        /// </summary>
        float dreamTime, nextWhisper, nextBreath, nextBeat;
        /// <summary>
        /// wasDreaming detects the frames where dreaming starts or stops; warned flips once
        /// dreamTime reaches WarnSeconds and stays set until the dream ends.
        /// </summary>
        bool wasDreaming, warned;

        // Der eigene. Die anderen im selben Raum bekommen ihn über Events.
        MahrBody own;
        /// <summary>
        /// Logical position of the local figure; the body is placed here through Tick, and this
        /// value is what gets broadcast.
        /// </summary>
        Vector3 ownPos;
        /// <summary>
        /// lastSeen starts at -100 so the first sighting counts as a long pause and triggers a
        /// twitch; stepTimer paces the steps and sendTimer paces the pose broadcasts.
        /// </summary>
        float ownYaw, lastSeen = -100f, stepTimer, sendTimer;
        /// <summary>
        /// ownSeed and ownEnemy are sent with every pose so receivers can build their body from the
        /// same enemy name and seed.
        /// </summary>
        int ownState, ownSeed;
        string ownEnemy = "";
        /// <summary>
        /// Dream space key captured at spawn; receivers compare it with their own key to decide
        /// whether to draw the figure.
        /// </summary>
        string ownSpace = "";
        /// <summary>
        /// While true, Update skips TickOwn so the Scare coroutine alone positions the body.
        /// </summary>
        bool scaring;

        /// <summary>
        /// Keyed by the sender's Photon actor number; filled by OnEvent, then aged and drawn by
        /// TickRemotes.
        /// </summary>
        readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();

        /// <summary>
        /// Last pose received for another client's figure; the body is only built while the local
        /// player dreams in the same space.
        /// </summary>
        class Remote
        {
            public string space, enemy;
            public int seed, state;
            public Vector3 pos;
            /// <summary>
            /// last holds the Time.time of the latest event and drives the 1.5 s timeout in
            /// TickRemotes.
            /// </summary>
            public float yaw, last;
            public MahrBody body;
        }

        void Awake()
        {
            Instance = this;
            PhotonNetwork.AddCallbackTarget(this);
        }

        /// <summary>
        /// EndOwn(false) sends no end event here, so other clients drop this figure only through
        /// their 1.5 s timeout.
        /// </summary>
        void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            if (Instance == this) Instance = null;
            EndOwn(false);
            ClearRemotes();
        }

        // --- Zeitplan: Hunger kürzt alles ---

        static int Hunger => ShadowObjects.Stage(Upgrade.HungryMahr) + OracleGifts.MahrCurse;
        /// <summary>
        /// Each hunger point shortens the warning by 15 s, down to a floor of 10 s; a configured 90
        /// s with hunger 2 gives max(10, 60) = 60 s.
        /// </summary>
        static float WarnSeconds => Mathf.Max(10f, Plugin.MahrWarnSeconds.Value - 15f * Hunger);
        /// <summary>
        /// Cut the same way, but always at least 10 s after the warning: 120 s with hunger 2 gives
        /// max(70, 90) = 90 s, and with hunger 8 the warning is 10 s and the appearance 20 s.
        /// </summary>
        static float AppearSeconds => Mathf.Max(WarnSeconds + 10f, Plugin.MahrAppearSeconds.Value - 15f * Hunger);
        /// <summary>
        /// Each hunger point adds 15 percent, so hunger 2 moves at 1.3 times the configured speed.
        /// </summary>
        static float Speed => Plugin.MahrSpeed.Value * (1f + 0.15f * Hunger);

        // 1 = wie immer, 0.25 ab den Vorboten.
        public static float HallucinationScale => Instance != null && Instance.warned ? 0.25f : 1f;

        /// <summary>
        /// Zero when not in a Photon room; in that case no events arrive, so otherSleeper stays -1.
        /// </summary>
        static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        // Bringt den Nachtmahr früher, indem die Traumuhr vorgestellt wird.
        public static void Hasten(float seconds)
        {
            // Ignored unless dreaming, because Update zeroes the clock at the start of each dream;
            // Hasten(20) at 50 s with the appearance at 90 s leaves 20 s.
            if (Instance == null || !Instance.wasDreaming) return;
            Instance.dreamTime += seconds;
            Plugin.Log.LogInfo($"[SelteRel][MAHR] Uhr +{seconds:0} s -> {Instance.dreamTime:0} s");
        }

        /// <summary>
        /// World position that lamps and screen effects react to; Update clears it each frame and
        /// sets it again only when a figure exists in this space.
        /// </summary>
        static Vector3? presence;

        // Lampen nahe dem Nachtmahr fallen aus oder flackern; während der Vorboten flackern sie seltener.
        public static float LightFactor(Vector3 lamp, int index)
        {
            float now = Time.unscaledTime;
            if (presence is Vector3 p)
            {
                // Within 3 m a lamp is off; from 3 to 5 m it either dips to 0.05 or ramps
                // linearly, giving 0.5 at 4 m; beyond 5 m it sits at 1 with short dips to 0.1. The
                // index offsets the noise so neighbouring lamps flicker out of step.
                float d = (lamp - p).magnitude;
                if (d < 3f) return 0f;
                if (d < 5f) return Mathf.PerlinNoise(now * 11f, index * 1.7f) < 0.5f ? 0.05f : (d - 3f) / 2f;
                return Mathf.PerlinNoise(now * 6f, index * 3.1f) < 0.22f ? 0.1f : 1f;
            }
            // This warning flicker only applies while no figure exists.
            if (warnFlicker && Mathf.PerlinNoise(now * 8f, index * 3.1f) < 0.18f) return 0.06f;
            return 1f;
        }
        static bool warnFlicker;

        void Update()
        {
            // Dreaming needs the blue out-of-body state, a level scene and the enabled config
            // switch, all at once.
            bool dreaming = OutOfBodyController.BlueActive && SemiFunc.RunIsLevel() && Plugin.MahrEnabled.Value;

            // Runs before the dreaming check so that, while awake, remote bodies are still
            // destroyed and stale entries still time out.
            TickRemotes(dreaming);

            presence = null;
            warnFlicker = false;

            if (!dreaming)
            {
                // On waking, the local figure is removed and others are told at once; the clock
                // and warning reset and the fog snaps back to 1.
                if (wasDreaming)
                {
                    if (own != null) Plugin.Log.LogInfo("[SelteRel][MAHR] aufgewacht, Nachtmahr weg");
                    EndOwn(true);
                }
                wasDreaming = false;
                warned = false;
                dreamTime = 0f;
                FogFactor = 1f;
                return;
            }

            // On the first dreaming frame the first whisper is scheduled 1 to 4 s after the
            // warning threshold.
            if (!wasDreaming)
            {
                wasDreaming = true;
                dreamTime = 0f;
                warned = false;
                nextWhisper = WarnSeconds + UnityEngine.Random.Range(1f, 4f);
            }
            dreamTime += Time.deltaTime;

            string space = OutOfBodyController.SpaceKey;
            var me = PlayerAvatar.instance;
            // The clock keeps running without an avatar, but that frame skips the spawn, movement
            // and effect updates.
            if (me == null) return;

            // Ein anderer Schläfer im selben Raum, der schon einen Nachtmahr hat.
            int otherSleeper = remotes.Where(kv => kv.Value.space == space).Select(kv => kv.Key).DefaultIfEmpty(-1).First();

            // Gibt es zwei, bleibt der mit der kleineren Nummer. Der mit der höheren Nummer räumt auf.
            if (own != null && otherSleeper >= 0 && otherSleeper < LocalActor)
            {
                // Both clients run this check, so only the one with the higher actor number drops
                // its figure. Because spawning also requires otherSleeper < 0, a space then keeps
                // a single figure.
                Plugin.Log.LogInfo("[SelteRel][MAHR] zweiter im Raum, meiner verschwindet");
                EndOwn(true);
            }

            if (!warned && dreamTime >= WarnSeconds)
            {
                warned = true;
                Plugin.Log.LogInfo($"[SelteRel][MAHR] Vorboten nach {dreamTime:0} s");
            }

            // Flüstern aus einer Richtung, flackerndes Licht, aber noch nichts sehen.
            if (warned && own == null && otherSleeper < 0)
            {
                // The flicker and whispers only play while neither this client nor another sleeper
                // in the space has a figure.
                warnFlicker = true;
                if (dreamTime >= nextWhisper)
                {
                    float timeLeft = Mathf.Max(0f, AppearSeconds - dreamTime);
                    // A 4 to 11 s interval, scaled by how much time is left before the appearance:
                    // a factor of 1 with 30 s or more left, 0.75 with 15 s left and 0.5 at the
                    // threshold.
                    nextWhisper = dreamTime + UnityEngine.Random.Range(4f, 11f) * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(timeLeft / 30f));
                    // The source is a random point 3 to 9 m away in any horizontal direction, 0.2
                    // to 2.2 m above the player's feet.
                    Vector3 source = me.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) *
                                  Vector3.forward * UnityEngine.Random.Range(3f, 9f) + Vector3.up * UnityEngine.Random.Range(0.2f, 2.2f);
                    Synth.Play(Synth.RandomNoise(), source, UnityEngine.Random.Range(0.3f, 0.65f), true,
                        UnityEngine.Random.Range(0.8f, 1.05f), 14f, true);
                }
            }

            // Er erscheint, möglichst an einem Ort, den du gerade nicht siehst.
            if (own == null && otherSleeper < 0 && dreamTime >= AppearSeconds && !OutOfBodyController.Busy)
                SpawnOwn(me, space);

            // While scaring, the coroutine moves the body instead, and pose sending pauses.
            if (own != null && !scaring) TickOwn(me);

            // Das Licht richtet sich nach seiner Position.
            if (own != null) presence = ownPos;
            else if (otherSleeper >= 0) presence = remotes[otherSleeper].pos;
            // Herzschlag, Vignette und Entsättigung wachsen, je näher er ist.
            Presence(me);
        }

        // --- Erscheinen und Verhalten ---

        // Erscheinen im Raum des Schläfers, mit einem zufälligen Gegner als Vorbild oder als Gliederfigur.
        void SpawnOwn(PlayerAvatar me, string space)
        {
            // With no dream room at the player's position the clock is pushed back 5 s, so the
            // next spawn attempt comes about 5 s later.
            DreamRoom room = DreamWorld.RoomAt(me.transform.position);
            if (room == null) { dreamTime -= 5f; return; }
            // A null kind yields a body built without an enemy model, and an empty ownEnemy makes
            // receivers do the same.
            EnemyParent kind = PickEnemy();
            ownEnemy = kind != null ? kind.enemyName : "";
            ownSeed = UnityEngine.Random.Range(1, 100000);
            own = MahrBody.Create(kind, ownSeed);
            // Weitere Haltungen vom Vorbild laden.
            if (kind != null) StartCoroutine(own.MorePoses(kind));
            ownPos = FindSpawn(room, me);
            ownSpace = space;
            ownState = StMoving;
            // The first step comes 0.6 s after the figure appears.
            stepTimer = 0.6f;
            lastSeen = -100f;
            ownYaw = YawTo(ownPos, me.transform.position);
            Synth.Play(Synth.Crack(0), ownPos + Vector3.up * 1.5f, 0.5f, true, 0.7f, 14f, true);
            Plugin.Log.LogInfo($"[SelteRel][MAHR] erscheint nach {dreamTime:0} s als '{(kind != null ? ownEnemy : "Gliederfigur")}', {(ownPos - me.transform.position).magnitude:0.0} m entfernt");
        }

        /// <summary>
        /// Uniform random choice among non-null, non-phantom spawned enemies; null when there are
        /// none.
        /// </summary>
        static EnemyParent PickEnemy()
        {
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return null;
            var alive = director.enemiesSpawned.Where(e => e != null && !Compat.IsPhantom(e)).ToList();
            return alive.Count > 0 ? alive[UnityEngine.Random.Range(0, alive.Count)] : null;
        }

        /// <summary>
        /// Used to rebuild a remote body from the sent name; returns the first match, or null when
        /// the name is empty or unknown.
        /// </summary>
        static EnemyParent EnemyNamed(string name)
        {
            var director = EnemyDirector.instance;
            if (string.IsNullOrEmpty(name) || director == null || director.enemiesSpawned == null) return null;
            return director.enemiesSpawned.FirstOrDefault(e => e != null && e.enemyName == name && !Compat.IsPhantom(e));
        }

        /// <summary>
        /// Tries 40 random points inside the room's fallback bounds, keeps the best-scoring floor
        /// point and otherwise returns the fallback point behind the camera.
        /// </summary>
        static Vector3 FindSpawn(DreamRoom room, PlayerAvatar me)
        {
            Camera cam = Camera.main;
            Vector3 my = me.transform.position;
            Bounds b = room.fallback;
            // The bounds are moved into world space by room.offset; each sample has the offset
            // subtracted again before the volume test.
            b.center += room.offset;

            // Findet sich nichts, steht er notfalls vier Meter hinter dir.
            Vector3 best = my - (cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward) * 4f;
            float bestScore = float.MinValue;
            for (int i = 0; i < 40; i++)
            {
                var sample = new Vector3(UnityEngine.Random.Range(b.min.x + 0.5f, b.max.x - 0.5f), my.y + 1.6f,
                                    UnityEngine.Random.Range(b.min.z + 0.5f, b.max.z - 0.5f));
                // A sample is dropped when there is no floor within 4.5 m below it, the floor is
                // more than 2.5 m above or below the player, the point lies outside every volume
                // (when the room has volumes) or it is closer than 3 m.
                if (!Physics.Raycast(sample, Vector3.down, out RaycastHit floor, 4.5f, ~0, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(floor.point.y - my.y) > 2.5f) continue;
                Vector3 p = floor.point - room.offset + Vector3.up * 0.3f;
                if (room.volumes.Count > 0 && !room.volumes.Any(c => c != null && (c.ClosestPoint(p) - p).sqrMagnitude < 0.01f)) continue;
                float dist = (floor.point - my).magnitude;
                if (dist < 3f) continue;
                // Plätze, die du gerade siehst, zählen deutlich weniger; weiter weg (bis neun Meter) zählt mehr.
                bool sees = cam != null && Vector3.Dot(cam.transform.forward, (floor.point - cam.transform.position).normalized) > 0.3f &&
                            !Physics.Linecast(cam.transform.position, floor.point + Vector3.up * 1.2f, ~0, QueryTriggerInteraction.Ignore);
                // A hidden spot 12 m away scores 9 plus up to 1, while a visible one there scores
                // 1 plus up to 1, so even a hidden spot at 3 m outranks it. A spot counts as
                // visible when it is within about 72 degrees of the view direction and has a clear
                // line to 1.2 m above the floor.
                float score = Mathf.Min(dist, 9f) - (sees ? 8f : 0f) + UnityEngine.Random.value;
                if (score > bestScore) { bestScore = score; best = floor.point; }
            }
            return best;
        }

        /// <summary>
        /// Yaw in degrees about the vertical axis; it returns 0 when the points nearly coincide
        /// horizontally, where LookRotation has no direction.
        /// </summary>
        static float YawTo(Vector3 from, Vector3 to)
        {
            Vector3 f = Vector3.ProjectOnPlane(to - from, Vector3.up);
            return f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f).eulerAngles.y : 0f;
        }

        // Augen zu, wenn der Ausdruck für geschlossene Augen über 50 steht.
        bool EyesClosed(PlayerAvatar me)
        {
            int eyes = OutOfBodyController.EyesClosedIndex(me);
            var exprs = Acc.Get<Dictionary<int, float>>(me, "playerExpressions");
            // Fails and reports open eyes when the index is negative, the dictionary is missing or
            // the entry is absent.
            return eyes >= 0 && exprs != null && exprs.TryGetValue(eyes, out float v) && v > 50f;
        }

        // Siehst du ihn gerade? Geprüft an zwei Höhen seines Körpers, mit freier Sichtlinie.
        bool Seen(PlayerAvatar me, Vector3 pos)
        {
            // With the eyes closed the figure is never seen, so it keeps moving.
            Camera cam = Camera.main;
            if (cam == null || EyesClosed(me)) return false;
            foreach (float f in new[] { 0.5f, 0.85f })
            {
                Vector3 target = pos + Vector3.up * own.WorldHeight * f;
                Vector3 vp = cam.WorldToViewportPoint(target);
                // Points behind the camera are skipped; a 5 percent margin outside the screen
                // edges still counts as in view.
                if (vp.z <= 0f || vp.x < -0.05f || vp.x > 1.05f || vp.y < -0.05f || vp.y > 1.05f) continue;
                Vector3 from = cam.transform.position;
                Vector3 d = target - from;
                // The ray skips the first 0.3 m from the camera and stops 0.2 m short of the
                // target; any hit in between counts as blocked.
                if (!Physics.Raycast(from + d.normalized * 0.3f, d.normalized, d.magnitude - 0.5f, ~0, QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        void TickOwn(PlayerAvatar me)
        {
            Vector3 my = me.transform.position;
            bool seen = Seen(me, ownPos);
            if (seen)
            {
                // Angeschaut erstarrt er; nach längerer Pause zuckt er dabei.
                if (Time.time - lastSeen > 4f) own.Twitch(2f, true);
                lastSeen = Time.time;
                ownState = StFrozen;
            }
            else
            {
                ownState = StMoving;
                // Steps come every 0.12 to 0.32 s; with speed 2 and a 0.2 s step the stride is
                // 0.24 to 0.68 m, or 1.2 m longer on the 8 percent jump.
                stepTimer -= Time.deltaTime;
                if (stepTimer <= 0f)
                {
                    float step = UnityEngine.Random.Range(0.12f, 0.32f);
                    stepTimer = step;
                    float d = Speed * step * UnityEngine.Random.Range(0.6f, 1.7f);
                    if (UnityEngine.Random.value < 0.08f) d += 1.2f; // manchmal springt er, statt zu gehen
                    Vector3 toMe = Vector3.ProjectOnPlane(my - ownPos, Vector3.up);
                    float dist = toMe.magnitude;
                    if (dist > 0.01f)
                    {
                        // The stride is capped so the figure stops 0.9 m short of the player: at 2
                        // m away a 1.6 m stride moves only 1.1 m, which is already inside
                        // CatchDistance.
                        Vector3 next = ownPos + toMe / dist * Mathf.Min(d, Mathf.Max(0f, dist - 0.9f));
                        // The figure snaps to the ground below; when the ray finds nothing it
                        // keeps its previous height.
                        if (Physics.Raycast(next + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 3f, ~0, QueryTriggerInteraction.Ignore))
                            next.y = hit.point.y;
                        ownPos = next;
                    }
                }
            }
            ownYaw = YawTo(ownPos, my);
            // A rate of 1.2 while watched and 0.3 while walking unseen.
            own.Tick(ownPos, ownYaw, seen ? 1.2f : 0.3f, true);

            float dm = (my - ownPos).magnitude;
            if (dm < 7f && Time.time > nextBreath)
            {
                nextBreath = Time.time + UnityEngine.Random.Range(2.6f, 4f);
                // Breathing plays only within 7 m and grows louder as the figure closes in: volume
                // 0.7 at 0 m and 0.475 at 3.5 m.
                Synth.Play(Synth.Breath(), ownPos + Vector3.up * own.EyeHeightWorld, Mathf.Lerp(0.7f, 0.25f, dm / 7f),
                    true, UnityEngine.Random.Range(0.8f, 0.95f), 9f, true);
            }

            sendTimer -= Time.deltaTime;
            if (sendTimer <= 0f)
            {
                // A pose about every 0.12 s, sent unreliably; other clients drop the figure if
                // none arrives for 1.5 s.
                sendTimer = 0.12f;
                SendPose();
            }

            if (Vector3.ProjectOnPlane(my - ownPos, Vector3.up).magnitude < CatchDistance && Mathf.Abs(my.y - ownPos.y) < 2f)
                StartCoroutine(Scare(me));
        }

        /// <summary>
        /// Sends the scare state once, then for 0.8 s keeps the body 0.55 m in front of the camera,
        /// lowered by its eye height so its eyes sit at camera height. Afterwards it removes the
        /// figure, tells others, wakes the player and schedules the damage. The loop stops early if
        /// own becomes null.
        /// </summary>
        IEnumerator Scare(PlayerAvatar me)
        {
            scaring = true;
            ownState = StScare;
            SendPose();
            Plugin.Log.LogInfo("[SelteRel][MAHR] erwischt");
            VanillaLook.Shake(4f, 0.8f);
            var owner = VanillaLook.Owner("NachtmahrSchreck");
            VanillaLook.Grain(owner, 1f, 20f, 2f);
            float t = 0f;
            while (t < 0.8f && own != null)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // Er presst sich beim Einsetzen knapp vor den Kopf.
                    Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
                    Vector3 head = cam.transform.position + fwd * 0.55f - Vector3.up * own.EyeHeightWorld;
                    own.Tick(head, YawTo(head, cam.transform.position), 3f, false);
                }
                VanillaLook.Filter(new Color(0.6f, 0.05f, 0.05f), 0.35f);
                VanillaLook.Vignette(owner, Color.black, 0.75f, 1f, 500, 20f, 3f);
                t += Time.deltaTime;
                yield return null;
            }
            EndOwn(true);
            scaring = false;
            if (OutOfBodyController.Instance != null) OutOfBodyController.Instance.WakeUp();
            StartCoroutine(HurtAfterWake(me));
        }

        // Nach dem Aufwachen kostet der Schreck Leben, aber nie das letzte.
        IEnumerator HurtAfterWake(PlayerAvatar me)
        {
            // Waits up to 3 s for the out-of-body state to end, then 0.4 s more; it gives up if
            // the avatar is gone or the player is still out of body.
            float until = Time.time + 3f;
            while (OutOfBodyController.Active && Time.time < until) yield return null;
            yield return new WaitForSeconds(0.4f);
            if (me == null || OutOfBodyController.Active) yield break;
            var health = Acc.Get<PlayerHealth>(me, "playerHealth");
            int hp = health != null ? Acc.Get<int>(health, "health") : 0;
            // Capped at hp - 1 so the scare never kills: 10 hp with 25 damage deals 9, and 1 hp
            // deals nothing. A missing health component gives -1, so nothing is hurt.
            int dmg = Mathf.Min(Plugin.MahrDamage.Value, hp - 1);
            if (health != null && dmg > 0) health.Hurt(dmg, false, -1, false);
            Plugin.Log.LogInfo($"[SelteRel][MAHR] Schaden nach dem Aufwachen: {Mathf.Max(0, dmg)} (Leben vorher {hp})");
        }

        void EndOwn(bool send)
        {
            if (own == null) return;
            own.Destroy();
            own = null;
            // The end event is sent reliably, so receivers remove the body at once instead of
            // waiting for the timeout.
            if (send && PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(Ev, new object[] { MsgEnd }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        void SendPose()
        {
            if (!PhotonNetwork.InRoom || own == null) return;
            // The element order matches the indices read in OnEvent; only the one-off scare state
            // goes out reliably.
            PhotonNetwork.RaiseEvent(Ev, new object[] { MsgPose, ownSpace, ownPos, ownYaw, ownState, ownEnemy, ownSeed },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, ownState == StScare ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        void Presence(PlayerAvatar me)
        {
            // With no presence the fog eases back to 1 at 0.5 per second.
            if (presence == null)
            {
                FogFactor = Mathf.MoveTowards(FogFactor, 1f, Time.deltaTime * 0.5f);
                return;
            }
            float dist = (me.transform.position - presence.Value).magnitude;
            // near is 1 within 2 m and 0 beyond 12 m; at 7 m it is 0.5, which gives a fog target
            // of 0.75 and a heartbeat every 0.91 s.
            float near = 1f - Mathf.Clamp01((dist - 2f) / 10f);
            FogFactor = Mathf.MoveTowards(FogFactor, 1f - 0.5f * near, Time.deltaTime * 0.8f);
            if (Time.time > nextBeat)
            {
                nextBeat = Time.time + Mathf.Lerp(1.4f, 0.42f, near);
                Synth.Play(Synth.Heart(), me.transform.position, 0.25f + 0.5f * near, false, 1f, 16f, true);
            }
            var owner = VanillaLook.Owner("Nachtmahr");
            VanillaLook.Vignette(owner, Color.black, 0.3f + 0.45f * near, 1f, 500, 3f, 2f);
            VanillaLook.Grain(owner, 0.3f + 0.6f * near, 3f, 2f);
            VanillaLook.Saturation(owner, -45f * near, 500, 3f, 2f);
        }

        public void OnEvent(EventData e)
        {
            // Payloads of the wrong shape are ignored before any element is read.
            if (e.Code != Ev || !(e.CustomData is object[] d) || d.Length == 0) return;
            int actor = e.Sender;
            if ((int)d[0] == MsgEnd) { RemoveRemote(actor); return; }
            if (!remotes.TryGetValue(actor, out var r)) remotes[actor] = r = new Remote();
            string space = (string)d[1];
            // A space change destroys the body, so TickRemotes rebuilds it only if the new space
            // matches.
            if (r.space != space && r.body != null) { r.body.Destroy(); r.body = null; }
            r.space = space;
            r.pos = (Vector3)d[2];
            r.yaw = (float)d[3];
            r.state = (int)d[4];
            r.enemy = (string)d[5];
            r.seed = (int)d[6];
            r.last = Time.time;
        }

        void TickRemotes(bool dreaming)
        {
            // mine is null while awake, so every remote body is destroyed while its entry waits
            // for new events or the timeout.
            string mine = dreaming ? OutOfBodyController.SpaceKey : null;
            // Iterates over a copy of the keys because RemoveRemote changes the dictionary.
            foreach (int actor in remotes.Keys.ToList())
            {
                var r = remotes[actor];
                if (Time.time - r.last > 1.5f) { RemoveRemote(actor); continue; }
                if (mine == null || r.space != mine) { if (r.body != null) { r.body.Destroy(); r.body = null; } continue; }
                if (r.body == null)
                {
                    EnemyParent kind = EnemyNamed(r.enemy);
                    r.body = MahrBody.Create(kind, r.seed);
                    if (kind != null) StartCoroutine(r.body.MorePoses(kind));
                }
                // Remote bodies are driven only by received state; between events they hold the
                // last pose.
                r.body.Tick(r.pos, r.yaw, r.state == StScare ? 3f : r.state == StFrozen ? 1.2f : 0.3f, true);
            }
        }

        void RemoveRemote(int actor)
        {
            if (remotes.TryGetValue(actor, out var r) && r.body != null) r.body.Destroy();
            remotes.Remove(actor);
        }

        void ClearRemotes()
        {
            foreach (var r in remotes.Values) if (r.body != null) r.body.Destroy();
            remotes.Clear();
        }
    }
}
