// Stand-in for UnityEngine's physics: colliders (box, sphere, capsule, mesh) in world space, queries with layer masks
// and triggers, and rigidbodies moved by velocity and gravity with OnCollisionEnter.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }
    /// <summary>
    /// Empty in this stub, so there is no friction or bounciness, and the step below never reads a
    /// collider's material, unlike Unity's physics, which uses both.
    /// </summary>
    public class PhysicsMaterial : Object { }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 normal, point;
        /// <summary>
        /// This stub always returns the collider's transform, whereas Unity returns the attached
        /// rigidbody's transform when the collider has one.
        /// </summary>
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Collider collider;
        public Rigidbody rigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table rather than from the project's layer settings as
        /// in Unity, and blank entries are layers without a name.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Player", "Enemy" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    // A collider's world shape: an oriented box (c, q, h) or a capsule (segment a-b, radius r; a sphere when a == b).
    internal struct Shape
    {
        public bool box, none;
        public Vector3 c, h, a, b;
        public Quaternion q;
        public float r;
        public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape { box = true, c = c, q = q, h = h };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r };
        public Vector3 Closest(Vector3 p)
        {
            if (box)
            {
                Vector3 l = Quaternion.Inverse(q) * (p - c);
                return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            }
            Vector3 s = Physics.OnSegment(a, b, p), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        public float Dist(Vector3 p) => (p - Closest(p)).magnitude;
        public Bounds Aabb()
        {
            if (!box) { var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2 * r); return bb; }
            Vector3 x = q * new Vector3(h.x, 0, 0), y = q * new Vector3(0, h.y, 0), z = q * new Vector3(0, 0, h.z);
            return new Bounds(c, 2 * new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)));
        }
        // Sweeps a sphere of radius rad (0 = ray) along unit dir d from o.
        public bool Cast(Vector3 o, Vector3 d, float max, float rad, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0; point = normal = default;
            if (none) return false;
            if (!box)
            {
                float rr = r + rad;
                if ((o - Physics.OnSegment(a, b, o)).magnitude <= rr)
                {
                    if (rad <= 0) return false;
                    point = Closest(o); normal = -d; return true;
                }
                if (!Physics.RayCapsule(o, d, a, b, rr, out t) || t > max) return false;
                Vector3 p = o + d * t;
                normal = (p - Physics.OnSegment(a, b, p)).normalized;
                point = p - normal * rad;
                return true;
            }
            if (rad <= 0)
            {
                Quaternion iq = Quaternion.Inverse(q);
                Vector3 lo = iq * (o - c), ld = iq * d;
                float near = float.NegativeInfinity, far = float.PositiveInfinity; int ax = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > h[i]) return false; continue; }
                    float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; ax = i; }
                    far = Math.Min(far, t2);
                }
                if (near > far || near < 0 || near > max) return false;
                t = near; point = o + d * t;
                var n = Vector3.zero; n[ax] = ld[ax] > 0 ? -1 : 1;
                normal = q * n;
                return true;
            }
            // Sphere cast against a box: sphere tracing on the distance to the box.
            for (int i = 0; i < 400 && t <= max; i++)
            {
                Vector3 p = o + d * t, cp = Closest(p);
                float dist = (p - cp).magnitude - rad;
                if (dist < 1e-4f)
                {
                    point = cp; normal = (p - cp).sqrMagnitude > 1e-12f ? (p - cp).normalized : -d;
                    return true;
                }
                t += Math.Max(dist, 0.002f);
            }
            return false;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal abstract Shape World();
        Shape cache; int cacheVer = -1;
        internal Shape Shp() { if (cacheVer != Transform.version) { cache = World(); cacheVer = Transform.version; } return cache; }
        internal static void Changed() => Transform.version++;
        public virtual Bounds bounds { get { var s = Shp(); return s.none ? new Bounds(transform.position, Vector3.zero) : s.Aabb(); } }
        public Vector3 ClosestPoint(Vector3 position) { var s = Shp(); return s.none ? position : s.Closest(position); }
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, float rad, out RaycastHit hit)
        {
            hit = default;
            if (!Shp().Cast(o, d, max, rad, out float t, out Vector3 p, out Vector3 n)) return false;
            hit = new RaycastHit { collider = this, distance = t, point = p, normal = n };
            return true;
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return enabled && Cast(ray.origin, ray.direction, maxDistance, 0f, out hitInfo); }
        internal static float MaxAbs(float x, float y) => Math.Max(Math.Abs(x), Math.Abs(y));
    }

    public class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;
        public Vector3 center { get => c; set { c = value; Changed(); } }
        public Vector3 size { get => s; set { s = value; Changed(); } }
        internal override Shape World()
        {
            var s = Vector3.Scale(size * 0.5f, transform.lossyScale);
            return Shape.Box(transform.TransformPoint(center), transform.rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 c; float r = 0.5f;
        public Vector3 center { get => c; set { c = value; Changed(); } }
        public float radius { get => r; set { r = value; Changed(); } }
        internal override Shape World()
        {
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
            return Shape.Capsule(c, c, radius * MaxAbs(s.x, MaxAbs(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 c; float r = 0.5f, h = 2f; int dir = 1;
        public Vector3 center { get => c; set { c = value; Changed(); } }
        public float radius { get => r; set { r = value; Changed(); } }
        public float height { get => h; set { h = value; Changed(); } }
        public int direction { get => dir; set { dir = value; Changed(); } }
        internal override Shape World()
        {
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center), ax = Vector3.zero;
            ax[direction] = 1;
            float rs = direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            float r = radius * rs, half = Math.Max(0, height * 0.5f * Math.Abs(s[direction]) - r);
            Vector3 w = transform.rotation * ax * half;
            return Shape.Capsule(c - w, c + w, r);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m;
        public Mesh sharedMesh { get => m; set { m = value; Changed(); } }
        /// <summary>
        /// Neither convex nor cookingOptions changes anything in this stub: overlaps and sphere
        /// casts always use the mesh's bounding box and rays the triangles, while Unity collides a
        /// convex mesh as its hull.
        /// </summary>
        public bool convex;
        public MeshColliderCookingOptions cookingOptions;
        Vector3[] Verts() { var v = sharedMesh?.vertices; return v == null || v.Length == 0 ? null : v; }
        // Overlaps and sphere casts use the mesh's local bounding box; rays hit the triangles.
        internal override Shape World()
        {
            var v = Verts();
            if (v == null) return new Shape { none = true };
            var lb = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) lb.Encapsulate(p);
            var s = Vector3.Scale(lb.extents, transform.lossyScale);
            return Shape.Box(transform.TransformPoint(lb.center), transform.rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
        public override Bounds bounds
        {
            get
            {
                var v = Verts();
                if (v == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(v[0]), Vector3.zero);
                foreach (var p in v) b.Encapsulate(m.MultiplyPoint3x4(p));
                return b;
            }
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float rad, out RaycastHit hit)
        {
            hit = default;
            if (rad > 0) return base.Cast(o, d, max, rad, out hit);
            var v = Verts(); var tri = sharedMesh?.triangles;
            if (v == null || tri == null) return false;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 lo = w2l.MultiplyPoint3x4(o), ld = w2l.MultiplyVector(d);
            float best = max; int bi = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, pv = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 tv = lo - a;
                float u = Vector3.Dot(tv, pv) / det;
                if (u < 0 || u > 1) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float vv = Vector3.Dot(ld, qv) / det, t = Vector3.Dot(e2, qv) / det;
                if (vv < 0 || u + vv > 1 || t < 0 || t > best) continue;
                best = t; bi = i;
            }
            if (bi < 0) return false;
            Vector3 ln = Vector3.Cross(v[tri[bi + 1]] - v[tri[bi]], v[tri[bi + 2]] - v[tri[bi]]);
            Vector3 n = new Vector3(Vector3.Dot(w2l.c0, ln), Vector3.Dot(w2l.c1, ln), Vector3.Dot(w2l.c2, ln)).normalized;
            if (Vector3.Dot(n, d) > 0) n = -n;
            hit = new RaycastHit { collider = this, distance = best, point = o + d * best, normal = n };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        internal HashSet<Collider> contacts = new HashSet<Collider>();
        internal bool sleeping; internal int still; internal Vector3 sleepAt;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        Vector3 Dv(Vector3 f, ForceMode m) => m switch
        {
            ForceMode.Force => f * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            ForceMode.Impulse => f / mass,
            _ => f
        };
        /// <summary>
        /// Unity applies added forces at the next physics step, but this stub changes
        /// linearVelocity at once, so reading it right after the call already shows the change.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Dv(force, mode); }
        /// <summary>
        /// Torque is turned into angular velocity through mass alone here, while Unity scales it by
        /// the body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Dv(torque, mode); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.position, force), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);
        public void WakeUp() => sleeping = false;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void SyncTransforms() => Transform.version++;
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        static IEnumerable<Collider> Cands(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in EngineLoop.cols.ToArray())
                if (!c.destroyed && c.enabled && (mask & (1 << c.go.layer)) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore)
                    && c.go.activeInHierarchy && !c.go.IsAsset)
                    yield return c;
        }
        static List<RaycastHit> Casts(Vector3 o, Vector3 d, float max, float rad, int mask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>();
            if (d.sqrMagnitude < 1e-12f) return l;
            d = d.normalized;
            foreach (var c in Cands(mask, q)) if (c.Cast(o, d, max, rad, out var h)) l.Add(h);
            return l;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = Casts(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = l.OrderBy(h => h.distance).FirstOrDefault();
            return l.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Casts(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Casts(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cands(layerMask, queryTriggerInteraction).Where(c => { var s = c.Shp(); return !s.none && SegMin(point0, point1, s.Dist) <= radius; }).ToArray();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var me = Shape.Box(center, orientation, halfExtents);
            foreach (var c in Cands(layerMask, queryTriggerInteraction))
            {
                var s = c.Shp();
                if (s.none) continue;
                if (s.box ? BoxesOverlap(me, s) : SegMin(s.a, s.b, me.Dist) <= s.r) return true;
            }
            return false;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        // Smallest value of a convex distance function along a segment (ternary search).
        static float SegMin(Vector3 a, Vector3 b, Func<Vector3, float> f)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return f(a);
            float lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (f(a + (b - a) * m1) < f(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return Math.Min(f(a + (b - a) * lo), Math.Min(f(a), f(b)));
        }
        static bool BoxesOverlap(Shape x, Shape y)
        {
            Vector3[] ax = { x.q * Vector3.right, x.q * Vector3.up, x.q * Vector3.forward }, bx = { y.q * Vector3.right, y.q * Vector3.up, y.q * Vector3.forward };
            var axes = new List<Vector3>(ax.Concat(bx));
            foreach (var u in ax) foreach (var v in bx) { var c = Vector3.Cross(u, v); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            Vector3 d = y.c - x.c;
            foreach (var l in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += x.h[i] * Math.Abs(Vector3.Dot(ax[i], l)); rb += y.h[i] * Math.Abs(Vector3.Dot(bx[i], l)); }
                if (Math.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
            }
            return true;
        }
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            float best = float.MaxValue;
            foreach (var c in new[] { a, b })
            {
                Vector3 oc = o - c; float B = Vector3.Dot(oc, d), C = oc.sqrMagnitude - r * r, h = B * B - C;
                if (h >= 0) { float s = -B - (float)Math.Sqrt(h); if (s >= 0 && s < best) best = s; }
            }
            Vector3 ba = b - a, oa = o - a; float L2 = ba.sqrMagnitude;
            if (L2 > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), A = L2 - bard * bard;
                if (A > 1e-12f)
                {
                    float B = L2 * Vector3.Dot(oa, d) - baoa * bard, C = L2 * oa.sqrMagnitude - baoa * baoa - r * r * L2, h = B * B - A * C;
                    if (h >= 0)
                    {
                        float s = (-B - (float)Math.Sqrt(h)) / A, y = baoa + s * bard;
                        if (s >= 0 && y > 0 && y < L2 && s < best) best = s;
                    }
                }
            }
            t = best;
            return best < float.MaxValue;
        }

        // One fixed step: gravity and velocity; a body is swept as a sphere inside its colliders' bounds and stops at
        // the first solid collider, raising OnCollisionEnter on both sides when the contact is new.
        internal static void Step(float dt)
        {
            foreach (var rb in EngineLoop.bodies.ToArray())
            {
                if (rb.destroyed || rb.isKinematic || !rb.go.activeInHierarchy || rb.go.IsAsset) continue;
                // A resting body sleeps until it is pushed, moved or loses what it rests on.
                if (rb.sleeping && rb.linearVelocity == Vector3.zero && rb.angularVelocity == Vector3.zero && rb.transform.position == rb.sleepAt
                    && rb.contacts.All(c => c && c.enabled && c.go.activeInHierarchy)) continue;
                rb.sleeping = false;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 1e-12f) rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.transform.rotation;
                var own = rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == rb).ToList();
                Vector3 move = rb.linearVelocity * dt;
                var touched = new HashSet<Collider>();
                if (own.Count > 0 && move.sqrMagnitude > 1e-14f)
                {
                    Bounds b = own[0].bounds;
                    foreach (var c in own) b.Encapsulate(c.bounds);
                    // Only one sphere, as wide as the smallest extent of the body's combined
                    // bounds, is swept, so a long or flat body can pass into geometry along its
                    // wider sides, where Unity tests the actual collider shapes.
                    float rad = Math.Max(0.01f, Math.Min(b.extents.x, Math.Min(b.extents.y, b.extents.z)));
                    Vector3 dir = move.normalized, from = b.center;
                    RaycastHit best = default; bool any = false;
                    foreach (var k in Cands(AllLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (own.Contains(k) || k.attachedRigidbody == rb || own.Any(c => ignored.Contains((c, k)))) continue;
                        if (!k.Cast(from, dir, move.magnitude, rad, out var h)) continue;
                        if (h.distance == 0 && ((from - h.point).sqrMagnitude < 1e-10f || Vector3.Dot(from - h.point, dir) >= 0)) continue;
                        if (!any || h.distance < best.distance) { best = h; any = true; }
                    }
                    if (any)
                    {
                        var k = best.collider;
                        move = dir * Math.Max(0, best.distance - 0.001f);
                        touched.Add(k);
                        var other = k.attachedRigidbody;
                        Vector3 rv = rb.linearVelocity - (other != null ? other.linearVelocity : Vector3.zero);
                        // Only OnCollisionEnter is sent here, and this stub raises no
                        // OnCollisionStay, OnCollisionExit or trigger messages, all of which Unity
                        // sends.
                        if (!rb.contacts.Contains(k))
                        {
                            EngineLoop.Send(rb.go, "OnCollisionEnter", new Collision { relativeVelocity = rv, collider = k, rigidbody = other });
                            // The reply names own[0] as the collider even when another of this
                            // body's colliders made the contact, while Unity reports the collider
                            // that actually touched.
                            var back = new Collision { relativeVelocity = rv, collider = own[0], rigidbody = rb };
                            EngineLoop.Send(k.go, "OnCollisionEnter", back);
                            if (other != null && other.go != k.go) EngineLoop.Send(other.go, "OnCollisionEnter", back);
                        }
                        // Only this body's velocity changes: the part along the hit normal is
                        // removed with no bounciness applied, and the body that was hit is not
                        // pushed, unlike Unity's two-sided contact response.
                        Vector3 n = best.normal; float into = Vector3.Dot(rb.linearVelocity, n);
                        if (into < 0) rb.linearVelocity -= n * into;
                        // A fixed damping of 4 per second stands in for Unity's material-based
                        // friction on every contact step; at dt 0.02 both velocities are scaled by
                        // 1 - 0.08 = 0.92.
                        rb.linearVelocity *= 1f - Math.Min(1f, 4f * dt);
                        rb.angularVelocity *= 1f - Math.Min(1f, 4f * dt);
                    }
                }
                rb.transform.position += move;
                rb.contacts = touched;
                // A body falls asleep after 21 still contact steps in a row, using fixed limits of
                // speed 0.05 and angular speed 0.1 (the squares 0.0025 and 0.01), where Unity
                // compares kinetic energy with sleepThreshold.
                if (touched.Count == 0 || rb.linearVelocity.sqrMagnitude > 0.0025f || rb.angularVelocity.sqrMagnitude > 0.01f) rb.still = 0;
                else if (++rb.still > 20) { rb.sleeping = true; rb.linearVelocity = rb.angularVelocity = Vector3.zero; rb.sleepAt = rb.transform.position; }
            }
        }
    }
}
