using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace SelteRel
{
    // Config Actions share the game's look through its intent layers
    // (PostProcessing/CameraGlitch, priority Ambient=1000 > Signal=600 > Event=500).
    //
    // Filter is the odd one out: it is written into the live color grade at end
    // of frame, after the game. This layer multiplies an accumulated tint into
    // the level's color filter, eases the shown tint toward the asked one, and
    // hands back the game's untouched filter once settled.
    internal class VanillaLook : MonoBehaviour
    {
        internal const int Ambient = 1000;
        internal const int Signal = 600;
        internal const int Event = 500;

        private const float Hold = 0.15f;

        private static Color filterAcc = Color.white;   // what the Actions asked this frame
        private static Color filterShown = Color.white;  // what we are showing, eased
        private static bool filterAsked;
        private static bool filterTouched;

        private static readonly System.Collections.Generic.Dictionary<string, GameObject> owners
            = new System.Collections.Generic.Dictionary<string, GameObject>();

        // The filter runs in EndOfFrame — started once.
        private void Start()
            => StartCoroutine(EndOfFrame());

        // One GameObject per owner name, kept across scene loads; made anew if it
        // was destroyed.
        public static GameObject Owner(string name)
        {
            // The null check also catches a destroyed owner, through Unity's equality.
            if (!owners.TryGetValue(name, out GameObject owner) || owner == null)
            {
                owner = new GameObject("SelteRel_Look_" + name);
                Object.DontDestroyOnLoad(owner);
                owners[name] = owner;
            }
            return owner;
        }

        // ---- post-processing layers ----

        public static void Vignette(GameObject owner, Color color, float intensity,
            float smoothness, int priority = Ambient, float speedIn = 4f, float speedOut = 3f)
        {
            PostProcessing pp = PostProcessing.Instance;
            if (pp != null && owner != null)
                pp.VignetteOverride(color, Mathf.Clamp01(intensity), smoothness, speedIn, speedOut, Hold, owner, priority);
        }

        public static void Saturation(GameObject owner, float amount,
            int priority = Ambient, float speedIn = 3f, float speedOut = 2f)
        {
            PostProcessing pp = PostProcessing.Instance;
            if (pp != null && owner != null)
                pp.SaturationOverride(amount, speedIn, speedOut, Hold, owner, priority);
        }

        public static void Contrast(GameObject owner, float amount,
            int priority = Ambient, float speedIn = 3f, float speedOut = 2f)
        {
            PostProcessing pp = PostProcessing.Instance;
            if (pp != null && owner != null)
                pp.ContrastOverride(amount, speedIn, speedOut, Hold, owner, priority);
        }

        public static void Grain(GameObject owner, float amount, float speedIn = 3f, float speedOut = 2f)
        {
            PostProcessing pp = PostProcessing.Instance;
            if (pp != null && owner != null)
                pp.GrainIntensityOverride(amount, speedIn, speedOut, Hold, owner);
        }

        public static void Bloom(GameObject owner, float intensity, float threshold,
            int priority = Event, float speedIn = 6f, float speedOut = 2f)
        {
            PostProcessing pp = PostProcessing.Instance;
            if (pp != null && owner != null)
                pp.BloomOverride(intensity, threshold, speedIn, speedOut, Hold, owner, priority);
        }

        // ---- the tint ----

        // A tint to multiply in, by how much. Owner-free — overlapping Actions
        // multiply.
        public static void Filter(Color color, float weight)
        {
            weight = Mathf.Clamp01(weight);
            // A zero weight does not count as asked.
            if (weight <= 0f)
                return;
            // Weight 0.5 of pure red gives (1, 0.5, 0.5). Two such calls in one frame give (1,
            // 0.25, 0.25).
            filterAcc *= Color.Lerp(Color.white, color, weight);
            filterAsked = true;
        }

        // ---- glitches (the game's own) ----

        public static void GlitchTiny()  { if (CameraGlitch.Instance != null) CameraGlitch.Instance.PlayTiny(); }
        public static void GlitchShort() { if (CameraGlitch.Instance != null) CameraGlitch.Instance.PlayShort(); }
        public static void GlitchLong()  { if (CameraGlitch.Instance != null) CameraGlitch.Instance.PlayLong(); }

        // ---- camera shake ----

        public static void Shake(float strength, float time)
        {
            GameDirector gd = GameDirector.instance;
            if (gd != null && gd.CameraShake != null)
                gd.CameraShake.Shake(strength, time);
        }

        // ---- the filter tween, at end of frame ----

        private IEnumerator EndOfFrame()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (true)
            {
                // Waiting first means the filter is applied after the rest of the frame has run.
                yield return wait;
                ApplyFilter();
            }
        }

        private static void ApplyFilter()
        {
            // Filter calls made during this frame have multiplied into filterAcc. If there were
            // none, the target falls back to white, which eases the tint out.
            Color target = filterAsked ? filterAcc : Color.white;
            filterAcc = Color.white;
            filterAsked = false;
            // With no tint shown and none asked, the game's own filter is left unwritten.
            if (!filterTouched && target == Color.white)
                return;                       // never touched, nothing asked

            PostProcessing pp = PostProcessing.Instance;
            global::UnityEngine.Rendering.PostProcessing.ColorGrading grading = pp != null
                ? Acc.Get<global::UnityEngine.Rendering.PostProcessing.ColorGrading>(pp, "colorGrading", null)
                : null;
            Level level = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
            // Without a grade or a level, the state resets so the next tint eases in from white.
            if (grading == null || level == null)
            {
                filterTouched = false;
                filterShown = Color.white;
                return;
            }

            // Frame-rate independent easing: at 60 fps k = 1 - e^(-10/60) ≈ 0.15, so the shown
            // tint closes about 15% of the gap each frame. Unscaled time keeps it easing while the
            // game is paused.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f);
            filterShown = Color.Lerp(filterShown, target, k);
            // The summed RGB distance to white must fall under 0.01 before the tint counts as
            // gone. Alpha is ignored because it is forced to 1 below.
            bool settledWhite = target == Color.white
                && Mathf.Abs(filterShown.r - 1f) + Mathf.Abs(filterShown.g - 1f) + Mathf.Abs(filterShown.b - 1f) < 0.01f;
            if (settledWhite)
                filterShown = Color.white;    // ease out = gone, not parked tinted

            // The tint multiplies over the level's filter rather than replacing it.
            Color value = level.ColorFilter * filterShown;
            value.a = 1f;
            grading.colorFilter.value = value;
            // Once settled white, later frames return early at the check above, leaving the
            // level's plain filter in place.
            filterTouched = !settledWhite;
        }
    }
}
