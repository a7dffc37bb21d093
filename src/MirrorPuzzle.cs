/*
 * Runs a mirror puzzle that shows the expression portrait whose index is in v.Data.aux and sends
 * the expression the player holds for one second while looking at the mirror. Make places the
 * mirror and builds a frame, a mask and one dot per round, then Apply tints the dots from
 * progress. Tick turns the mirror toward the camera each frame, refreshes the portrait and runs
 * the hold timer. The latched flag links Apply and Tick: after any change of progress or target,
 * and after every send, the player must first show no expression before a new hold counts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    // Der Spiegel.
    // aux ist die Zahl, nach der gerade gesucht wird.
    internal class MirrorPuzzle : ShadowPuzzle
    {
        /// <summary>
        /// Sizes the dot arrays; RoundsFor tops out at 3 + 3 = 6, so every round has a slot.
        /// </summary>
        public const int MaxRounds = 6;
        private const float Hold = 1f;    // 1s halten.
        /// <summary>
        /// Passed as the range to LookingAt in Tick.
        /// </summary>
        private const float Reach = 6f;
        /// <summary>
        /// Mask size; Make also uses it for the ceiling clearance.
        /// </summary>
        private const float Size = 0.6f;

        /// <summary>
        /// Expression currently being held, -1 when none; a different expression restarts holdT.
        /// </summary>
        private int holdIdx = -1;
        private readonly Material[] dots = new Material[MaxRounds];
        private readonly GameObject[] dotGos = new GameObject[MaxRounds];
        private GameObject mask, frame;
        private Material maskMat;
        /// <summary>
        /// holdT counts held seconds, waitUntil is a one second cooldown after a send, and flash
        /// jumps to 1 on progress and decays at 2 per second, so it fades in 0.5 s.
        /// </summary>
        private float holdT, waitUntil, flash;
        /// <summary>
        /// While set, no hold counts until the player shows no counted expression.
        /// </summary>
        private bool latched;
        /// <summary>
        /// Cleared when Make places the mirror beside the object instead of over it.
        /// </summary>
        private bool overObject = true;
        private int eyesIndex = -1;    // Mimik-Index für „Augen zu“
        private Vector3 at;

        /// <summary>
        /// One readback texture shared by all instances, resized when a render texture has other
        /// dimensions.
        /// </summary>
        private static Texture2D probe;
        private static float nextWheelSearch;
        /// <summary>
        /// Fallback textures per index; checkedOk holds the render texture instance that last
        /// passed HasFace, so the same instance skips the pixel readback; retryAt delays the next
        /// check of a blank image.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> pips = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, RenderTexture> checkedOk = new Dictionary<int, RenderTexture>();
        private static readonly Dictionary<int, float> retryAt = new Dictionary<int, float>();

        /// <summary>
        /// Depth 0 gives 3 rounds, depth 2 gives 5, and depth 5 is clamped to 6.
        /// </summary>
        public static int RoundsFor(int depth) => 3 + Mathf.Clamp(depth, 0, 3);
        private int Rounds => RoundsFor(v.Data.depth);

        public override float ScreenLift => overObject ? 1.4f : 0.45f;

        protected override void Make()
        {
            // Mimik ist ein Gesichts-Spiegel: Er hängt INS Raum-Innere, in die
            // Augenhöhe, und ragt nicht nach oben aus dem Raum. Passt das nicht,
            // dann frei schwebend vor dem Objekt.
            float floor = PuzzleKit.Ground(v);
            // Example: floor 0, ceiling 3.5, center y 1, half height 0.5 gives eye 2.2, which
            // passes both 2.3 and 3.5 - 0.48 - 0.6 = 2.42.
            float ceilH = PuzzleKit.CeilingAt(v, v.DreamCenter);
            float eye = v.DreamCenter.y + v.RealBounds.extents.y + 0.7f;
            bool innerOk = eye <= floor + 2.3f      // höchstens 2,3 m über dem Boden
                        && eye <= ceilH - 0.48f - Size; // und 48 cm Abstand zur Decke
            if (innerOk)
            {
                at = new Vector3(v.DreamCenter.x, eye, v.DreamCenter.z);
            }
            else
            {
                overObject = false;
                // Searches along the free direction between HorizRadius + 0.36 and + 1.6; on
                // success the mirror floats 1.5 above the found point, otherwise it stays over the
                // center with its height clamped between 1.2 above the floor and 0.42 below the
                // ceiling.
                var dir = PuzzleKit.FreeDir(v, out _, out _);
                bool sp = PuzzleKit.Spot(v, dir, v.HorizRadius + 0.36f, v.HorizRadius + 1.6f,
                                (f, d) => PuzzleKit.Walkable(v, f + d * 1.2f, out _), out var p, out _);
                at = sp ? p + Vector3.up * 1.5f
                        : new Vector3(v.DreamCenter.x, Mathf.Clamp(eye, floor + 1.2f, ceilH - 0.42f), v.DreamCenter.z);
            }

            // The 0.75 disc is larger than the 0.6 mask, so it shows as a dark border.
            frame = Quad("Rahmen", ShadowArt.SpriteMat(Disc, new Color(0.02f, 0f, 0.04f, 0.95f)), at,
                Quaternion.identity, 0.75f);
            maskMat = ShadowArt.SpriteMat(null, new Color(0.9f, 0.85f, 1f, 1f));
            mask = Quad("Maske", maskMat, at, Quaternion.identity, Size);
            // Only Rounds entries are filled; every loop over the arrays stops at Rounds.
            for (int i = 0; i < Rounds; i++)
            {
                dots[i] = Vfx.Additive(Vfx.Dot);
                dotGos[i] = Quad("Runde" + i, dots[i], at, Quaternion.identity, 0.09f);
            }
            // Same data for old and now only tints the dots, without flash or latch.
            Apply(v.Data, v.Data);
        }

        public override void Apply(ShadowData old, ShadowData now)
        {
            // Example: progress 2 with 4 rounds lights the first two dots and dims the other two.
            for (int i = 0; i < Rounds; i++)
                Vfx.Tint(dots[i], i < now.progress ? new Color(1.2f, 0.8f, 2f) : new Color(0.2f, 0.08f, 0.35f));
            if (now.progress > old.progress) flash = 1f;
            // A new round or target latches, so the expression held at that moment does not count
            // at once.
            if (now.progress != old.progress || now.aux != old.aux)
            {
                latched = true;
                holdT = 0f;
                holdIdx = -1;
            }
        }

        // Bild vorab laden, damit es beim Anzeigen bereitsteht.
        public static void Prewarm(int index) { _ = Portrait(index); }

        private static PlayerExpressionWheel wheel;
        /// <summary>
        /// The scene search includes inactive objects, takes the first hit and runs at most every 2
        /// s while no wheel is known; the cache is then read by field name through Acc.Get.
        /// </summary>
        private static ExpressionWheelPortraitCache Cache()
        {
            if (wheel == null && Time.unscaledTime >= nextWheelSearch)
            {
                nextWheelSearch = Time.unscaledTime + 2f;
                var ws = Object.FindObjectsByType<PlayerExpressionWheel>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                wheel = ws.Length > 0 ? ws[0] : null;
            }
            return wheel != null ? Acc.Get<ExpressionWheelPortraitCache>(wheel, "expressionPortraits") : null;
        }

        /// <summary>
        /// Copies the texture to the CPU, samples every third pixel and counts alpha above 128.
        /// Example: 128 x 128 samples 5462 pixels and needs more than 16384 / 3 * 0.04 = 218.44, so
        /// 219 opaque samples.
        /// </summary>
        private static bool HasFace(RenderTexture rt)
        {
            if (probe == null) probe = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            else if (probe.width != rt.width || probe.height != rt.height) probe.Reinitialize(rt.width, rt.height);
            var old = RenderTexture.active;
            RenderTexture.active = rt;
            probe.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            probe.Apply(false);
            // Restores the previous active render texture so other rendering keeps its target.
            RenderTexture.active = old;
            var px = probe.GetPixels32();
            int n = 0;
            for (int i = 0; i < px.Length; i += 3)   // nur jeden 3. Pixel
                if (px[i].a > 128) n++;
            return n > px.Length / 3 * 0.04f;
        }

        /// <summary>
        /// Returns an already checked render texture, otherwise checks it at most every 0.5 s;
        /// other texture types return unchecked. With no usable image it ticks the cache and
        /// returns a painted dot circle.
        /// </summary>
        private static Texture Portrait(int index)
        {
            var c = Cache();
            if (c != null)
            {
                Texture tex = null;
                // An exception from the cache leaves tex null, which falls through to the
                // fallback.
                try { tex = c.Get(index); } catch { }
                if (tex is RenderTexture rt)
                {
                    if (checkedOk.TryGetValue(index, out var last) && last == rt) return rt;
                    if (!retryAt.TryGetValue(index, out var t) || Time.unscaledTime >= t)
                    {
                        if (HasFace(rt))
                        {
                            checkedOk[index] = rt;
                            return rt;
                        }
                        // Leeres Bild: als nicht bereit markieren und später neu aufnehmen.
                        var ready = Acc.Get<bool[]>(c, "portraitReady");
                        // The ready flag is read by field name and only written when the index is
                        // inside the array.
                        if (ready != null && index < ready.Length) ready[index] = false;
                        retryAt[index] = Time.unscaledTime + 0.5f;
                        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] Mimik-Bild {index} war leer, neu aufnehmen");
                    }
                }
                else if (tex != null) return tex;
                try { c.Tick(); } catch { }
            }
            // Fallback: einfacher Punktkreis mit verschiedener Anzahl
            if (!pips.TryGetValue(index, out var pipTex) || pipTex == null)
            {
                // Index 0 and 1 both give one centered dot; index 3 gives three dots on radius
                // 0.5, the first at the top. Alpha is full up to about 0.107 from a dot center and
                // reaches zero at 0.14.
                int n = Mathf.Max(1, index);
                pips[index] = pipTex = ShadowPuzzle.Paint(128, (u, w, _) =>
                {
                    float a = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float an = i * Mathf.PI * 2f / n + Mathf.PI / 2f;
                        var p = n == 1 ? Vector2.zero : new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * 0.5f;
                        a = Mathf.Max(a, Mathf.Clamp01((0.14f - (new Vector2(u, w) - p).magnitude) * 30f));
                    }
                    return new Color(1, 1, 1, a);
                });
            }
            return pipTex;
        }
        public override void Tick(bool active)
        {
            if (root == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Der Spiegel atmet.
            var at = this.at + Vector3.up * 0.04f * Mathf.Sin(Time.time * 1.3f);
            // Forward points from the camera to the mirror, so the frame at +0.01 forward sits
            // just behind the mask.
            var look = Quaternion.LookRotation(at - cam.transform.position);
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 2f);

            mask.transform.SetPositionAndRotation(at, look);
            mask.transform.localScale = Vector3.one * Size * (1f + 0.25f * flash);
            frame.transform.SetPositionAndRotation(at + look * Vector3.forward * 0.01f, look);
            for (int i = 0; i < Rounds; i++)
                dotGos[i].transform.SetPositionAndRotation(at + look * new Vector3((i - (Rounds - 1) * 0.5f) * 0.14f, -0.432f, 0), look);

            // Assigned every frame, so blank portraits are rechecked through Portrait without any
            // other trigger.
            maskMat.mainTexture = Portrait(v.Data.aux);
            maskMat.color = Color.Lerp(new Color(0.9f, 0.85f, 1f, 1f), new Color(2f, 1.8f, 2.4f, 1f), flash);

            // Visuals above keep updating while inactive; only the hold is reset.
            if (!active || !ShadowPuzzle.InputFree)
            {
                holdT = 0f;
                holdIdx = -1;
                return;
            }
            var avatar = PlayerAvatar.instance;
            if (avatar == null) return;

            // Die Mimik „Augen zu“ zählt nicht.
            if (eyesIndex < 0) eyesIndex = OutOfBodyController.EyesClosedIndex(avatar);
            {
                // Aktuell gezeigte Mimik suchen.
                var playerExpressions = Acc.Get<Dictionary<int, float>>(avatar, "playerExpressions");
                // Takes the first entry above 50 with key at least 1 that is not the eyes-closed
                // index; with several, dictionary order decides.
                int cur = -1;
                if (playerExpressions != null)
                    foreach (var p in playerExpressions)
                        if (p.Value > 50f && p.Key >= 1 && p.Key != eyesIndex) { cur = p.Key; break; }

                // Waits for a neutral face before counting again.
                if (latched)
                {
                    if (cur < 0) latched = false; // gelöst
                    holdT = 0f;
                    return;
                }
                if (Time.time < waitUntil) return;

                if (!ShadowPuzzle.LookingAt(at, 0.54f, Reach, out _))
                { holdT = 0f; holdIdx = -1; return; }
                if (cur < 0) { holdT = 0f; holdIdx = -1; return; }
                if (cur != holdIdx) { holdIdx = cur; holdT = 0f; }
                holdT += Time.deltaTime;
                // Sends the held expression itself together with the op; latched plus the one
                // second wait keep it from being sent again.
                if (holdT >= Hold)
                {
                    Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{v.Data.id} Mimik {cur} (gesucht {v.Data.aux})");
                    Send(ShadowOp.MirrorCopy, cur);
                    latched = true;
                    holdT = 0f;
                    holdIdx = -1;
                    waitUntil = Time.time + 1f;
                }
            }
        }
    }
}
