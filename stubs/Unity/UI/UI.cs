// Stand-in for UnityEngine's RectTransform, Canvas and UnityEngine.UI (Graphic, Image, RawImage, Shadow): layout maths kept, nothing drawn.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100f, 100f);
        static Vector2 M(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        RectTransform P => parent as RectTransform;
        /// <summary>
        /// Unity's RectTransform has no such member; it gives this value as rect.size, which is
        /// sizeDelta plus the anchor span times the parent's size.
        /// </summary>
        public Vector2 size => P == null ? sizeDelta : sizeDelta + M(anchorMax - anchorMin, P.size);
        // Where the anchors put the pivot, in the parent's local space.
        Vector2 Ref => P == null ? Vector2.zero : M(anchorMin + M(anchorMax - anchorMin, pivot) - P.pivot, P.size);
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - Ref;
            set { Vector2 r = Ref; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - M(sizeDelta, pivot);
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + M(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + M(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + M(sizeDelta, pivot); }
        }
        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] c)
        {
            // This stub does not check the array, so a null array or one shorter than four throws,
            // where Unity logs an error and returns without writing.
            Vector2 s = size, lo = -M(pivot, s);
            c[0] = TransformPoint(lo); c[1] = TransformPoint(new Vector2(lo.x, lo.y + s.y));
            c[2] = TransformPoint(lo + s); c[3] = TransformPoint(new Vector2(lo.x + s.x, lo.y));
        }
        // Swaps an object's plain Transform for a RectTransform in place (UI components need one).
        internal static RectTransform On(GameObject g)
        {
            if (g.tr is RectTransform r) return r;
            var o = g.tr; var n = new RectTransform { go = g, lp = o.lp, lr = o.lr, ls = o.ls, par = o.par, kids = o.kids };
            foreach (var k in n.kids) k.par = n;
            if (o.par != null) o.par.kids[o.par.kids.IndexOf(o)] = n;
            g.tr = n; g.comps[g.comps.IndexOf(o)] = n; o.destroyed = true; version++;
            return n;
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get { Canvas r = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) r = c; } return r; }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        internal override void Added() => RectTransform.On(gameObject);
    }

    public class Image : Graphic { public Sprite sprite; public bool preserveAspect; }
    public class RawImage : Graphic { public Texture texture; }
    public class Shadow : MonoBehaviour { public Color effectColor = new Color(0f, 0f, 0f, 0.5f); public Vector2 effectDistance = new Vector2(1f, -1f); }
}
