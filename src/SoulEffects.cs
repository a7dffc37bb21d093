/*
 * Plays the effect of a soul crystal and provides what those effects share: a cached unlit
 * material, the list of live enemies and their centres. Play creates a flash object and starts the
 * sound. It then either attaches an effect component to a fresh holder object, or runs an instant
 * action and destroys that holder. The component effects derive from EnemyEffect. Its Start takes
 * one snapshot of the targets, freezes them on the host, and chooses the enemy path (Begin, Tick,
 * End) or, when no enemy exists, the empty air path (AirBegin, AirTick). ChainEffect chains
 * enemies and darkens them through property blocks, while ShatterEffect hides each enemy, parks it
 * high above, throws out pieces and reassembles it at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel
{
    /// <summary>Gemeinsame Zutaten der Wirkungen: Effekt-Material und Helfer.</summary>
    internal static class SoulEffects
    {
        /// <summary>
        /// Template material, built lazily on the first call; every caller gets its own copy of it.
        /// </summary>
        private static Material unlit;

        /// <summary>Ein unbeleuchtetes (selbstleuchtendes) Material in der Seelenfarbe; ohne
        /// passenden Shader null.</summary>
        public static Material Unlit(Color color)
        {
            // If neither shader is found, the field stays null and the lookup is repeated on every
            // later call, each of which returns null.
            if (unlit == null)
            {
                // The sprite shader is tried first and the UI shader is the fallback.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                unlit = shader != null ? new Material(shader) : null;
            }
            if (unlit == null) return null;
            // Each call returns a separate copy, so tinting one effect never recolours another
            // effect that uses the same template.
            return new Material(unlit) { color = color };
        }

        /// <summary>Spielt die Wirkung eines Kristalls ab: Aufblitzen (an flashAt, sonst an pos),
        /// Klang und die eigentliche Wirkung.</summary>
        public static void Play(SoulType type, Vector3 pos, int seed, Vector3? flashAt = null,
                                int actorA = -1, int actorB = -1)
        {
            // The flash sits at flashAt when it is given, otherwise at pos. Its colour is the
            // type's tint raised by 0.2 per channel, and SoulFlash destroys its own object inside
            // Init.
            new GameObject("SelteRel_SoulFlash") { transform = { position = flashAt ?? pos } }
                .AddComponent<SoulFlash>().Init(SoulCrystals.Tints[(int)type] + new Color(0.2f, 0.2f, 0.2f), 0.9f);

            // Holder object for the component effects, named after the type. The instant cases
            // destroy it again straight away.
            GameObject fx = new GameObject("SelteRel_Soul_" + type);
            fx.transform.position = pos;
            SoulSounds.Start(type, pos);
            switch (type)
            {
                case SoulType.Chain:    fx.AddComponent<ChainEffect>();    break;
                case SoulType.Shatter:  fx.AddComponent<ShatterEffect>();  break;
                // The treasure is spawned only on the host or in singleplayer, using the given
                // seed, while every machine still sees the flash and hears the sound.
                case SoulType.Treasure:
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                        TreasureEffect.Spawn(pos, seed);
                    UnityEngine.Object.Destroy(fx);
                    break;
                case SoulType.BlackHole:fx.AddComponent<BlackHoleEffect>(); break;
                case SoulType.Unknown:  fx.AddComponent<DisarmEffect>();    break;
                // The world rewind runs only on the host, but the local recorder rewinds at pos on
                // every machine. The null-conditional calls let either instance be missing.
                case SoulType.Rewind:
                    if (SemiFunc.IsMasterClientOrSingleplayer()) WorldRewind.Instance?.HostRewind();
                    RewindRecorder.Instance?.Rewind(pos);
                    UnityEngine.Object.Destroy(fx);
                    break;
                case SoulType.Silence:  fx.AddComponent<SilenceEffect>();   break;
                case SoulType.Energy:   fx.AddComponent<EnergyEffect>();    break;
                // Switch is the only case that reads actorA and actorB.
                case SoulType.Switch:   SwitchEffects.Swap(actorA, actorB); UnityEngine.Object.Destroy(fx); break;
            }
            // type is used as an index into Names here and into Tints above, so both arrays need
            // an entry at every index that Play is called with.
            Plugin.Log.LogInfo($"[SelteRel][SOUL] Wirkung {type} ({SoulCrystals.Names[(int)type]})");
        }

        // --- gemeinsame Zutaten ---

        /// <summary>Alle lebenden Gegner; auf einem Level ohne sie leer.</summary>
        public static List<EnemyParent> Enemies()
        {
            // A fresh list is built on every call, so a caller can keep it as its own snapshot.
            List<EnemyParent> list = new List<EnemyParent>();
            EnemyDirector director = EnemyDirector.instance;
            // Without a director the list is empty, and EnemyEffect treats that as the air case.
            if (director == null) return list;
            // An enemy is kept only if it is non-null, Compat does not report it as a phantom, its
            // Spawned value (read with default false) is true, and it has an Enemy reference.
            foreach (EnemyParent ep in director.enemiesSpawned)
                if (ep != null && !Compat.IsPhantom(ep)
                    && Acc.Get(ep, "Spawned", false) && SoulEffects.En(ep) != null)
                    list.Add(ep);
            return list;
        }

        /// <summary>
        /// Reads the parent's Enemy member through Acc.Get and returns null when there is none.
        /// </summary>
        public static Enemy En(EnemyParent ep) => Acc.Get<Enemy>(ep, "Enemy", null);

        /// <summary>Der Mittelpunkt eines Gegners.</summary>
        public static Vector3 CenterOf(EnemyParent ep)
        {
            // Dereferences en without a check, so callers must pass a parent whose Enemy is
            // non-null, as Enemies guarantees and Tick checks first.
            Enemy en = SoulEffects.En(ep);
            return en.CenterTransform != null ? en.CenterTransform.position : en.transform.position;
        }
    }

    /// <summary>Der Aufblitz um einen Kristall: Schockwelle, Puls, Funken.</summary>
    internal class SoulFlash : MonoBehaviour
    {
        /// <summary>
        /// One-shot burst: Init emits all particles and the light at the object's position, and
        /// seconds scales the shockwave radius and the light time. Example: with seconds 0.9 the
        /// radius is 2.6 * 0.9 + 0.6 = 2.94.
        /// </summary>
        public void Init(Color c, float seconds)
        {
            Vector3 p = transform.position;
            // The core colour lies 45% of the way from the tint towards white.
            Color core = Color.Lerp(c, Color.white, 0.45f);
            Vfx.Sparks(p, core, 45, 6f);
            Vfx.Burst(p, c, new Vfx.BurstSettings { count = 16,
                speedMin = 0.5f, speedMax = 2.5f, sizeMin = 0.04f, sizeMax = 0.09f,
                lifeMin = 0.5f, lifeMax = 1f, gravity = 0.9f, drag = 0.4f });
            Vfx.Puff(p, c * 0.7f, 18, 0.25f);
            Vfx.Shockwave(p, c, 2.6f * seconds + 0.6f, 0.45f);
            Vfx.LightFlash(p, c, 9f, 6f, seconds);
            // The small screen glitch plays only when Vfx.Near reports the point within 8 units.
            if (Vfx.Near(p, 8f)) VanillaLook.GlitchTiny();

            // The object only served as a position for the effects started above.
            Destroy(gameObject);
        }
    }

    /// <summary>Grundgeruest der Gegner-Wirkungen: Zielliste holen, Dauer verwalten, Gegner
    /// einfrieren, aufraeumen. Eine Wirkung ohne Gegner zieht ins Leere.</summary>
    internal abstract class EnemyEffect : MonoBehaviour
    {
        /// <summary>
        /// elapsed counts seconds from the first Update and is compared against duration, which
        /// Start sets and Begin may extend.
        /// </summary>
        protected float elapsed;
        protected float duration;
        protected List<EnemyParent> targets;
        protected bool air;            // ohne Gegner: im Leeren
        /// <summary>
        /// Makes sure End runs at most once, although Finish is reached both from Update and from
        /// OnDestroy.
        /// </summary>
        private bool ended;

        /// <summary>
        /// ChainEffect and ShatterEffect both keep this default, so their targets are frozen on the
        /// host.
        /// </summary>
        protected virtual bool FreezeTargets => true;

        /// <summary>
        /// Hooks for subclasses. Begin, Tick and End are used with enemies; AirBegin and AirTick
        /// are used when there are none.
        /// </summary>
        protected virtual void Begin() { }
        protected virtual void Tick() { }
        protected virtual void End() { }
        protected virtual void AirBegin() { }
        protected virtual void AirTick() { }

        /// <summary>
        /// Start runs before the first Update, so targets and duration are fixed before any Tick.
        /// </summary>
        private void Start()
        {
            // The configured soul duration in seconds.
            duration = Plugin.SoulSeconds.Value;
            targets = SoulEffects.Enemies();
            // The target list is taken only once; enemies that spawn later are not included.
            air = targets.Count == 0;
            if (air)
            {
                // The air case always lasts 3 seconds, skips the freeze and never calls Begin or
                // End.
                duration = 3f;
                AirBegin();
                return;
            }
            // Only the host or singleplayer freezes enemies; other clients play the visuals alone.
            if (FreezeTargets && SemiFunc.IsMasterClientOrSingleplayer())
                foreach (EnemyParent ep in targets)
                    SoulEffects.En(ep).Freeze(duration);
            // Begin runs after the freeze, so a subclass that lengthens duration has to freeze
            // again itself, as ShatterEffect does.
            Begin();
        }

        private void Update()
        {
            // elapsed grows before the tick, so even the first tick sees a value above zero.
            elapsed += Time.deltaTime;
            if (air) AirTick(); else Tick();
            // Finish runs before Destroy; the OnDestroy that follows calls Finish again, which
            // then returns at once.
            if (elapsed >= duration)
            {
                Finish();
                Destroy(gameObject);
            }
        }

        private void Finish()
        {
            if (ended) return;
            ended = true;
            // Air mode has no cleanup hook, so End runs only for the enemy path.
            if (!air) End();
        }

        private void OnDestroy()
        {
            // Covers destruction from outside before duration is reached, such as a scene unload,
            // so enemy state is still restored.
            Finish();   // Aufraeumen auch bei vorzeitigem Zerstoeren
        }
    }

    /// <summary>Kette: Ketten vom eingefrorenen Gegner zum Boden; gegen Ende verdunkelt er sich
    /// und flackert, bis die Wirkung endet.</summary>
    internal class ChainEffect : EnemyEffect
    {
        /// <summary>
        /// Per-enemy record. renderers and colors are parallel lists, and colors[i] holds the
        /// original colour properties of renderers[i].
        /// </summary>
        private class Victim
        {
            public EnemyParent parent;
            public List<Renderer> renderers = new List<Renderer>();
            /// <summary>
            /// Each entry is a material slot index, a shader property id and the colour that
            /// property had at Begin.
            /// </summary>
            public List<List<(int mat, int prop, Color color)>> colors = new List<List<(int, int, Color)>>();
            public List<Vector3> anchors = new List<Vector3>();
        }

        /// <summary>
        /// One record per target enemy, filled in Begin.
        /// </summary>
        private readonly List<Victim> victims = new List<Victim>();
        /// <summary>
        /// Ground points of the chains in air mode, filled in AirBegin.
        /// </summary>
        private readonly List<Vector3> airAnchors = new List<Vector3>();
        /// <summary>
        /// Makes the landing burst and shake play only once.
        /// </summary>
        private bool landed;
        /// <summary>
        /// Sag is passed on to Vfx.Chain for every chain drawn.
        /// </summary>
        private const float Sag = 0.35f;
        /// <summary>
        /// Time for the enemy chains to reach full length; in air mode it is also how long the
        /// chains take to pull back.
        /// </summary>
        private const float GrowSeconds = 0.8f;

        /// <summary>
        /// A single block shared by all renderers; Darken clears it before filling each material
        /// slot.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay");

        /// <summary>Wo eine Kette auf den Boden trifft.</summary>
        private static Vector3 Ground(Vector3 c, float angle)
        {
            // Takes a point 2.2 units out horizontally at the given angle and casts down from 2
            // units above it for 8 units on all layers, ignoring triggers, so floor up to 6 units
            // below that point is found. On a miss the chain ends at the point itself.
            Vector3 start = c + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 2.2f;
            return Physics.Raycast(start + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f,
                       ~0, QueryTriggerInteraction.Ignore)
                ? hit.point : start;
        }

        protected override void Begin()
        {
            foreach (EnemyParent ep in targets)
            {
                Victim v = new Victim { parent = ep };
                // Only active children are collected, because includeInactive is false.
                foreach (Renderer r in ep.GetComponentsInChildren<Renderer>(false))
                {
                    // Particle, trail and line renderers and disabled renderers are skipped, so
                    // they are never hidden or darkened.
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) continue;
                    // The original colours are read from the shared materials without creating
                    // instances.
                    Material[] mats = r.sharedMaterials;
                    var overrides = new List<(int, int, Color)>();
                    for (int k = 0; k < mats.Length; k++)
                    {
                        Material m = mats[k];
                        if (m == null || m.shader == null) continue;
                        Shader sh = m.shader;
                        // Every colour property of the shader is saved except the overlay colour.
                        for (int p = 0; p < sh.GetPropertyCount(); p++)
                            if (sh.GetPropertyType(p) == ShaderPropertyType.Color)
                            {
                                int id = sh.GetPropertyNameId(p);
                                if (id == OverlayColor) continue;   // andere Seelen-Effekte
                                overrides.Add((k, id, m.GetColor(id)));
                            }
                    }
                    v.renderers.Add(r);
                    v.colors.Add(overrides);
                }

                Vector3 c = SoulEffects.CenterOf(ep);
                // Four anchors at 90 degree steps, all turned by 0.7 radians.
                for (int k = 0; k < 4; k++)
                    v.anchors.Add(Ground(c, (k * 90f * Mathf.Deg2Rad) + 0.7f));
                victims.Add(v);
                Vfx.Sparks(c, new Color(0.75f, 0.8f, 1f), 25, 3f);
            }
        }

        protected override void AirBegin()
        {
            // Ohne Gegner: von oben haengende Ketten, die zu Boden rasseln.
            Vector3 top = transform.position + Vector3.up * 1.3f;
            // Five anchors 72 degrees apart around a point 1.3 units above the object.
            for (int k = 0; k < 5; k++)
                airAnchors.Add(Ground(top, k * 72f * Mathf.Deg2Rad));
        }

        /// <summary>Wenn die Ketten am Boden an liegen.</summary>
        private void Land(IEnumerable<Vector3> anchors)
        {
            if (landed) return;
            landed = true;
            // The anchors are averaged so that a single distance check decides the shake.
            Vector3 mid = Vector3.zero;
            int n = 0;
            foreach (Vector3 a in anchors)
            {
                Vfx.Sparks(a + Vector3.up * 0.05f, new Color(1f, 0.75f, 0.4f),
                    18, 3.5f);
                Vfx.Puff(a + Vector3.up * 0.1f, new Color(0.35f, 0.33f, 0.3f),
                    8, 0.15f);
                mid += a; n++;
            }
            // n > 0 guards against dividing by zero when there are no anchors.
            if (n > 0 && Vfx.Near(mid / n, 10f)) VanillaLook.Shake(2.5f, 0.25f);
        }

        protected override void AirTick()
        {
            Vector3 top = transform.position + Vector3.up * 1.3f;
            // rise goes from 0 to 1 over 0.5 s. extend stays at 1 until the last 0.8 s and then
            // drops to 0. Example: with duration 3 and elapsed 2.6, extend is 0.4 / 0.8 = 0.5, and
            // Min uses it to draw half-length chains.
            float rise = Mathf.Clamp01(elapsed / 0.5f);
            float extend = Mathf.Clamp01((duration - elapsed) / GrowSeconds);
            // The chains land once rise is full, which is at 0.5 s.
            if (rise >= 1f) Land(airAnchors);

            foreach (Vector3 a in airAnchors)
            {
                Vfx.Chain(top, a + Vector3.up * 0.04f, Sag, Mathf.Min(rise, extend), 1f);
                Vfx.Anchor(a, 1f);
            }
        }

        protected override void Tick()
        {
            // The chains grow over GrowSeconds.
            float rise = Mathf.Clamp01(elapsed / GrowSeconds);
            // Darkens from 1 to 0.06 over duration minus 1.5 s, with exponent 0.8. Example:
            // duration 5 and elapsed 1.75 give t = 0.5 and 0.5^0.8 ≈ 0.574, so shade ≈ 1 - 0.94 *
            // 0.574 ≈ 0.46.
            float shade = Mathf.Lerp(1f, 0.06f, Mathf.Pow(Mathf.Clamp01(elapsed / (duration - 1.5f)), 0.8f));
            // Flicker happens only in the last 1.5 s. The body is hidden when the Perlin value is
            // not above a threshold that starts at 0.35 and rises by 0.3 per second to 0.8, so it
            // is hidden more and more often towards the end.
            bool hidden = elapsed > duration - 1.5f && !(Mathf.PerlinNoise(elapsed * 14f, 3.1f) > 0.35f + (elapsed - (duration - 1.5f)) * 0.3f);
            if (rise >= 1f)
                Land(victims.SelectMany(v => v.anchors));

            foreach (Victim v in victims)
            {
                // An enemy that was destroyed or lost its Enemy reference is skipped, and its
                // renderers are no longer touched here.
                if (v.parent == null || SoulEffects.En(v.parent) == null) continue;
                Vector3 at = SoulEffects.CenterOf(v.parent);
                foreach (Vector3 a in v.anchors)
                {
                    // A chain disappears together with the body while it flickers, but its anchor
                    // stays visible.
                    if (!hidden)
                        Vfx.Chain(at, a + Vector3.up * 0.04f, Sag, rise, 1f);
                    if (rise >= 1f) Vfx.Anchor(a, 1f);
                }
                for (int i = 0; i < v.renderers.Count; i++)
                {
                    if (v.renderers[i] == null) continue;
                    // Only renderers captured in Begin are toggled, and End enables them again.
                    v.renderers[i].enabled = !hidden;
                    Darken(v.renderers[i], v.colors[i], shade);
                }
            }
        }

        /// <summary>
        /// For each material slot, builds a block from that slot's saved colours with RGB scaled by
        /// dark and alpha kept, and applies it only if the slot had any entry. Example: (0.8, 0.4,
        /// 0.2, 1) with dark 0.5 becomes (0.4, 0.2, 0.1, 1).
        /// </summary>
        private static void Darken(Renderer rend, List<(int mat, int prop, Color color)> colors, float dark)
        {
            for (int m = 0; m < rend.sharedMaterials.Length; m++)
            {
                bool any = false;
                // The shared block has to be cleared, otherwise values from the previous slot or
                // renderer would carry over.
                block.Clear();
                foreach (var (mat, prop, color) in colors)
                {
                    if (mat != m) continue;
                    block.SetColor(prop, new Color(color.r * dark, color.g * dark, color.b * dark, color.a));
                    any = true;
                }
                if (any) rend.SetPropertyBlock(block, m);
            }
        }

        protected override void End()
        {
            foreach (Victim v in victims)
            {
                for (int i = 0; i < v.renderers.Count; i++)
                {
                    if (v.renderers[i] == null) continue;
                    Renderer rend = v.renderers[i];
                    // Clears both the renderer-wide block and each per-slot block, so the shared
                    // material colours show again.
                    rend.SetPropertyBlock(null);
                    for (int m = 0; m < rend.sharedMaterials.Length; m++)
                        rend.SetPropertyBlock(null, m);
                    rend.enabled = true;
                }
                foreach (Vector3 a in v.anchors)
                    Vfx.Puff(a + Vector3.up * 0.15f, new Color(0.2f, 0.2f, 0.24f),
                        10, 0.2f);
            }

        }
    }

    /// <summary>Zersplitterung: der Gegner reisst auseinander - Trefferstuecke fliegen davon, der
    /// Koerper wird ausgeblendet und eingefroren hoch ueber seinem Ort gehalten. Am Ende fliegen
    /// die Trefferstuecke zurueck, der Gegner kehrt an seinen Ort zurueck und wird wieder sichtbar.</summary>
    internal class ShatterEffect : EnemyEffect
    {
        /// <summary>
        /// Per-enemy record of everything the shatter changes, together with the original values
        /// that End restores.
        /// </summary>
        private class Victim
        {
            public EnemyParent ep;
            public Vector3 origin, hold;            // Position vorher / waehrend der Zersplitterung
            /// <summary>
            /// Set only on the host or in singleplayer, where the enemy was actually moved to the
            /// hold position.
            /// </summary>
            public bool moved;
            public Rigidbody rb;
            /// <summary>
            /// Rigidbody settings saved before the body is made kinematic and gravity is switched
            /// off.
            /// </summary>
            public bool rbKinematic, rbGravity;
            public Vector3 seen;    // leuchtender Mittelpunkt fuer den Aufblitzen
            /// <summary>
            /// The bool is the original enabled flag; for audio it is the original mute flag.
            /// </summary>
            public List<(Renderer r, bool on)> renderers = new List<(Renderer, bool)>();
            public List<(Collider c, bool on)> colliders = new List<(Collider, bool)>();
            public List<GameObject> pieces = new List<GameObject>();
            public List<(Light l, bool on)> lights = new List<(Light, bool)>();
            public List<(AudioSource a, bool on)> audio = new List<(AudioSource, bool)>();
        }

        /// <summary>
        /// One record per enemy that this effect actually shatters.
        /// </summary>
        private readonly List<Victim> victims = new List<Victim>();
        private const float ReturnSeconds = 2.5f;
        private const float GraceSeconds = 1.5f;        // Nachspielen nach dem Zusammenfuegen
        /// <summary>
        /// Set during the last ReturnSeconds; only then are the pieces pulled back.
        /// </summary>
        private bool returning;     // Trefferstuecke fliegen zurueck
        /// <summary>
        /// Makes the reform puff play once.
        /// </summary>
        private bool reformFlash;  // das Zusammenfuegen hat angefangen
        /// <summary>Gegner, die gerade zersplittert / zusammengefuegt werden - Schutz gegen
        /// Ueberschneidungen bei erneutem Zersplittern.</summary>
        private static readonly HashSet<EnemyParent> shattered = new HashSet<EnemyParent>();
        /// <summary>Eigene Trefferstuecke sollen nicht an Spieler stossen.</summary>
        internal static void IgnorePlayers(GameObject piece)
        {
            // Ignoring collisions works per pair, so it covers only the colliders that exist now.
            if (piece == null) return;
            // The piece's colliders are paired with every player's colliders, including inactive
            // ones, with each avatar's tumble object and with the local controller.
            Collider[] own = piece.GetComponentsInChildren<Collider>(true);
            var players = new List<Collider>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p == null) continue;
                players.AddRange(p.GetComponentsInChildren<Collider>(true));
                PlayerTumble tumble = Acc.Get<PlayerTumble>(p, "tumble", null);
                if (tumble != null) players.AddRange(tumble.GetComponentsInChildren<Collider>(true));
            }
            if (PlayerController.instance != null)
                players.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            foreach (Collider c in own)
                foreach (Collider p in players)
                {
                    if (c == null || p == null) continue;
                    Physics.IgnoreCollision(c, p, true);
                }
        }

        /// <summary>
        /// The shatter colour from the crystal tints.
        /// </summary>
        private static Color Tint => SoulCrystals.Tints[(int)SoulType.Shatter];

        protected override void Begin()
        {
            // Adds the reform time to the duration. Example: with 5 s configured, the effect runs
            // 7.5 s.
            duration += ReturnSeconds;   // 2,5 s Zusammenfuegen am Ende
            bool mp = SemiFunc.IsMasterClientOrSingleplayer();
            // The budget is shared by all victims and drops only for pieces that were really
            // spawned. Example: if the first enemy has 40 parts, it takes all 36 and later enemies
            // get Min(count, 0) = 0 pieces.
            int budget = 36;   // Obergrenze fuer erzeugte Trefferstuecke
            bool any = false;
            foreach (EnemyParent ep in targets)
            {
                // HashSet.Add returns false when another shatter already holds this enemy, and
                // that enemy is then left to the other effect; End removes it again.
                if (!shattered.Add(ep)) continue;    // wird schon zersplittert / eingesetzt
                Victim v = new Victim();
                v.ep = ep;
                v.seen = SoulEffects.CenterOf(ep);
                Vfx.Explosion(v.seen, 0.7f, Tint);
                Vfx.Sparks(v.seen, Color.Lerp(Tint, Color.white, 0.4f), 45, 6f);
                Vfx.Puff(v.seen, Tint * 0.6f, 18, 0.5f);
                // Remembers whether any victim is close enough for the glitch and shake.
                any |= Vfx.Near(v.seen, 12f);
                // Pieces are spawned only on the host and only when SoulCrystals.Instance exists;
                // other clients just hide the body.
                if (mp && SoulCrystals.Instance != null)
                {
                    // Der Gegner bleibt eingefroren; sein Koerper wird gegen Trefferstuecke getauscht.
                    Enemy en = SoulEffects.En(ep);
                    // Freezes again with the extended duration, because Start froze with the
                    // shorter one.
                    en.Freeze(duration);
                    en.DisableChase(duration);

                    int n = Mathf.Min(SoulCrystals.PartsOf(ep).Count, budget);
                    Vector3 center = SoulEffects.CenterOf(ep);
                    for (int i = 0; i < n; i++)
                    {
                        GameObject piece = SoulCrystals.Instance.SpawnPiece(ep, i);
                        if (piece == null) continue;
                        budget--;
                        Rigidbody rb = piece.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            Vector3 dir = piece.transform.position - center;
                            // A piece spawned at the centre gets a random direction so that a
                            // near-zero vector is never normalized.
                            if (dir.sqrMagnitude < 0.01f) dir = UnityEngine.Random.onUnitSphere;
                            // The impulse is (direction + 0.5 up) * Max(mass, 0.5) * 3. Example:
                            // mass 2 and direction (1, 0, 0) give (6, 3, 0).
                            rb.AddForce((dir.normalized + Vector3.up * 0.5f) * Mathf.Max(rb.mass, 0.5f) * 3f,
                                        ForceMode.Impulse);
                        }
                        v.pieces.Add(piece);
                    }
                }
                // Koerper ausblenden (Renderer, Licht, Klang, Collider ausser Trefferzonen).
                // Anfangszustaende merken - beim Zusammenfuegen werden sie wiederhergestellt.
                foreach (Renderer r in ep.GetComponentsInChildren<Renderer>(true))
                { v.renderers.Add((r, r.enabled)); r.enabled = false; }
                foreach (Light l in ep.GetComponentsInChildren<Light>(true))
                { v.lights.Add((l, l.enabled)); l.enabled = false; }
                foreach (AudioSource s in ep.GetComponentsInChildren<AudioSource>(true))
                { v.audio.Add((s, s.mute)); s.mute = true; }
                foreach (Collider c in ep.GetComponentsInChildren<Collider>(true))
                {
                    // Colliders with a HurtCollider are left on here.
                    if (c.GetComponent<HurtCollider>() != null) continue;
                    v.colliders.Add((c, c.enabled));
                    c.enabled = false;
                }
                // The guard covers the whole effect plus 1.5 s of grace; Tick keeps renewing it.
                ShatterGuard.Hold(ep, duration + GraceSeconds);

                if (mp)
                {
                    Enemy en = SoulEffects.En(ep);
                    v.origin = en.transform.position;
                    // The body is parked 12 units above the spot where it stood.
                    v.hold = v.origin + Vector3.up * 12f;     // hoch ueber der Szene
                    // Rigidbody anhalten, damit der Rumpf an der Halteposition bleibt.
                    EnemyRigidbody erb = Acc.Get<EnemyRigidbody>(en, "Rigidbody", null);
                    v.rb = erb != null ? Acc.Get<Rigidbody>(erb, "rb", null) : null;
                    if (v.rb != null)
                    {
                        // Velocities are touched only while the body is still non-kinematic,
                        // before it is made kinematic.
                        v.rbKinematic = v.rb.isKinematic;
                        v.rbGravity = v.rb.useGravity;
                        v.rb.useGravity = false;
                        if (!v.rb.isKinematic) v.rb.linearVelocity = Vector3.zero;
                        if (!v.rb.isKinematic) v.rb.angularVelocity = Vector3.zero;
                        v.rb.isKinematic = true;
                    }
                    // Moves the enemy to the hold position.
                    en.EnemyTeleported(v.hold);
                    v.moved = true;
                }
                victims.Add(v);
            }
            // The glitch and shake play only if at least one victim was within 12 units.
            if (any)
            {
                // Er reisst auseinander: ein kurzer Schnitt, dann eine Erschuetterung.
                VanillaLook.GlitchShort();
                VanillaLook.Shake(4f, 0.3f);
            }
        }

        protected override void Tick()
        {
            // True during the last ReturnSeconds of the duration.
            returning = elapsed >= (duration - ReturnSeconds);   // Trefferstuecke fliegen zurueck

            // Zusammenfuegen in Sicht beginnen.
            if (!reformFlash && elapsed >= duration - 0.35f)
            {
                reformFlash = true;
                foreach (Victim v in victims)
                    Vfx.Puff(v.seen, Color.Lerp(Tint, Color.white, 0.3f),
                        20, 0.7f);
            }

            // Progress through the return window from 0 to 1. Example: with duration 7.5 and
            // elapsed 6.25, reform is (6.25 - 5) / 2.5 = 0.5.
            float reform = Mathf.Clamp01((elapsed - (duration - ReturnSeconds)) / ReturnSeconds);
            bool mp = SemiFunc.IsMasterClientOrSingleplayer();
            foreach (Victim v in victims)
            {
                if (v.ep == null) continue;

                // Der Koerper bleibt ausgeblendet, bis die Wirkung endet.
                foreach ((Renderer r, _) in v.renderers)
                    if (r != null && r.enabled) r.enabled = false;
                foreach ((Collider c, _) in v.colliders)
                    if (c != null && c.enabled) c.enabled = false;
                // Renews the guard for the remaining time plus the grace. Example: 2 s left gives
                // a hold of 3.5 s.
                ShatterGuard.Hold(v.ep, (duration - elapsed) + GraceSeconds);
                foreach ((Light l, _) in v.lights)
                    if (l != null && l.enabled) l.enabled = false;
                foreach ((AudioSource a, _) in v.audio)
                    if (a != null && !a.mute) a.mute = true;
                // Der Rumpf muss an der Halteposition bleiben.
                if (mp && v.moved)
                {
                    Enemy en = SoulEffects.En(v.ep);
                    // The enemy is teleported back to the hold position once it drifts more than
                    // 0.5 units from it (squared distance 0.25).
                    if ((en.transform.position - v.hold).sqrMagnitude > 0.25f) en.EnemyTeleported(v.hold);
                }
                if (returning)
                {
                    if (mp)
                    {                            // Trefferstuecke fliegen zurueck
                        // The target is where the centre will be once the body is back at origin:
                        // origin plus the centre's offset from the hold position.
                        Vector3 to = v.moved ? v.origin + (SoulEffects.CenterOf(v.ep) - v.hold)
                                             : SoulEffects.CenterOf(v.ep);
                        foreach (GameObject piece in v.pieces)
                        {
                            if (piece == null) continue;
                            Rigidbody rb = piece.GetComponent<Rigidbody>();
                            if (rb == null || rb.isKinematic) continue;
                            // Speed is Min(distance * 4, a cap rising from 3 to 14 with reform).
                            // Example: a distance of 2 with reform 0.5 gives Min(8, 8.5) = 8.
                            Vector3 pull = to - rb.position;
                            if (!rb.isKinematic) rb.linearVelocity = pull.normalized
                                * Mathf.Min(pull.magnitude * 4f, Mathf.Lerp(3f, 14f, reform));
                            // Spin is damped by 10% per frame.
                            rb.angularVelocity *= 0.9f;
                        }
                    }
                }
            }
        }

        protected override void End()
        {
            // Zusammenfuegen: Rumpf zurueck, Koerper wieder an, Trefferstuecke entfernen.
            bool mp = SemiFunc.IsMasterClientOrSingleplayer();
            bool near = false;
            foreach (Victim v in victims)
            {
                Vfx.Sparks(v.seen, Color.Lerp(Tint, Color.white, 0.5f), 30, 3f);
                Vfx.Shockwave(v.seen + Vector3.down * 0.5f, Tint, 2.2f, 0.5f);
                Vfx.LightFlash(v.seen, Tint, 7f, 5f, 0.5f);
                near |= Vfx.Near(v.seen, 10f);
                if (mp && v.moved && v.ep != null)
                {
                    // Rigidbody vor der Rueckkehr wieder freigeben, sonst erstarrt der Gegner.
                    Enemy en = SoulEffects.En(v.ep);
                    // The rigidbody settings are restored before the teleport back to origin.
                    if (v.rb != null) { v.rb.isKinematic = v.rbKinematic; v.rb.useGravity = v.rbGravity; }
                    en.EnemyTeleported(v.origin);     // Rumpf an seinen Ort zurueck
                }
                // Every saved flag is put back, and audio gets its original mute state.
                foreach ((Renderer r, bool on) in v.renderers)
                    if (r != null) r.enabled = on;
                foreach ((Collider c, bool on) in v.colliders)
                    if (c != null) c.enabled = on;
                // Keeps the reassembled enemy under the guard for a further 1.5 s.
                ShatterGuard.Hold(v.ep, GraceSeconds);   // Rueckkehr noch einen Augenblick geschuetzt
                foreach ((Light l, bool on) in v.lights)
                    if (l != null) l.enabled = on;
                foreach ((AudioSource a, bool on) in v.audio)
                    if (a != null) a.mute = on;
                // Trefferzonen an
                if (v.ep != null)
                    foreach (HurtCollider h in v.ep.GetComponentsInChildren<HurtCollider>(true))
                    {
                        Collider c = h.GetComponent<Collider>();
                        if (c != null) c.enabled = true;
                    }
                // Lets a later shatter take this enemy again.
                shattered.Remove(v.ep);
                if (mp)
                    foreach (GameObject piece in v.pieces)
                    {
                        if (piece == null) continue;
                        PhysGrabObject pg = piece.GetComponent<PhysGrabObject>();
                        // Pieces with a PhysGrabObject are removed through DestroyPhysGrabObject;
                        // all other pieces are destroyed directly.
                        if (pg != null) pg.DestroyPhysGrabObject();   // weg vom Spiel-Objektsystem
                        else Destroy(piece);
                    }
            }
            victims.Clear();
            if (near)
                VanillaLook.GlitchTiny();
        }

        // --- Im Leeren: frostige Schnitte, die den Gegner zerreissen, der nicht da ist ---

        protected override void AirBegin()
        {
            // Six random slash directions: the right vector turned by a yaw of 0 to 180 degrees
            // and a roll of -60 to 60 degrees.
            for (int k = 0; k < 6; k++)
                slashDirs.Add(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 180f),
                    UnityEngine.Random.Range(-60f, 60f)) * Vector3.right);
        }

        private readonly List<Vector3> slashDirs = new List<Vector3>();
        /// <summary>
        /// Counts the slashes that have already played their sparks, so each slash sparks only
        /// once.
        /// </summary>
        private int slashesStarted;

        protected override void AirTick()
        {
            Vector3 p = transform.position + Vector3.up * 1.2f;
            for (int k = 0; k < slashDirs.Count; k++)
            {
                // Slash k starts at k * 0.2 s and lasts 0.35 s. Example: slash 3 is drawn from 0.6
                // s to 0.95 s.
                float at = (elapsed - k * 0.2f) / 0.35f;
                if (at < 0f || at >= 1f) continue;
                // The offsets form a 3 by 2 grid: x is -0.5, 0 or 0.5 and y is -0.3 for k 0 to 2
                // or 0.3 for k 3 to 5, using integer division.
                Vector3 off = new Vector3((k % 3 - 1) * 0.5f, (k / 3 - 0.5f) * 0.6f, 0f);
                if (k >= slashesStarted)
                {
                    slashesStarted = k + 1;
                    Vfx.Sparks(p + off, Color.Lerp(Tint, Color.white, 0.4f), 20, 4f);
                    if (k == 0 && Vfx.Near(p, 10f)) VanillaLook.GlitchTiny();   // der erste Riss
                }
                // A slash reaches its full half-length of 1.7 within the first quarter of its
                // life. Its width shrinks from 0.06 to 0.01 while the colour fades.
                float size = 1.7f * Mathf.Clamp01(at * 4f);
                float fade = 1f - at;
                Vfx.Streak(p + off - slashDirs[k] * size, p + off + slashDirs[k] * size,
                    0.05f * fade + 0.01f, Tint * fade);
            }
        }
    }
}
