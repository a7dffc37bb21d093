/*
 * Builds an oracle figure at runtime from Unity primitives and lathed cloth meshes, and animates
 * it every frame. Build creates a root transform, then the body (cloak, hood with shadow face and
 * eyes, collar, brooch, halo with stars, glow quads) and then the two hands with jointed fingers.
 * Tick must run each frame after Build: it bobs and tilts the body, nods the hood, spins the halo,
 * pulses emission, turns glow quads to the main camera and eases each hand toward the pose of the
 * current gesture. A mirror figure skips the glows, the eye light, the hem mist and the emission
 * pulse. Generated meshes sit in a static cache that all figures share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel
{
    // ============================================================
    //  Figur des Orakels:
    //  schwebender Mantel mit Kapuze, Schattengesicht mit leuchtenden Augen,
    //  Sichel-Brosche, Lichtring mit Sternen und zwei Hände mit Gesten.
    //  Mantel, Kapuze und Ärmel werden als Drehkörper mit Falten gebaut.
    // ============================================================
    internal class OracleFigure
    {
        /// <summary>
        /// Idle has no case in HandPose, so it falls to the default rest pose there; Open and
        /// Outward share one pose.
        /// </summary>
        public enum Gesture { Idle, Grab, Open, Point, Snap, Offer, Chin, Outward }

        /// <summary>
        /// Per-frame input to Tick: time drives every sine motion, talk scales the hood nod and the
        /// glow, open and snap only matter for Grab and Snap.
        /// </summary>
        public struct Pose
        {
            public float time;
            public float open;
            public float talk;
            public float snap;
            public Gesture gesture;
        }

        /// <summary>
        /// Base albedo colors: Cloth for cloak, hood and sleeves, ClothInner for the face shadow,
        /// Gold for all trim, Porcelain for the hands.
        /// </summary>
        static readonly Color Cloth = new Color(0.055f, 0.06f, 0.15f);
        static readonly Color ClothInner = new Color(0.02f, 0.02f, 0.05f);
        static readonly Color Gold = new Color(0.95f, 0.74f, 0.38f);
        static readonly Color Porcelain = new Color(0.86f, 0.85f, 0.9f);

        // Gecachte Meshes (Faltenstoff und Fingerglieder) nach Schlüssel.
        static readonly Dictionary<string, Mesh> meshes = new();

        const float ShoulderY = 6.1f;

        /// <summary>
        /// The hands are children of root, not of body, so the body's bob and tilt in Tick never
        /// carry the hands along.
        /// </summary>
        Transform root;
        Transform body;
        Transform hood;
        Transform halo;
        Hand left;
        Hand right;
        /// <summary>
        /// Both are built with new Material, so Tick changes the emission of this figure's own
        /// instances only.
        /// </summary>
        Material eyeMat;
        Material trimMat;
        /// <summary>
        /// Base emission colors that Tick scales up and down each frame.
        /// </summary>
        Color eyeBase;
        Color trimBase;
        bool mirror;
        /// <summary>
        /// Glow quads turned toward the camera in Tick; Glow returns early for a mirror figure, so
        /// this list stays empty there.
        /// </summary>
        readonly List<Transform> glows = new();
        /// <summary>
        /// The six halo star pivots whose scale Tick pulses.
        /// </summary>
        readonly List<Transform> haloStars = new();

        // Position der Hände in Weltkoordinaten.
        public Vector3 RightHandPos => right.root.position;
        public Vector3 HandPos(float side)
        {
            // Any side that is not positive, zero included, picks the left hand.
            return (side > 0f ? right : left).root.position;
        }

        /// <summary>
        /// State of one hand; pos, rot and curl hold smoothed values that HandPose eases toward a
        /// target every frame.
        /// </summary>
        class Hand
        {
            public Transform root;
            /// <summary>
            /// Besides naming the hand, side mirrors the palm by its X scale and flips every X
            /// offset and roll in HandPose.
            /// </summary>
            public float side;       // +1 rechts, -1 links
            /// <summary>
            /// Local position under root, kept apart from the transform so the easing in HandPose
            /// keeps its own state.
            /// </summary>
            public Vector3 pos;
            // Glieder je Finger und Einbeugung 0..1.
            public readonly Transform[][] fingers = new Transform[5][];
            public readonly float[] curl = new float[5];
            public Quaternion rot = Quaternion.identity;
        }

        public static OracleFigure Build(Transform parent, Vector3 localPos, Quaternion localRot, bool mirror)
        {
            // mirror is set before BuildBody, because Glow and the eye light read it while the
            // body is built.
            OracleFigure figure = new OracleFigure { mirror = mirror };
            figure.root = new GameObject(mirror ? "Orakel_Spiegel" : "Orakel").transform;
            figure.root.SetParent(parent, false);
            figure.root.localPosition = localPos;
            figure.root.localRotation = localRot;
            // Order matters: BuildBody creates trimMat, which BuildHand uses for the cuff and the
            // finger ring, so the body must be built before the hands.
            figure.BuildBody();
            figure.left = figure.BuildHand(-1f);
            figure.right = figure.BuildHand(1f);
            return figure;
        }

        static Transform Part(Transform parent, PrimitiveType type, Material mat, Vector3 pos, Vector3 euler, Vector3 scale, string name = "Teil")
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // The collider is removed so the figure's parts do not collide with anything.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            // sharedMaterial is assigned so no per-renderer material copy is made.
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        static Transform MeshPart(Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 euler, Vector3 scale, string name = "Teil")
        {
            // Same as Part but for a generated mesh; a plain GameObject gets no collider, so there
            // is nothing to remove.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        static Transform Empty(Transform parent, Vector3 pos, Vector3 euler, string name)
        {
            // A bare pivot with unit scale, used to group parts and to carry the finger joint
            // chains.
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            return t;
        }

        // Leuchtender Schein als Quad, das im Tick zur Kamera gedreht wird (nur in der Szene, nicht im Spiegel).
        void Glow(Transform parent, Vector3 pos, float size, Color color)
        {
            if (mirror)
            {
                return;
            }
            // Each glow gets its own tinted material, so glows of different colors do not share
            // one tint.
            Material mat = Vfx.Additive(Vfx.Glow);
            Vfx.Tint(mat, color);
            glows.Add(Part(parent, PrimitiveType.Quad, mat, pos, Vector3.zero, Vector3.one * size, "Schein"));
        }

        // Drehkörper aus einem Querschnitt, nach unten zunehmend in Falten gelegt.
        static Mesh Drape(string key, Vector2[] profile, int segments, int folds, float amp)
        {
            // The null check also catches a cached mesh that Unity has since destroyed; the key
            // alone decides reuse, so a second call with the same key but a different profile
            // returns the first mesh.
            if (meshes.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }
            Mesh mesh = OracleArt.Lathe(profile, segments);
            Vector3[] verts = mesh.vertices;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach (Vector3 v in verts)
            {
                minY = Mathf.Min(minY, v.y);
                maxY = Mathf.Max(maxY, v.y);
            }
            for (int i = 0; i < verts.Length; i++)
            {
                // angle runs around the Y axis; down is 0 at the top of the profile and 1 at its
                // bottom, and if the profile is flat (minY equals maxY) InverseLerp gives 0 and no
                // folds appear.
                float angle = Mathf.Atan2(verts[i].z, verts[i].x);
                float down = Mathf.InverseLerp(maxY, minY, verts[i].y);
                // wave stays within -1..1: folds cycles around the body plus a finer ripple at 2.3
                // times that count, and the down term twists the folds along the height.
                float wave = Mathf.Sin(angle * folds + down * 2.2f) * 0.65f + Mathf.Sin(angle * folds * 2.3f + 1.7f) * 0.35f;
                // Folds grow with the square of down, so the top keeps its shape; for the cloak
                // (amp 0.12) a bottom vertex with wave 1 moves to 1.12 times its radius.
                float scale = 1f + amp * down * down * wave;
                // Only X and Z are scaled, so every vertex keeps its height and the profile keeps
                // its length.
                verts[i].x *= scale;
                verts[i].z *= scale;
            }
            mesh.vertices = verts;
            // The vertices moved, so normals and bounds from the lathe no longer fit.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return meshes[key] = mesh;
        }

        // Fingerglied mit abgerundeten Enden.
        static Mesh Segment(float r0, float r1, float len)
        {
            // Radii and length are rounded to three decimals in the key, so nearly equal joints
            // share one mesh.
            string key = string.Format("glied{0:0.###},{1:0.###},{2:0.###}", r0, r1, len);
            if (meshes.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }
            List<Vector2> profile = new();
            // Lower cap: six points from -90° to 0°, rising from -0.6·r0 to 0; the radius floor of
            // 0.002 keeps the tip from closing to a zero ring.
            for (int i = 0; i <= 5; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 2f / 5f;
                profile.Add(new Vector2(Mathf.Max(0.002f, Mathf.Cos(a) * r0), Mathf.Sin(a) * r0 * 0.6f));
            }
            // Upper cap: six points from 0° to 90°, rising from len to len + 0.7·r1, so the
            // profile runs bottom to top before it is lathed with 14 segments.
            for (int i = 0; i <= 5; i++)
            {
                float a = i * Mathf.PI / 2f / 5f;
                profile.Add(new Vector2(Mathf.Max(0.002f, Mathf.Cos(a) * r1), len + Mathf.Sin(a) * r1 * 0.7f));
            }
            return meshes[key] = OracleArt.Lathe(profile.ToArray(), 14);
        }

        void BuildBody()
        {
            Material cloth = ShadowStyle.Lit(Cloth, 0.32f, 0f, null);
            Material inner = ShadowStyle.Lit(ClothInner, 0.05f, 0f, null);
            trimBase = new Color(0.55f, 0.38f, 0.14f);
            // The gold trim material is shared by collar, face rim, brooch, halo, stars, cuffs and
            // finger ring, so one emission pulse in Tick lights them all.
            trimMat = new Material(ShadowStyle.Lit(Gold, 0.7f, 0.85f, trimBase));

            body = Empty(root, Vector3.zero, Vector3.zero, "Gestalt");
            // The cloak profile runs from the neck at height 7 down to the hem near 0.55, widest
            // (2.95) around 4.7, with 9 folds on 56 segments.
            MeshPart(body, Drape("mantel", new[]
            {
                new Vector2(0.9f, 7f), new Vector2(2.35f, 6.35f), new Vector2(2.85f, 5.75f), new Vector2(2.95f, 4.7f),
                new Vector2(2.75f, 3.1f), new Vector2(2.45f, 1.5f), new Vector2(2.3f, 0.5999999f), new Vector2(0.05f, 0.5499997f)
            }, 56, 9, 0.12f), cloth, Vector3.zero, Vector3.zero, Vector3.one, "Mantel");

            // The 7° tilt, the height and the 0.92 depth match the collar below, and Tick
            // restates the 7° base tilt. The hood's base radius of 2.05 matches the collar's inner
            // radius.
            hood = Empty(body, new Vector3(0f, 6.2999997f, -0.15f), new Vector3(7f, 0f, 0f), "Kapuze");
            // The hood profile narrows from radius 2.05 at its base to a point at 4.95, with 5
            // folds and half the fold depth of the cloak.
            MeshPart(hood, Drape("kapuze", new[]
            {
                new Vector2(2.05f, 0f), new Vector2(1.85f, 0.9f), new Vector2(1.7f, 1.9f), new Vector2(1.5f, 2.8f),
                new Vector2(1.12f, 3.6f), new Vector2(0.62f, 4.25f), new Vector2(0.22f, 4.7f), new Vector2(0.02f, 4.95f)
            }, 48, 5, 0.06f), cloth, Vector3.zero, Vector3.zero, new Vector3(1f, 1f, 0.92f), "Kapuze");

            // The face hangs on the hood pivot, so it follows the hood's nod in Tick.
            Transform face = Empty(hood, new Vector3(0f, 1.75f, 1.42f), new Vector3(-9f, 0f, 0f), "Gesicht");
            // A flattened dark sphere makes the shadowed face inside the hood.
            Part(face, PrimitiveType.Sphere, inner, Vector3.zero, Vector3.zero, new Vector3(1.75f, 2.45f, 0.55f), "Schatten");
            MeshPart(face, MeshKit.Ring(0.86f, 0.96f, 0.14f, 64), trimMat, new Vector3(0f, 0f, 0.02f), new Vector3(90f, 0f, 0f), new Vector3(1f, 1f, 1.38f), "Saum");

            // Components above 1 give an emission brighter than white, which Tick scales by 0.65
            // to 0.95 plus 0.5 times talk.
            eyeBase = new Color(2.6f, 2.2f, 1.4f);
            eyeMat = new Material(ShadowStyle.Lit(new Color(1f, 0.92f, 0.75f), 0.9f, 0f, eyeBase));
            // s takes only -1 and 1, placing two mirrored eyes that are tilted in opposite
            // directions.
            for (int s = -1; s <= 1; s += 2)
            {
                Part(face, PrimitiveType.Sphere, eyeMat, new Vector3(0.33f * s, 0.18f, 0.26f), new Vector3(0f, 0f, -6f * s), new Vector3(0.3f, 0.075f, 0.05f), "Auge");
                // Each eye's glow sits 0.1 in front of the eye.
                Glow(face, new Vector3(0.33f * s, 0.18f, 0.36f), 0.75f, new Color(1f, 0.85f, 0.55f, 0.7f));
            }

            MeshPart(body, MeshKit.Ring(2.05f, 2.2f, 0.12f, 64), trimMat, new Vector3(0f, 6.24f, -0.15f), new Vector3(7f, 0f, 0f), new Vector3(1f, 1f, 0.92f), "Kragen");

            // The brooch sits on the cloak's front at height 5.05, just outside the cloak radius
            // there.
            Transform brooch = Empty(body, new Vector3(0f, 5.05f, 3.06f), new Vector3(-12f, 0f, 0f), "Brosche");
            MeshPart(brooch, MeshKit.Ring(0.42f, 0.5f, 0.06f, 48), trimMat, Vector3.zero, new Vector3(90f, 0f, 0f), Vector3.one, "Fassung");
            // The crescent quad is turned 180° to face forward; renderQueue 3050 is set on the
            // material SpriteMat returns, drawing it after queue 3000.
            Part(brooch, PrimitiveType.Quad, ShadowArt.SpriteMat(OracleArt.Crescent(), new Color(1f, 0.85f, 0.55f)),
                new Vector3(0f, 0f, 0.035f), new Vector3(0f, 180f, 0f), Vector3.one * 0.78f, "Sichel")
                .GetComponent<MeshRenderer>().sharedMaterial.renderQueue = 3050;

            // The halo sits above and behind the hood, tilted back by 7°, which Tick restates each
            // frame.
            halo = Empty(body, new Vector3(0f, 8.5f, -1.95f), new Vector3(-7f, 0f, 0f), "Lichtring");
            MeshPart(halo, MeshKit.Ring(2.55f, 2.62f, 0.04f, 96), trimMat, Vector3.zero, new Vector3(90f, 0f, 0f), Vector3.one, "Ring");
            MeshPart(halo, MeshKit.Ring(2.85f, 2.87f, 0.03f, 96), trimMat, Vector3.zero, new Vector3(90f, 0f, 0f), Vector3.one, "Ring2");
            // Six stars at 60° steps on radius 2.6, between the two rings (2.55 to 2.87); even
            // indices get the larger point and glow.
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI * 2f / 6f;
                Transform star = Empty(halo, new Vector3(Mathf.Cos(a) * 2.6f, Mathf.Sin(a) * 2.6f, 0f), Vector3.zero, "Stern");
                Part(star, PrimitiveType.Sphere, trimMat, Vector3.zero, Vector3.zero, Vector3.one * (i % 2 == 0 ? 0.16f : 0.1f), "Punkt");
                Glow(star, Vector3.zero, i % 2 == 0 ? 0.9f : 0.55f, new Color(1f, 0.82f, 0.5f, 0.9f));
                haloStars.Add(star);
            }

            // A large, faint glow behind the head.
            Glow(body, new Vector3(0f, 7.3f, -3f), 16f, new Color(0.22f, 0.2f, 0.5f, 0.35f));

            // Only the figure in the scene gets the point light at the face and the mist at the
            // hem.
            if (!mirror)
            {
                Light eyeLight = new GameObject("Augenlicht").AddComponent<Light>();
                eyeLight.transform.SetParent(face, false);
                eyeLight.transform.localPosition = new Vector3(0f, 0f, 1.6f);
                eyeLight.type = LightType.Point;
                eyeLight.color = new Color(1f, 0.82f, 0.55f);
                eyeLight.range = 6f;
                eyeLight.intensity = 0.9f;
                eyeLight.shadows = LightShadows.None;
                OracleArt.HemMist(body, new Vector3(0f, 0.4f, 0f));
            }
        }

        Hand BuildHand(float side)
        {
            Hand hand = new Hand { side = side };
            // This start position equals the rest target in HandPose, so a hand with no gesture
            // does not jump on the first frame.
            hand.root = Empty(root, new Vector3(6.5f * side, 5f, 1.5f), Vector3.zero, side > 0f ? "HandR" : "HandL");
            Transform palm = Empty(hand.root, Vector3.zero, Vector3.zero, "Koerper");
            // A negative X scale mirrors the left palm, its sleeve and its fingers.
            palm.localScale = new Vector3(side, 1f, 1f);

            Material skin = ShadowStyle.Lit(Porcelain, 0.7f, 0.05f, new Color(0.06f, 0.055f, 0.08f));
            Material cloth = ShadowStyle.Lit(Cloth, 0.32f, 0f, null);

            Part(palm, PrimitiveType.Sphere, skin, new Vector3(0f, 0.05f, 0f), Vector3.zero, new Vector3(0.98f, 1.12f, 0.36f), "Handflaeche");
            Part(palm, PrimitiveType.Sphere, skin, new Vector3(0f, -0.5f, 0f), Vector3.zero, new Vector3(0.62f, 0.7f, 0.32f), "Handgelenk");
            MeshPart(palm, Drape("aermel", new[]
            {
                new Vector2(0.8f, -0.72f), new Vector2(0.74f, -1.2f), new Vector2(0.6f, -2f), new Vector2(0.42f, -2.9f), new Vector2(0.05f, -3.4f)
            }, 28, 4, 0.1f), cloth, Vector3.zero, Vector3.zero, Vector3.one, "Aermel");
            MeshPart(palm, MeshKit.Ring(0.74f, 0.84f, 0.07f, 40), trimMat, new Vector3(0f, -0.76f, 0f), Vector3.zero, Vector3.one, "Saum");

            // Index 0 is the thumb, which is placed on its own; HandPose repeats these X values
            // for the finger splay, so both must stay equal.
            float[] fingerX = { 0f, 0.36f, 0.12f, -0.12f, -0.35f };
            float[] fingerRadius = { 0.13f, 0.11f, 0.115f, 0.108f, 0.095f };
            float[][] jointLengths =
            {
                new[] { 0.4f, 0.34f },
                new[] { 0.5f, 0.38f, 0.3f },
                new[] { 0.56f, 0.42f, 0.32f },
                new[] { 0.52f, 0.4f, 0.3f },
                new[] { 0.42f, 0.32f, 0.25f },
            };
            for (int i = 0; i < 5; i++)
            {
                // The thumb's base rotation (0, -20, -58) is repeated as its rest rotation in
                // HandPose.
                Transform joint = i == 0
                    ? Empty(palm, new Vector3(0.5f, -0.18f, 0.08f), new Vector3(0f, -20f, -58f), "Daumen")
                    : Empty(palm, new Vector3(fingerX[i], 0.6f, 0f), new Vector3(0f, 0f, -fingerX[i] * 14f), "Finger" + i);
                Transform[] joints = new Transform[jointLengths[i].Length];
                for (int j = 0; j < jointLengths[i].Length; j++)
                {
                    if (j > 0)
                    {
                        // Each later joint is a child of the one before, offset by that joint's
                        // length, so bending a joint carries every joint after it.
                        joint = Empty(joint, new Vector3(0f, jointLengths[i][j - 1], 0f), Vector3.zero, "Glied");
                    }
                    // The radius shrinks 12% per joint and the tip joint ends 15% thinner; for the
                    // index finger (0.11) the tip joint runs from about 0.084 down to about 0.060.
                    float r0 = fingerRadius[i] * (1f - 0.12f * j);
                    float r1 = fingerRadius[i] * (1f - 0.12f * (j + 1)) * (j == jointLengths[i].Length - 1 ? 0.85f : 1f);
                    MeshPart(joint, Segment(r0, r1, jointLengths[i][j]), skin, Vector3.zero, Vector3.zero, new Vector3(1f, 1f, 0.9f), "Glied");
                    // A gold ring on the first joint of finger 3, at 40% of that joint's length.
                    if (i == 3 && j == 0)
                    {
                        MeshPart(joint, MeshKit.Ring(r0 * 0.98f, r0 * 1.3f, 0.07f, 24), trimMat, new Vector3(0f, jointLengths[i][j] * 0.4f, 0f), Vector3.zero, Vector3.one, "Ring");
                    }
                    joints[j] = joint;
                }
                hand.fingers[i] = joints;
            }

            // Both hands are built at 1.9 times size; the positions HandPose sets are in root
            // space and are not scaled by this.
            hand.root.localScale = Vector3.one * 1.9f;
            // The eased position starts at the built position; rot starts at identity, which
            // matches the built rotation.
            hand.pos = hand.root.localPosition;
            return hand;
        }

        public void Tick(Pose p)
        {
            float t = p.time;
            float dt = Time.deltaTime;

            // The body bobs by ±0.25 and sways a little on all three axes, at slow and unrelated
            // rates.
            body.localPosition = new Vector3(0f, Mathf.Sin(t * 0.55f) * 0.25f, 0f);
            body.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.4f) * 1.2f, Mathf.Sin(t * 0.3f) * 2f, Mathf.Sin(t * 0.47f) * 1.2f);
            // 7° is the hood's base tilt; talk adds a fast nod of up to ±1.2°.
            hood.localRotation = Quaternion.Euler(7f + p.talk * Mathf.Sin(t * 6f) * 1.2f + Mathf.Sin(t * 0.5f) * 1f, Mathf.Sin(t * 0.35f) * 3f, 0f);
            // The halo spins 6° per second about its own axis.
            halo.localRotation = Quaternion.Euler(-7f, 0f, t * 6f);
            for (int i = 0; i < haloStars.Count; i++)
            {
                // The star scale pulses between 0.65 and 1.05, each star shifted in phase by its
                // index.
                haloStars[i].localScale = Vector3.one * (0.85f + 0.2f * Mathf.Sin(t * 1.6f + i * 1.3f));
            }

            if (!mirror)
            {
                if (eyeMat != null)
                {
                    eyeMat.SetColor("_EmissionColor", eyeBase * (0.8f + 0.15f * Mathf.Sin(t * 1.7f) + 0.5f * p.talk));
                }
                if (trimMat != null)
                {
                    trimMat.SetColor("_EmissionColor", trimBase * (0.9f + 0.1f * Mathf.Sin(t * 0.9f) + 0.25f * p.talk));
                }
                Camera cam = Camera.main;
                if (cam != null)
                {
                    foreach (Transform glow in glows)
                    {
                        if (glow != null)
                        {
                            // Looking from the camera toward the quad turns the quad's visible
                            // side to the camera.
                            glow.rotation = Quaternion.LookRotation(glow.position - cam.transform.position);
                        }
                    }
                }
            }

            // The hands are posed after the body, with the same frame delta.
            HandPose(right, p, dt);
            HandPose(left, p, dt);
        }

        void HandPose(Hand h, Pose p, float dt)
        {
            float t = p.time;
            float side = h.side;
            // A slow sway, shifted in phase between the hands; most gestures scale it down.
            float sway = Mathf.Sin(t * 0.8f + side) * 0.3f;
            Vector3 target = Vector3.zero;
            Quaternion targetRot = Quaternion.identity;
            float[] curl = null;
            bool posed = true;

            switch (p.gesture)
            {
                case Gesture.Grab:
                    // open spreads the hands: at 0 they sit 1.6 from the middle, at 1 they sit
                    // 10.1 out; above 0.02 the fingers close into a grip.
                    target = new Vector3(side * (1.6f + p.open * 8.5f), 8f + sway * 0.3f, 3.2f);
                    targetRot = Quaternion.Euler(0f, 0f, -side * 15f);
                    curl = p.open > 0.02f
                        ? new[] { 0.75f, 0.85f, 0.85f, 0.85f, 0.85f }
                        : new[] { 0.25f, 0.2f, 0.2f, 0.25f, 0.3f };
                    break;
                case Gesture.Point:
                    if (side > 0f)
                    {
                        target = new Vector3(4.5f, 5.5f + sway, 4f);
                        // The hand's up axis is turned toward a point far in front of the figure,
                        // and the curl keeps the index finger straight.
                        Vector3 dir = new Vector3(0f, 1.6f, 19f) - target;
                        targetRot = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                        curl = new[] { 0.55f, 0f, 0.9f, 0.92f, 0.95f };
                    }
                    else
                    {
                        posed = false;
                    }
                    break;
                case Gesture.Snap:
                    if (side > 0f)
                    {
                        target = new Vector3(2.8f, 7.2f, 4.2f);
                        targetRot = Quaternion.Euler(-20f, 0f, 10f);
                        // Above 0.75 the thumb lets go and the middle finger curls fully, so
                        // raising snap past that point switches between the two curl sets.
                        curl = p.snap > 0.75f
                            ? new[] { 0.1f, 0.4f, 1f, 0.95f, 0.95f }
                            : new[] { 0.7f, 0.4f, 0.55f, 0.95f, 0.95f };
                    }
                    else
                    {
                        posed = false;
                    }
                    break;
                case Gesture.Offer:
                    target = new Vector3(side * 3.4f, 2.6f + sway * 0.25f, 9.5f);
                    // Three rotations are chained, with a small roll whose direction depends on
                    // side.
                    targetRot = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, 0f, -side * 10f);
                    curl = new[] { 0.3f, 0.2f, 0.2f, 0.25f, 0.3f };
                    break;
                case Gesture.Chin:
                    // Nur die rechte Hand, unter dem Kinn; die linke ruht.
                    posed = side > 0f;
                    // The left hand also gets these targets, but with posed false they are
                    // replaced by the rest pose below.
                    target = new Vector3(0.9f, 5.9f + sway * 0.2f, 3.3f);
                    targetRot = Quaternion.Euler(-35f, -15f, 20f);
                    curl = new[] { 0.45f, 0.55f, 0.7f, 0.8f, 0.85f };
                    break;
                case Gesture.Open:
                case Gesture.Outward:
                    target = new Vector3(side * 6f, 5.4f + sway, 2.5f);
                    targetRot = Quaternion.Euler(-10f, -side * 15f, -side * 20f);
                    curl = new[] { 0.05f, 0.05f, 0.08f, 0.1f, 0.14f };
                    break;
                // Idle and any gesture without a case take the rest pose.
                default:
                    posed = false;
                    break;
            }

            // The rest pose; Point and Snap also send the left hand here.
            if (!posed)
            {
                target = new Vector3(side * 6.5f, 5f + sway, 1.5f);
                targetRot = Quaternion.Euler(Mathf.Sin(t * 0.6f + side) * 5f, -side * 10f, -side * 10f + Mathf.Sin(t * 0.5f) * 4f);
                curl = new[] { 0.15f, 0.1f, 0.18f, 0.26f, 0.34f };
            }

            float moveSpeed = p.gesture == Gesture.Snap ? 10f : 3.2f;
            // 1 - exp(-k·dt) makes the easing independent of frame rate: at k 3.2 and 60 fps each
            // frame closes about 5% of the gap; Snap uses 10 for a quicker move.
            h.pos = Vector3.Lerp(h.pos, target, 1f - Mathf.Exp(-moveSpeed * dt));
            h.rot = Quaternion.Slerp(h.rot, targetRot, 1f - Mathf.Exp(-moveSpeed * dt));
            h.root.localPosition = h.pos;
            h.root.localRotation = h.rot;

            float curlSpeed = p.gesture == Gesture.Snap ? 25f : 5f;
            for (int i = 0; i < 5; i++)
            {
                // The curl eases toward its target plus a small tremble of ±0.025, much faster for
                // Snap (25) than otherwise (5).
                h.curl[i] = Mathf.Lerp(h.curl[i], curl[i] + Mathf.Sin(t * 1.1f + i) * 0.025f, 1f - Mathf.Exp(-curlSpeed * dt));
                Transform[] joints = h.fingers[i];
                for (int j = 0; j < joints.Length; j++)
                {
                    // Degrees per joint: 50 for the thumb, 70 at a finger's base and 80 for its
                    // later joints, so a fully curled finger bends 230° in all.
                    float bend = h.curl[i] * (i == 0 ? 50f : j == 0 ? 70f : 80f);
                    Vector3 rest = j == 0 && i == 0 ? new Vector3(0f, -20f, -58f) : Vector3.zero;
                    if (j == 0 && i > 0)
                    {
                        // The base joint keeps the splay from BuildHand, which fades as the finger
                        // curls: finger 1 (X 0.36) has -5.04° at curl 0 and none at curl 1.
                        rest.z = -(new[] { 0f, 0.36f, 0.12f, -0.12f, -0.35f })[i] * 14f * (1f - h.curl[i]);
                    }
                    // The rest rotation comes first, then the bend about the joint's local X axis.
                    joints[j].localRotation = Quaternion.Euler(rest) * Quaternion.Euler(bend, 0f, 0f);
                }
            }
        }
    }
}
