using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    internal class MahrBody
    {
        /// <summary>
        /// baseV holds the mesh's own vertices and rootP the same points in root space. work is the
        /// buffer written back to the mesh, and fromRoot maps root space back to mesh space.
        /// </summary>
        private sealed class Part { public Mesh mesh; public Vector3[] baseV, rootP, work; public Matrix4x4 fromRoot; }
        public GameObject root;
        /// <summary>
        /// poses and poseParts are parallel lists with the same index, and active indexes both.
        /// </summary>
        private readonly List<GameObject> poses = new List<GameObject>();
        private readonly List<List<Part>> poseParts = new List<List<Part>>();
        /// <summary>
        /// Meshes created by this instance and destroyed in Destroy. Shared unreadable meshes are
        /// used without copying and are never added.
        /// </summary>
        private readonly List<Mesh> owned = new List<Mesh>();
        private GameObject fxHolder;
        private int active;
        /// <summary>
        /// Root-space measures: H is the body height, maxR the larger horizontal half-extent and
        /// frontZ the frontmost z. Create replaces these defaults.
        /// </summary>
        private float H = 1.8f, maxR = 0.4f, frontZ = 0.2f;
        private float headY, limbR;
        private Quaternion tilt, headRot = Quaternion.identity, jerk = Quaternion.identity;
        /// <summary>
        /// The *Until fields are compared against Time.time, while nextTwitch counts down by
        /// deltaTime.
        /// </summary>
        private float headUntil, sliceUntil, limbUntil, jerkUntil, nextTwitch;
        private float sliceA, sliceB;
        private Vector3 sliceOff, limbOff;
        private Transform eyeL, eyeR;
        private ParticleSystem bubbles, smoke;
        /// <summary>
        /// Set whenever a distortion starts, ends or the pose changes. ApplyFx runs only while it
        /// is set, so vertices are not rewritten every frame.
        /// </summary>
        private bool dirty = true;
        private readonly GameObject[] ghosts = new GameObject[2];
        private readonly List<(float, Vector3, Quaternion)> history = new List<(float, Vector3, Quaternion)>();
        /// <summary>
        /// Lag in seconds of each ghost behind the live figure.
        /// </summary>
        private static readonly float[] GhostDelay = { 0.09f, 0.21f };
        public float WorldHeight { get; private set; }
        /// <summary>
        /// Eyes sit at 0.88 H in root units and the root's y scale is WorldHeight / H, so this
        /// matches their world height before head rotation.
        /// </summary>
        public float EyeHeightWorld => WorldHeight * 0.88f;
        /// <summary>
        /// Materials shared by all instances, created once on first use.
        /// </summary>
        private static Material black, ghostMat, eyeMat;

        public static MahrBody Create(EnemyParent ep, int seed)
        {
            // The seed drives only the world height and tilt; all other randomness uses
            // UnityEngine.Random.
            var m = new MahrBody(); var r = new System.Random(seed);
            m.root = new GameObject("SelteRel_Nachtmahr");
            if (black == null) black = Outline.Solid(new Color(0.003f, 0.002f, 0.006f), 2, true, 2000);
            if (ghostMat == null) ghostMat = ShadowArt.SpriteMat(null, new Color(0f, 0f, 0.01f, 0.32f));
            if (eyeMat == null) { eyeMat = Vfx.Additive(Vfx.Dot); Vfx.Tint(eyeMat, new Color(1.3f, 1.25f, 1.15f)); }

            Bounds bodyB;
            // Falls back to the primitive figure when there is no enemy or AddPose rejects the
            // snapshot.
            if (ep == null || !m.AddPose(ep, out bodyB)) m.Figure(out bodyB);

            // Minimums keep the later divisions and radii from collapsing on flat or thin
            // snapshots.
            m.H = Mathf.Max(0.3f, bodyB.size.y);
            m.maxR = Mathf.Max(0.1f, Mathf.Max(bodyB.extents.x, bodyB.extents.z));
            m.frontZ = bodyB.max.z;
            m.headY = m.H * 0.8f;
            m.limbR = m.maxR * 0.55f;
            m.WorldHeight = 2.2f + (float)r.NextDouble() * 0.4f;
            // Example: H 1.6 and WorldHeight 2.4 give sc 1.5 and a scale of (1.125, 1.5, 1.125),
            // so the figure is narrowed by a quarter.
            float sc = m.WorldHeight / m.H;
            m.root.transform.localScale = new Vector3(sc * 0.75f, sc, sc * 0.75f);

            // Fixed lean for this instance: 8 degrees pitch, up to 10 degrees yaw, and 24 degrees
            // roll to either side. The head returns to it after each twitch.
            m.tilt = Quaternion.Euler(8f, (float)r.NextDouble() * 20f - 10f, r.NextDouble() < 0.5 ? 24f : -24f);
            m.headRot = m.tilt;
            var hullMat = Outline.Solid(new Color(0.09f, 0f, 0.03f), 1, true, 2001);
            // The hull covers only the readable parts of the first pose, because Register skips
            // unreadable meshes.
            foreach (Part p in m.poseParts[0]) Outline.Hull(Find(m.poses[0], p.mesh), p.mesh, hullMat, 0.02f, 0);

            // Each ghost reuses pose 0's mesh objects, so it shows whatever deformation ApplyFx
            // last wrote into them.
            for (int g = 0; g < 2; g++)
            {
                var ghost = new GameObject("Nachbild" + g);
                foreach (Transform c in m.poses[0].transform)
                {
                    var mf = c.GetComponent<MeshFilter>(); if (mf == null) continue;
                    var t = new GameObject("t"); t.transform.SetParent(ghost.transform, false);
                    t.transform.localPosition = c.localPosition; t.transform.localRotation = c.localRotation; t.transform.localScale = c.localScale;
                    t.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var mr = t.AddComponent<MeshRenderer>();
                    var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                    for (int i = 0; i < mats.Length; i++) mats[i] = ghostMat;
                    mr.sharedMaterials = mats; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Ghosts are not parented to root and only copy its scale; Tick positions and
                // shows them.
                ghost.transform.localScale = m.root.transform.localScale; ghost.SetActive(false);
                m.ghosts[g] = ghost;
            }

            // Eyes are separate scene objects that Tick places every frame.
            m.eyeL = Eye(); m.eyeR = Eye();

            m.fxHolder = new GameObject("SelteRel_NachtmahrBlasen");
            // Example: maxR 0.4 and sc 1.5 give 0.45, which lies inside the 0.25 to 0.8 clamp.
            float spread = Mathf.Clamp(m.maxR * sc * 0.75f, 0.25f, 0.8f);
            m.bubbles = ShadowArt.Bubbles(m.fxHolder.transform, Vector3.zero,
                new Vector2(spread * 2f, spread * 2f), m.WorldHeight * 0.6f);
            var em = m.bubbles.emission; em.rateOverTime = 18f;
            m.smoke = ShadowArt.Smoke(m.fxHolder.transform, Vector3.zero,
                new Vector2(spread * 2.4f, spread * 2.4f));
            return m;
        }

        /// <summary>
        /// Returns the pose child that renders this mesh, or the pose itself if none matches.
        /// </summary>
        private static Transform Find(GameObject pose, Mesh mesh)
        {
            foreach (Transform c in pose.transform)
            { MeshFilter mf = c.GetComponent<MeshFilter>(); if (mf != null && mf.sharedMesh == mesh) return c; }
            return pose.transform;
        }
        private static Transform Eye()
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Removed at once so the quad never takes part in physics.
            UnityEngine.Object.DestroyImmediate(o.GetComponent<Collider>());
            o.name = "SelteRel_NachtmahrAuge";
            o.GetComponent<MeshRenderer>().sharedMaterial = eyeMat;
            o.transform.localScale = Vector3.one * 0.07f;
            return o.transform;
        }

        /// <summary>
        /// Takes two more snapshots 0.35 s apart so that an animated enemy yields different poses.
        /// It stops once the body is destroyed or the enemy is gone, and each new pose starts
        /// hidden.
        /// </summary>
        public IEnumerator MorePoses(EnemyParent ep)
        {
            for (int i = 0; i < 2; i++)
            {
                yield return new WaitForSeconds(0.35f);
                if (root == null || ep == null) yield break;
                // The count check keeps the only visible pose from being hidden.
                if (AddPose(ep, out _) && poses.Count > 1) poses[poses.Count - 1].SetActive(false);
            }
        }

        private bool AddPose(EnemyParent ep, out Bounds bounds)
        {
            bounds = default;
            Enemy en = SoulEffects.En(ep);
            EnemyRigidbody rb = en != null ? Acc.Get<EnemyRigidbody>(en, "Rigidbody", null) : null;
            // Anchor preference: the enemy rigidbody's transform, then the Enemy, then the parent.
            Transform anchor = rb != null ? rb.transform : en != null ? en.transform : ep.transform;
            // Removes only the anchor's position and yaw, so copied parts keep their tilt but face
            // the body's forward.
            Matrix4x4 toBody = Matrix4x4.TRS(anchor.position, Quaternion.Euler(0f, anchor.eulerAngles.y, 0f), Vector3.one).inverse;

            var holder = new GameObject("Pose" + poses.Count);
            holder.transform.SetParent(root.transform, false);
            var list = new List<(Transform, Mesh)>();
            bool any = false;
            foreach (Renderer r in ep.GetComponentsInChildren<Renderer>(true))
            {
                // Trails, lines and particles have no meshes to copy, and renderers rejected by
                // Compat are skipped.
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer || !Compat.Copyable(r)) continue;
                Mesh mesh; Matrix4x4 local; bool own;
                if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
                {
                    mesh = new Mesh();
                    sk.BakeMesh(mesh, true);              // Pose in der Szene eingefroren
                    // Scale is left out of the matrix because the baked mesh already contains it.
                    local = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one); own = true;
                }
                else if (r is MeshRenderer && r.GetComponent<MeshFilter>() is MeshFilter mfl && mfl != null && mfl.sharedMesh != null)
                {
                    Mesh sm = mfl.sharedMesh;
                    // Readable meshes are copied so they can be deformed. Unreadable ones are
                    // shared as-is; Register later skips them, so they render but never deform.
                    own = sm.isReadable; mesh = own ? UnityEngine.Object.Instantiate(sm) : sm;
                    local = r.transform.localToWorldMatrix;
                }
                else continue;

                // Registered before the empty check so that empty copies are still destroyed.
                if (own) owned.Add(mesh);
                if (mesh.vertexCount == 0) continue;
                Matrix4x4 m = toBody * local;
                var go = new GameObject("t"); go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = m.GetColumn(3); go.transform.localRotation = m.rotation; go.transform.localScale = m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = black;
                mr.sharedMaterials = mats; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                list.Add((go.transform, mesh));

                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                // Pushes all eight corners of the local box through m to get an axis-aligned box
                // in body space.
                Bounds wb = GeometryUtility.CalculateBounds(new[] { lo, hi, new Vector3(hi.x, lo.y, lo.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, lo.y, hi.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(lo.x, hi.y, hi.z) }, m);
                if (!any) { bounds = wb; any = true; } else bounds.Encapsulate(wb);
            }
            // sehr grosse Koerper (kaputtgegangene Raeume, Rampeneffekte) sind keine Gestalt
            if (!any || bounds.size.y > 6f || bounds.size.x > 8f || bounds.size.z > 8f) { UnityEngine.Object.Destroy(holder); return false; }
            // Centres the figure horizontally and puts its lowest point at y 0. Example: centre
            // (0.1, 0.9, -0.2) and min.y 0.05 give a shift of (-0.1, -0.05, 0.2).
            Vector3 shift = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            foreach (var p in list) p.Item1.localPosition += shift;
            // The bounds are shifted too, so Create reads frontZ and the height in the same frame.
            bounds.center += shift;
            Register(holder, list);
            return true;
        }

        /// <summary>
        /// Fallback figure made of a torso, a head, two arms and two legs. The bounds are fixed
        /// values rather than measured.
        /// </summary>
        private void Figure(out Bounds bounds)
        {
            var holder = new GameObject("Pose0"); holder.transform.SetParent(root.transform, false);
            var parts = new List<(Transform, Mesh)>();
            void Add(PrimitiveType t, Vector3 pos, Vector3 scale, float roll = 0f)
            {
                var g = GameObject.CreatePrimitive(t);
                // A private copy, so deforming it never alters the engine's shared primitive mesh.
                Mesh m = UnityEngine.Object.Instantiate(g.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(g); owned.Add(m);
                var c = new GameObject("t"); c.transform.SetParent(holder.transform, false);
                c.transform.localPosition = pos; c.transform.localRotation = Quaternion.Euler(0f, 0f, roll); c.transform.localScale = scale;
                c.AddComponent<MeshFilter>().sharedMesh = m;
                c.AddComponent<MeshRenderer>().sharedMaterial = black;
                parts.Add((c.transform, m));
            }
            Add(PrimitiveType.Capsule, new Vector3(0f, 1.15f, 0f), new Vector3(0.42f, 0.55f, 0.3f));
            Add(PrimitiveType.Sphere, new Vector3(0f, 1.95f, 0.03f), new Vector3(0.3f, 0.36f, 0.3f));
            Add(PrimitiveType.Capsule, new Vector3(-0.32f, 1.0f, 0f), new Vector3(0.1f, 0.62f, 0.1f), -6f);
            Add(PrimitiveType.Capsule, new Vector3(0.32f, 1.0f, 0f), new Vector3(0.1f, 0.62f, 0.1f), 6f);
            Add(PrimitiveType.Capsule, new Vector3(-0.12f, 0.42f, 0f), new Vector3(0.13f, 0.42f, 0.13f));
            Add(PrimitiveType.Capsule, new Vector3(0.12f, 0.42f, 0f), new Vector3(0.13f, 0.42f, 0.13f));
            bounds = new Bounds(new Vector3(0f, 1.07f, 0f), new Vector3(0.8f, 2.14f, 0.35f));
            Register(holder, parts);
        }

        /// <summary>
        /// Precomputes root-space vertices for every readable part. Holders sit at the root origin,
        /// so each child's local TRS maps mesh space to root space.
        /// </summary>
        private void Register(GameObject holder, List<(Transform, Mesh)> list)
        {
            var set = new List<Part>();
            foreach (var (tr, mesh) in list)
            {
                if (!mesh.isReadable) continue;
                var p = new Part { mesh = mesh, baseV = mesh.vertices };
                Matrix4x4 m = Matrix4x4.TRS(tr.localPosition, tr.localRotation, tr.localScale);
                p.fromRoot = m.inverse;
                p.rootP = new Vector3[p.baseV.Length];
                for (int i = 0; i < p.baseV.Length; i++) p.rootP[i] = m.MultiplyPoint3x4(p.baseV[i]);
                p.work = new Vector3[p.baseV.Length];
                set.Add(p);
            }
            // Marks the figure dirty so the next Tick writes the vertices.
            poses.Add(holder); poseParts.Add(set); dirty = true;
        }

        public void Twitch(float k, bool sound)
        {
            // k is capped at 1.6 and scales both the amplitudes and most of the chances. At the
            // cap, a slice happens with chance 0.72 and a limb shift with chance 0.8.
            float now = Time.time; float m = Mathf.Min(k, 1.6f);
            headRot = tilt * Quaternion.Euler(UnityEngine.Random.Range(-35f, 35f) * m, UnityEngine.Random.Range(-55f, 55f) * m, UnityEngine.Random.Range(-40f, 40f) * m);
            headUntil = now + UnityEngine.Random.Range(0.08f, 0.5f);
            if (UnityEngine.Random.value < 0.45f * m)
            {
                // The slice band lies between 0.1 and 1.1 of H, with a height of 0.06 to 0.25 H.
                sliceA = UnityEngine.Random.Range(0.1f, 0.85f) * H; sliceB = sliceA + UnityEngine.Random.Range(0.06f, 0.25f) * H;
                sliceOff = new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.1f, 0.1f)) * H * m;
                sliceUntil = now + UnityEngine.Random.Range(0.04f, 0.14f);
            }
            if (UnityEngine.Random.value < 0.5f * m) { limbOff = UnityEngine.Random.insideUnitSphere * 0.16f * H * m; limbUntil = now + UnityEngine.Random.Range(0.05f, 0.22f); }
            if (poses.Count > 1 && UnityEngine.Random.value < 0.3f)
            {
                // The new pose is random and may be the same one.
                poses[active].SetActive(false); active = UnityEngine.Random.Range(0, poses.Count); poses[active].SetActive(true);
            }
            if (UnityEngine.Random.value < 0.6f) { jerk = Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f) * m, UnityEngine.Random.Range(-25f, 25f) * m, UnityEngine.Random.Range(-12f, 12f) * m); jerkUntil = now + UnityEngine.Random.Range(0.04f, 0.12f); }
            if (sound && UnityEngine.Random.value < 0.35f)
                Synth.Play(Synth.Crack(UnityEngine.Random.Range(0, 4)), root.transform.position + Vector3.up * EyeHeightWorld, 0.55f, true, UnityEngine.Random.Range(0.8f, 1.2f), 12f, true);
            // Every twitch at least changes headRot, so the vertices must be rewritten.
            dirty = true;
        }

        public void Tick(Vector3 pos, float yaw, float rate, bool sound)
        {
            if (root == null) return;
            float now = Time.time;
            nextTwitch -= Time.deltaTime;
            if (nextTwitch <= 0f)
            {
                // Higher rates twitch sooner, with the rate floored at 0.15. At rate 1 the wait is
                // 0.05 to 0.45 s; at 0.15 it can reach 3 s.
                nextTwitch = UnityEngine.Random.Range(0.05f, 0.45f) / Mathf.Max(0.15f, rate);
                Twitch(Mathf.Clamp(rate, 0.3f, 3f), sound);
            }
            if (now > headUntil && headRot != tilt) { headRot = tilt; dirty = true; }
            if (now > sliceUntil && sliceOff != Vector3.zero) { sliceOff = Vector3.zero; dirty = true; }
            if (now > limbUntil && limbOff != Vector3.zero) { limbOff = Vector3.zero; dirty = true; }
            // jerk only turns the root, so it needs no vertex rewrite.
            if (now > jerkUntil) jerk = Quaternion.identity;

            if (dirty) ApplyFx();
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f) * jerk;
            root.transform.SetPositionAndRotation(pos, rot);
            fxHolder.transform.position = pos;

            history.Add((now, pos, rot));
            while (history.Count > 2 && history[0].Item1 < now - 0.4f) history.RemoveAt(0);
            for (int g = 0; g < 2; g++)
            {
                var go = ghosts[g];
                (float, Vector3, Quaternion) h = history[0];
                // Takes the newest sample that is at least the ghost's delay old, or the oldest
                // sample if none is.
                foreach (var s in history) if (s.Item1 <= now - GhostDelay[g]) h = s;
                // Ghosts appear when the delayed position is more than about 0.14 units away.
                bool moved = (h.Item2 - pos).sqrMagnitude > 0.02f;
                bool blink = rate > 0.8f && UnityEngine.Random.value < 0.18f;
                go.SetActive(moved || blink);
                // A blink without movement shows the ghost jittered around the live figure.
                if (blink && !moved) go.transform.SetPositionAndRotation(pos + UnityEngine.Random.insideUnitSphere * 0.08f, rot * Quaternion.Euler(0f, UnityEngine.Random.Range(-15f, 15f), 0f));
                else go.transform.SetPositionAndRotation(h.Item2, h.Item3);
            }

            Camera cam = Camera.main;
            Vector3 c = new Vector3(0f, headY, 0f);
            for (int i = 0; i < 2; i++)
            {
                Transform eye = i == 0 ? eyeL : eyeR;
                // Example: H 1.8 and maxR 0.4 give a sideways offset of max(0.09, 0.072) = 0.09,
                // at 0.88 H and just inside the front.
                Vector3 lp = new Vector3((i == 0 ? -1f : 1f) * Mathf.Max(0.05f * H, maxR * 0.18f), H * 0.88f, frontZ * 0.92f);
                // Rotates the eye around the head centre so the eyes follow head twitches.
                lp = c + headRot * (lp - c);
                eye.position = root.transform.TransformPoint(lp);
                // Billboards the quad away from the camera.
                if (cam != null) eye.rotation = Quaternion.LookRotation(eye.position - cam.transform.position);
                // About 4% of frames shrink an eye to 0.05 for a flicker.
                eye.localScale = Vector3.one * (0.05f + (UnityEngine.Random.value < 0.04f ? 0f : 0.025f));
            }
        }

        /// <summary>
        /// Only the active pose is rewritten; other poses keep their last deformation.
        /// </summary>
        private void ApplyFx()
        {
            dirty = false;
            if (active >= poseParts.Count) return;
            Vector3 c = new Vector3(0f, headY, 0f);
            float blend = 0.06f * H;
            bool doSlice = sliceOff != Vector3.zero;
            bool doLimb = limbOff != Vector3.zero;
            float outer = Mathf.Max(0.01f, maxR - limbR);
            foreach (Part p in poseParts[active])
            {
                for (int i = 0; i < p.rootP.Length; i++)
                {
                    Vector3 v = p.rootP[i];
                    Vector3 o = v;
                    if (v.y > headY - blend)
                    {
                        // Vertices ramp into the head rotation over a band below headY. Example: H
                        // 1.8 gives headY 1.44 and blend 0.108, so y 1.386 gets a = 0.5.
                        float a = Mathf.Clamp01((v.y - (headY - blend)) / blend);
                        o = Vector3.Lerp(v, c + headRot * (v - c), a);
                    }
                    if (doSlice && v.y >= sliceA && v.y <= sliceB) o += sliceOff;
                    if (doLimb)
                    {
                        float d = Mathf.Sqrt(v.x * v.x + v.z * v.z);
                        // The weight rises from 0 at limbR to 1 at maxR. Example: maxR 0.4 and
                        // limbR 0.22 give outer 0.18, so d = 0.31 gets half the offset.
                        if (d > limbR) o += limbOff * Mathf.Clamp01((d - limbR) / outer);
                    }
                    // Results are stored back in mesh space through the part's inverse transform.
                    p.work[i] = p.fromRoot.MultiplyPoint3x4(o);
                }
                p.mesh.vertices = p.work;
                // Recalculated so culling matches the moved vertices.
                p.mesh.RecalculateBounds();
            }
        }

        public void SetVisible(bool on)
        {
            if (root == null) return;
            if (root.activeSelf != on) root.SetActive(on);
            if (fxHolder.activeSelf != on) fxHolder.SetActive(on);
            eyeL.gameObject.SetActive(on); eyeR.gameObject.SetActive(on);
            // Ghosts are only hidden here; Tick decides when they show again.
            if (!on) foreach (GameObject go in ghosts) go.SetActive(false);
        }

        /// <summary>
        /// Eyes, ghosts and the effect holder are separate scene objects, so each is destroyed
        /// explicitly. Nulling root makes Tick and SetVisible return early and stops MorePoses.
        /// </summary>
        public void Destroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (fxHolder != null) UnityEngine.Object.Destroy(fxHolder);
            foreach (GameObject go in ghosts) if (go != null) UnityEngine.Object.Destroy(go);
            if (eyeL != null) UnityEngine.Object.Destroy(eyeL.gameObject);
            if (eyeR != null) UnityEngine.Object.Destroy(eyeR.gameObject);
            foreach (Mesh m in owned) if (m != null) UnityEngine.Object.Destroy(m);
            owned.Clear(); root = null;
        }
    }
}
