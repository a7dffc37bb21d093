/*
 * Shows one shadow object twice: a black silhouette at its real position, and a copy with its own
 * materials in the matching dream room, shifted by the room's offset. Create finds the room by
 * comparing rounded module x/z with the data's kx/kz, gets the parts via ShadowParts.Get, and
 * gives up if either is missing. The host pushes new ShadowData through Apply, which either
 * forwards the change to the puzzle or, on the first nonzero status, hands both roots to
 * ShadowDissolve. Tick runs each frame to toggle the dream copy, shake the bodies, check for a
 * touch, drive the puzzle and refresh the floating sign. PlayFx plays effects on the real side,
 * and on the dream side only while the player is in this room.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;

namespace SelteRel
{
    // Hinweis und Raum zugleich: ein Schatten zwischen den Leben, Silhouette und
    // Blasen, die er schon von außen lässt. Der dunkle Raum ist ein Ereignis.
    //
    // Die Form kommt von dem Gegenstand selbst: unter den echten Wertsachen
    // der Stufe wird die mit demselben Pfad gesucht, und wir bauen deren Teile
    // an genau deren Stellen. In der Wirklichkeit sind die Teile schwarz
    // schattiert und ohne Glas, im dunklen Raum tragen sie ihre eigenen
    // Materialien.
    internal class ShadowView
    {
        /// <summary>
        /// Crack colours error sparks and flashes, while Violet is used for the dream light and
        /// most other effects.
        /// </summary>
        private static readonly Color Crack = new Color(1f, 0.12f, 0.32f);
        private static readonly Color Violet = new Color(0.55f, 0.25f, 1f);

        /// <summary>
        /// Replaced by a fresh copy on every Apply, while last keeps a separate copy of the
        /// previous state for comparison.
        /// </summary>
        public ShadowData Data;          // Host-Daten, unsere Kopien dürfen die Instanz nicht teilen
        public DreamRoom Room;
        public Bounds RealBounds;        // Welt - die Wirklichkeit des Verließes
        /// <summary>
        /// Shifts the real centre into the dream room. For example, centre (2, 1, 5) with offset
        /// (0, -50, 0) gives (2, -49, 5).
        /// </summary>
        public Vector3 DreamCenter { get { return RealBounds.center + Room.offset; } }
        public float DreamFloorY { get { return RealBounds.min.y + Room.offset.y; } }
        /// <summary>
        /// The larger horizontal half-extent. For example, extents (0.4, 1, 0.7) give 0.7.
        /// </summary>
        public float HorizRadius { get { return Mathf.Max(RealBounds.extents.x, RealBounds.extents.z); } }
        /// <summary>
        /// True only while blue mode is active and the active space key equals this shadow's key.
        /// </summary>
        public bool InRoom { get { return OutOfBodyController.BlueActive && OutOfBodyController.SpaceKey == Data.Key; } }

        private ShadowParts parts;

        private GameObject realRoot, dreamRoot;
        private Transform realBody, dreamBody;
        private ParticleSystem bubbles, smoke, embers, dreamBubbles, dreamEmbers;
        private Light dreamLight;
        private TMPro.TextMeshPro screen;
        private GameObject screenPlate;
        private string screenText;

        private ShadowPuzzle puzzle;

        /// <summary>
        /// Snapshot of the previous data. Apply compares against it to catch the first change of
        /// status.
        /// </summary>
        private ShadowData last;
        /// <summary>
        /// shake decays toward zero in Tick, nextTwitch is the time of the next automatic twitch,
        /// and touchWait is the cooldown between touches.
        /// </summary>
        private float shake, nextTwitch, touchWait;
        private BoxCollider dreamCol;
        public float GroundY = float.NaN;

        public static ShadowView Create(ShadowData d)
        {
            // Module positions are rounded to whole units before comparison. For example, a module
            // at x 23.6 matches kx 24.
            DreamRoom room = DreamWorld.Rooms.FirstOrDefault(r => r.module != null
                && Mathf.RoundToInt(r.module.transform.position.x) == d.kx
                && Mathf.RoundToInt(r.module.transform.position.z) == d.kz);
            ShadowParts parts = ShadowParts.Get(d.path);
            if (room == null || parts == null) return null;
            var v = new ShadowView { Data = d.Copy(), Room = room, parts = parts };
            v.Build();
            return v;
        }

        private void Build()
        {
            ShadowData d = Data;

            // Realität: direkt in den Koordinaten des Gegenstands.
            realRoot = new GameObject("SelteRel_Schatten_" + d.id);
            // The parts are built in root-local coordinates, so placing the root at the data's
            // pose reproduces the original layout.
            realRoot.transform.SetPositionAndRotation(d.pos, d.rot);
            realBody = new GameObject("Koerper").transform;
            realBody.SetParent(realRoot.transform, false);
            // Silhouette material, with glass parts skipped.
            GameObject realParts = parts.Build(realBody, ShadowArt.Silhouette, true);
            int stage = ShadowObjects.Stage(Upgrade.Veiled);
            // Color.Lerp clamps its t, so stage 0 gives the first colour, and stage 3 or above
            // gives the darkest one.
            Outline.Add(realParts, Color.Lerp(new Color(0.10f, 0.025f, 0.16f), new Color(0.012f, 0.004f, 0.018f), stage / 3f), 0.012f);
            BoxCollider col = realRoot.AddComponent<BoxCollider>();
            // The collider box equals the parts bounds in root space. RealBounds is the world-axis
            // box around those same corners.
            col.center = parts.bounds.center; col.size = parts.bounds.size;
            RealBounds = WorldBounds(realRoot.transform, parts.bounds);

            // ctr is the bottom centre of the bounds, and fp is the footprint, at least 0.15 per
            // axis. For example, a 0.4 by 0.8 footprint gives a puddle radius of 0.8 * 0.75 + 0.12
            // = 0.72.
            Vector3 ctr = new Vector3(parts.bounds.center.x, parts.bounds.min.y, parts.bounds.center.z);
            Vector2 fp = new Vector2(Mathf.Max(0.15f, parts.bounds.size.x), Mathf.Max(0.15f, parts.bounds.size.z));
            ShadowArt.Puddle(realRoot.transform, ctr, Mathf.Max(fp.x, fp.y) * 0.75f + 0.12f);
            bubbles = ShadowArt.Bubbles(realRoot.transform, ctr, fp, parts.bounds.size.y);
            smoke = ShadowArt.Smoke(realRoot.transform, ctr, fp);
            // Schattenverfall: Nebel (ganz weg), Blasen (immer weniger)
            if (stage >= 3) { var sm = smoke.emission; sm.enabled = false; }
            embers = ShadowArt.Embers(realRoot.transform, parts.bounds.center, parts.bounds.extents);

            // Der dunkle Raum: der Gegenstand mit seinen eigenen Materialien.
            dreamRoot = new GameObject("SelteRel_SchattenTraum_" + d.id);
            // Same rotation as the real root, but shifted by the room offset.
            dreamRoot.transform.SetPositionAndRotation(d.pos + Room.offset, d.rot);
            dreamBody = new GameObject("Koerper").transform;
            dreamBody.SetParent(dreamRoot.transform, false);
            // Own materials, with glass included.
            parts.Build(dreamBody, null, false);

            dreamCol = dreamRoot.AddComponent<BoxCollider>();
            dreamCol.center = parts.bounds.center; dreamCol.size = parts.bounds.size;
            dreamBubbles = ShadowArt.Bubbles(dreamRoot.transform, ctr, fp, parts.bounds.size.y);
            // The dream bubbles keep this fixed rate, because ApplyLook never touches them.
            var dem = dreamBubbles.emission; dem.rateOverTime = 3f;
            dreamEmbers = ShadowArt.Embers(dreamRoot.transform, parts.bounds.center, parts.bounds.extents);

            GameObject l = new GameObject("Licht"); l.transform.SetParent(dreamRoot.transform, false);
            // The light sits 0.3 above the top of the bounds.
            l.transform.localPosition = parts.bounds.center + Vector3.up * (parts.bounds.extents.y + 0.3f);
            dreamLight = l.AddComponent<Light>();
            dreamLight.type = LightType.Point; dreamLight.color = Violet;
            dreamLight.range = 3.5f; dreamLight.intensity = 1.2f; dreamLight.shadows = LightShadows.None;

            // Welches Rätsel, legt der Host fest.
            switch ((ShadowMethod)d.method)
            {
                case ShadowMethod.Seals: puzzle = new SealsPuzzle(); break;
                case ShadowMethod.Silence: puzzle = new SilencePuzzle(); break;
                case ShadowMethod.Call: puzzle = new CallPuzzle(); break;
                case ShadowMethod.Eyes: puzzle = new EyesPuzzle(); break;
                case ShadowMethod.Candles: puzzle = new CandlesPuzzle(); break;
                case ShadowMethod.Cups: puzzle = new CupsPuzzle(); break;
                case ShadowMethod.HiLo: puzzle = new HiLoPuzzle(); break;
                case ShadowMethod.Dice: puzzle = new DicePuzzle(); break;
                case ShadowMethod.Wisps: puzzle = new WispsPuzzle(); break;
                default: puzzle = new MirrorPuzzle(); break;
            }
            puzzle.Build(this, dreamRoot.transform);
            // The puzzle stays hidden until the host marks the shadow as started.
            puzzle.SetVisible(d.started);

            // Das Schild liegt über dem Rätsel, aber unter der Decke.
            float wantY = DreamCenter.y + RealBounds.extents.y + puzzle.ScreenLift;
            // The sign aims to sit above the object by its half-height plus the puzzle's lift, but
            // is capped 0.2 below the ceiling. For example, centre y -49, extents 0.5 and lift 0.3
            // want -48.2. With the ceiling at -47.9 the cap is -48.1, so -48.2 stays.
            float y = Mathf.Min(wantY, PuzzleKit.CeilingAt(this, DreamCenter) - 0.2f);
            screen = ShadowStyle.Screen(dreamRoot.transform, new Vector3(DreamCenter.x, y, DreamCenter.z), Quaternion.identity, new Vector2(0.36f, 0.16f), out screenPlate);
            // Starts inactive, and Tick shows it only while InRoom.
            dreamRoot.SetActive(false);

            last = Data.Copy();
            // Sets the initial emission rates from the starting integrity.
            ApplyLook();
            Plugin.Log.LogInfo("[SelteRel][SCHATTEN] #" + d.id + " dargestellt (" + parts.list.Count + " Teile, Größe " + parts.bounds.size + ")");
        }

        /// <summary>
        /// Returns a world-axis box around all eight transformed corners of a local box. It is
        /// seeded at the transformed centre with zero size.
        /// </summary>
        private static Bounds WorldBounds(Transform t, Bounds local)
        {
            Bounds b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        // ----- Host-Update ----------------------------------------------------

        public void Apply(ShadowData now)
        {
            ShadowData old = last;
            Data = now.Copy();
            // Only the step from status 0 to nonzero ends the shadow, and status 1 counts as won.
            // Afterwards both roots and the puzzle are null, so later Applies only store data.
            if (old.status == 0 && now.status != 0)
            {
                bool won = now.status == 1;
                puzzle?.Destroy(); puzzle = null;
                if (screenPlate != null) screenPlate.SetActive(false);
                screen = null;
                // A win dissolves more slowly: 0.45 s instead of 0.3 s on the real side, and 1.8 s
                // instead of 0.7 s in the dream room.
                if (realRoot != null) ShadowDissolve.Run(realRoot, realBody, won ? 0.45f : 0.3f, false, parts.bounds);
                if (dreamRoot != null)
                {
                    // The dream copy plays its dissolve only if it is visible. Otherwise it is
                    // destroyed at once.
                    if (dreamRoot.activeSelf) ShadowDissolve.Run(dreamRoot, dreamBody, won ? 1.8f : 0.7f, true, parts.bounds);
                    else UnityEngine.Object.Destroy(dreamRoot);
                }
                // The ShadowDissolve components now own the roots and destroy them themselves.
                realRoot = dreamRoot = null; realBody = dreamBody = null;
            }
            else if (puzzle != null) puzzle.Apply(old, Data);
            last = Data.Copy();
            ApplyLook();
        }

        private void ApplyLook()
        {
            if (realRoot == null) return;
            // A maxIntegrity of 0 counts as full. For example, integrity 2 of 4 gives frac 0.5 and
            // a base rate of 3 + 5.5 = 8.5. At stage 2 that is multiplied by 0.5, giving 4.25. Two
            // lost points give embers 14 per second.
            float frac = Data.maxIntegrity > 0 ? Data.integrity / (float)Data.maxIntegrity : 1;
            int lost = Data.maxIntegrity - Data.integrity;
            var be = bubbles.emission; be.rateOverTime = (3f + 11f * frac) * (1f - 0.25f * ShadowObjects.Stage(Upgrade.Veiled));
            var ee = embers.emission; ee.rateOverTime = lost * 7f;
            var de = dreamEmbers.emission; de.rateOverTime = lost * 7f;
        }

        public void Tick()
        {
            // Once both roots are gone, Tick does nothing.
            if (realRoot == null && dreamRoot == null) return;
            bool inRoom = InRoom;

            // SetActive is called only when the state actually differs.
            if (dreamRoot != null && dreamRoot.activeSelf != inRoom) dreamRoot.SetActive(inRoom);

            int lost = Data.maxIntegrity - Data.integrity;
            // The pause between twitches shrinks with damage. With 3 lost, it is 1.67 to 4
            // seconds. Decaying at 2.2 per second, a 0.35 twitch fades in about 0.16 s.
            if (lost > 0 && Time.time > nextTwitch) { nextTwitch = Time.time + Random.Range(5f, 12f) / lost; shake = Mathf.Max(shake, 0.35f); }
            shake = Mathf.MoveTowards(shake, 0f, Time.deltaTime * 2.2f);
            Vector3 off = shake > 0f ? Random.insideUnitSphere * 0.035f * shake : Vector3.zero;
            if (realBody != null) realBody.localPosition = off;
            if (dreamBody != null) dreamBody.localPosition = off;
            // The light pulses between 0.8 and 1.4, and flickers randomly while shake is above
            // 0.3.
            if (dreamLight != null) dreamLight.intensity = 1.1f + 0.3f * Mathf.Sin(Time.time * 2.1f) + (shake > 0.3f ? Random.Range(-0.8f, 0.8f) : 0f);

            puzzle?.SetVisible(Data.started);
            // After the start, the puzzle always ticks, but it gets true only while the player is
            // in the room and the shadow is unresolved. Before the start, only the touch check and
            // the mirror prewarm run.
            if (Data.started) puzzle?.Tick(inRoom && Data.status == 0);
            else if (inRoom && Data.status == 0)
            {
                TouchCheck();
                if (Data.method == (int)ShadowMethod.Mirror) MirrorPuzzle.Prewarm(Data.aux);
            }

            if (inRoom && screen != null)
            {
                // Die Schrift schaut dich an, nicht umgekehrt.
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // Only yaw is used, because the look vector is flattened. The tiny-vector
                    // check avoids LookRotation on a zero direction when the camera is straight
                    // above or below.
                    Vector3 look = screenPlate.transform.position - cam.transform.position; look.y = 0;
                    if (look.sqrMagnitude > 0.001f) screenPlate.transform.rotation = Quaternion.Slerp(screenPlate.transform.rotation, Quaternion.LookRotation(look), Time.deltaTime * 6f);
                    // Each frame the plate is nudged a little up or down along a sine, so it bobs
                    // slowly.
                    screenPlate.transform.position += Vector3.up * Mathf.Sin(Time.time * 1.3f) * 0.0004f;
                }
                string t = ScreenText();
                // The text is assigned only when it changes, so TextMeshPro is not rebuilt every
                // frame.
                if (t != screenText) { screenText = t; screen.text = t; }
            }
        }

        // Berührung: der Spieler steht am Gegenstand, oder er klickt ihn aus
        // der Nähe an.
        private void TouchCheck()
        {
            // After a touch there is a one-second cooldown before the next check.
            if (Time.time < touchWait || dreamCol == null) return;
            PlayerAvatar player = PlayerAvatar.instance;
            Camera cam = Camera.main;
            if (player == null || cam == null) return;

            bool hit = false;
            Vector3 feet = player.transform.position;
            // Samples points at heights 0.3, 0.9 and 1.5 above the feet. A hit means one lies
            // within 0.55 of the box. A point inside the box is its own closest point, so its
            // distance is 0.
            for (float h = 0.3f; h <= 1.5f && !hit; h += 0.6f)
            {
                Vector3 p = feet + Vector3.up * h;
                hit = (dreamCol.ClosestPoint(p) - p).sqrMagnitude < 0.55f * 0.55f;
            }
            if (!hit && PuzzleKit.Clicked)
                hit = dreamCol.Raycast(new Ray(cam.transform.position, cam.transform.forward), out _, 2.4f);
            if (!hit) return;

            touchWait = Time.time + 1f;
            Kick(0.4f);
            // Only asks the host to start. The local state changes when a later Apply arrives with
            // started set.
            ShadowObjects.Instance?.SendAction(Data.id, ShadowObjects.ActStart, 0, 0);
        }

        private string ScreenText()
        {
            if (!Data.started) return "<size=55%>" + ShadowRules.Label((ShadowMethod)Data.method) + "</size>\n<size=70%>" + L.T("Berühre es", "Touch it") + "</size>";
            string pips = "";
            // One pip per integrity point, in TextMeshPro rich text. For example, 2 of 3 gives
            // "II" followed by a red X.
            for (int i = 0; i < Data.maxIntegrity; i++) pips += i < Data.integrity ? "I" : "<color=#ff2a2a>X</color>";
            return "<size=55%>" + ShadowRules.Label((ShadowMethod)Data.method) + "</size>\n" + ShadowRules.Progress(Data) + "  <size=60%>" + pips + "</size>";
        }

        // ----- Effekte --------------------------------------------------------

        public void Kick(float amount) { shake = Mathf.Max(shake, amount); }

        public void PlayFx(int fx)
        {
            // Positions and the room check are read once. Dream-side effects play only if inRoom,
            // and unknown fx ids do nothing.
            Vector3 rPos = RealBounds.center; Vector3 dPos = DreamCenter; bool inRoom = InRoom;
            switch (fx)
            {
                case ShadowObjects.FxError:
                    shake = 1f;
                    if (inRoom) Nightmare.Hasten(10f);
                    Vfx.Sparks(rPos, Crack, 25, 3f); SoulSounds.Break(rPos);
                    if (inRoom) { Vfx.Sparks(dPos, Crack, 30, 3.5f); Vfx.LightFlash(dPos, Crack, 5f, 3f, 0.3f); SoulSounds.Break(dPos);
                        ShadowStyle.Play(ShadowStyle.Sfx.Wrong, dPos, 1f); VanillaLook.GlitchTiny(); }
                    break;
                case ShadowObjects.FxStep:
                    if (inRoom) { Vfx.Sparks(dPos, Violet, 18, 2.2f); ShadowStyle.Play(ShadowStyle.Sfx.Step, dPos, 1f); }
                    break;
                case ShadowObjects.FxStart:
                    shake = Mathf.Max(shake, 0.6f);
                    if (inRoom) { Vfx.Shockwave(new Vector3(dPos.x, DreamFloorY + 0.05f, dPos.z), Violet, 1.8f, 0.6f); Vfx.LightFlash(dPos, Violet, 4f, 3f, 0.35f); ShadowStyle.Play(ShadowStyle.Sfx.Click, dPos, 1f); VanillaLook.GlitchTiny(); }
                    break;
                case ShadowObjects.FxSolved:
                    // Burst radius is at least 0.2 here and at least 0.3 when broken.
                    ShadowArt.BlackBurst(rPos, Mathf.Max(0.2f, HorizRadius));
                    Vfx.Shockwave(rPos, Violet, 1.6f, 0.6f); Vfx.LightFlash(rPos, Violet, 6f, 4f, 0.5f); SoulSounds.Pickup(rPos);
                    if (inRoom) { Vfx.Sparks(dPos, new Color(0.85f, 0.75f, 1f), 50, 4f); Vfx.LightFlash(dPos, Violet, 7f, 5f, 0.6f); Vfx.Shockwave(dPos, Violet, 2f, 0.6f);
                        ShadowStyle.Play(ShadowStyle.Sfx.Solved, dPos, 1f); }
                    break;
                case ShadowObjects.FxBroken:
                    // The explosion size is the full bounds diagonal, clamped to 0.6 to 2.5. For
                    // example, extents (0.3, 0.4, 0.3) have a magnitude of about 0.58, which gives
                    // 1.17.
                    float sz = Mathf.Clamp(RealBounds.extents.magnitude * 2f, 0.6f, 2.5f);
                    ShadowArt.BlackBurst(rPos, Mathf.Max(0.3f, HorizRadius));
                    Vfx.Explosion(rPos, sz, new Color(0.35f, 0.05f, 0.45f)); SoulSounds.Boom(rPos);
                    if (inRoom) { Vfx.Explosion(dPos, sz, new Color(0.35f, 0.05f, 0.45f)); SoulSounds.Boom(dPos);
                        ShadowStyle.Play(ShadowStyle.Sfx.Broken, dPos, 1f); VanillaLook.GlitchShort(); }
                    break;
            }
        }

        public void Destroy()
        {
            // The puzzle is torn down before the roots, and any particles under the roots go with
            // them.
            puzzle?.Destroy();
            if (realRoot != null) UnityEngine.Object.Destroy(realRoot);
            if (dreamRoot != null) UnityEngine.Object.Destroy(dreamRoot);
            realRoot = dreamRoot = null;
            puzzle = null;
        }
    }

    // Ein eingefangener Schatten ist kein Schatten mehr: er schrumpft und
    // sinkt ein, die Blasen sprudeln ein letztes Mal, das Licht erlischt, und
    // zum Schluss verschwindet er.
    internal class ShadowDissolve : MonoBehaviour
    {
        private float t, dur;
        private Transform body;
        private Vector3 baseScale, basePos;
        private float height;
        private ParticleSystem[] systems;
        private Light[] lights;
        private float[] lightBase;
        private bool toBlack, blackened;

        public static void Run(GameObject root, Transform body, float seconds, bool toBlack, Bounds local)
        {
            if (root == null) return;
            // All colliders are removed first, so the dying shape can no longer be touched or hit
            // by the click raycast.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true)) Destroy(col);
            var dz = root.AddComponent<ShadowDissolve>();
            // Duration and height are floored at 0.1, which keeps the t / dur division and the
            // spark height sensible.
            dz.body = body; dz.dur = Mathf.Max(0.1f, seconds); dz.toBlack = toBlack; dz.height = Mathf.Max(0.1f, local.size.y);
            // The base scale and position are captured so Update can scale and jitter relative to
            // them.
            if (body != null) { dz.baseScale = body.localScale; dz.basePos = body.localPosition; }
            dz.systems = root.GetComponentsInChildren<ParticleSystem>(true);
            dz.lights = root.GetComponentsInChildren<Light>(true);
            dz.lightBase = dz.lights.Select(l => l.intensity).ToArray();
            // Emitters whose name contains "Blasen" are re-enabled at 45 per second for one last
            // burst.
            foreach (var s in dz.systems) if (s != null && s.name.Contains("Blasen")) { var em = s.emission; em.enabled = true; em.rateOverTime = 45f; }
        }

        private void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / dur);
            // Once 15% of the time has passed, and only once, every non-particle renderer in the
            // dream copy switches to the silhouette material. The getter returns an array copy, so
            // it is edited and then assigned back.
            if (toBlack && !blackened && f > 0.15f)
            {
                blackened = true;
                if (body != null)
                    foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is ParticleSystemRenderer) continue;
                        Material[] ms = r.sharedMaterials;
                        for (int i = 0; i < ms.Length; i++) ms[i] = ShadowArt.Silhouette;
                        r.sharedMaterials = ms;
                    }
                Vfx.Sparks(transform.position + Vector3.up * height * 0.5f, new Color(0.35f, 0.15f, 0.6f), 14, 1.5f);
            }
            if (body != null)
            {
                // With toBlack, shrinking starts only at 30% of the time, so f 0.65 gives g 0.5.
                // At g 0.5, height scales to about 0.755 and width to about 0.716, with the wobble
                // fading as g grows.
                float g = toBlack ? Mathf.Clamp01((f - 0.3f) / 0.7f) : f;
                float wob = 1f + 0.05f * Mathf.Sin(t * 40f) * (1f - g);
                float sx = Mathf.Lerp(1f, 0.25f, Mathf.Pow(g, 1.4f)) * wob;
                float sy = Mathf.Lerp(1f, 0.02f, Mathf.Pow(g, 2f));
                body.localScale = new Vector3(baseScale.x * sx, baseScale.y * sy, baseScale.z * sx);
                body.localPosition = basePos + Random.insideUnitSphere * 0.03f * (1f - g) * (toBlack ? 1f : 0.5f);
            }
            // Lights fade linearly over the whole duration.
            for (int i = 0; i < lights.Length; i++) if (lights[i] != null) lights[i].intensity = lightBase[i] * (1f - f);
            if (f < 1f) return;
            foreach (ParticleSystem p in systems)
            {
                if (p == null) continue;
                // At the end, particle systems are detached with their world position kept. They
                // stop emitting and are destroyed after 3 s, so particles already in flight can
                // finish.
                p.transform.SetParent(null, true); p.Stop(true, ParticleSystemStopBehavior.StopEmitting); Destroy(p.gameObject, 3f);
            }
            // The component sits on the root, so this removes the whole shape.
            Destroy(gameObject);
        }
    }
}
