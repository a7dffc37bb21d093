// Stand-in for UnityEngine's Transform (position/rotation/scale hierarchy with world and local maths, no rendering).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform par;
        internal List<Transform> kids = new List<Transform>();
        // Bumped by every change of any transform; colliders cache their world shape against it.
        internal static int version;
        public Transform() { }

        public Vector3 localPosition { get => lp; set { lp = value; version++; } }
        public Quaternion localRotation { get => lr; set { lr = value.normalized; version++; } }
        public Vector3 localScale { get => ls; set { ls = value; version++; } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Transform parent { get => par; set => SetParent(value, true); }
        public Transform root => par == null ? this : par.root;
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => par == null ? lp : par.TransformPoint(lp);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// World scale is the per-axis product of local scales up the parent chain, ignoring
        /// rotation. Unity's lossyScale works from the full world matrix, so under a rotated,
        /// non-uniformly scaled parent the two can disagree.
        /// </summary>
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => par == null ? Matrix4x4.TRS(lp, lr, ls) : par.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = lp + lr * Vector3.Scale(ls, p);
            return par == null ? w : par.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            p = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(p.x / ls.x, p.y / ls.y, p.z / ls.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par)) return;
            version++;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            par?.kids.Remove(this);
            par = p;
            p?.kids.Add(this);
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            Vector3 s = par == null ? Vector3.one : par.lossyScale;
            localScale = new Vector3(ws.x / s.x, ws.y / s.y, ws.z / s.z);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.par) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var k in t.kids) if (k.go._name == part) { next = k; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        /// <summary>
        /// With no parent this method does nothing and GetSiblingIndex below gives 0; in Unity both
        /// work on the order of the scene's root objects. So moving or counting top-level objects
        /// here neither changes nor shows their order among other roots.
        /// </summary>
        public void SetAsLastSibling() { if (par != null) { par.kids.Remove(this); par.kids.Add(this); } }
        public void SetAsFirstSibling() { if (par != null) { par.kids.Remove(this); par.kids.Insert(0, this); } }
        public int GetSiblingIndex() => par == null ? 0 : par.kids.IndexOf(this);
    }
}
