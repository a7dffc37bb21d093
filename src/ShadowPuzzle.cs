using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

// Grundform der Schatten-Rätsel: ShadowView baut sie im dunklen Raum, treibt sie jedes Bild an
// und reicht die Host-Stände weiter. Alles hängt unter root, Lagen in Weltkoordinaten.
internal abstract class ShadowPuzzle
{
    protected ShadowView v;
    protected GameObject root;

    public void Build(ShadowView view, Transform parent)
    {
        v = view;
        root = new GameObject(GetType().Name);
        root.transform.SetParent(parent, false);
        // Ein fehlgeschlagener Aufbau lässt den leeren Raum stehen, statt jedes Bild neu zu werfen
        try { Make(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[SelteRel][SCHATTEN] #{v.Data.id} Rätselaufbau fehlgeschlagen: {e}"); }
    }

    public void SetVisible(bool on)
    {
        if (root != null && root.activeSelf != on) root.SetActive(on);
    }

    public void Destroy()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }

    protected abstract void Make();
    public abstract void Tick(bool active);
    public virtual void Apply(ShadowData old, ShadowData now) { }
    // Höhe des Schilds über der Oberkante des Gegenstands
    public virtual float ScreenLift => 0.45f;

    // Quad ohne Collider und Schatten; die Vorderseite zeigt nach -Z
    protected GameObject Quad(string name, Material mat, Vector3 pos, Quaternion rot, float size)
    {
        var g = PuzzleKit.Primitive(root.transform, PrimitiveType.Quad, mat, pos, Vector3.one * size);
        g.name = name;
        g.transform.rotation = rot;
        var r = g.GetComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return g;
    }

    // Zug an den Host, mit dem Stempel des zuletzt gesehenen Stands
    protected void Send(int act, int arg)
    {
        if (ShadowObjects.Instance != null) ShadowObjects.Instance.SendAction(v.Data.id, act, arg, ShadowObjects.Stamp(v.Data));
    }

    private static Texture2D disc;
    protected static Texture2D Disc => disc != null ? disc : disc = Paint(128, (u, w, r) => new Color(1, 1, 1, Mathf.Clamp01((0.97f - r) * 40f)));

    // Blickstrahl trifft eine Kugel um p; d ist die Entfernung längs des Strahls
    protected static bool LookingAt(Vector3 p, float radius, float reach, out float d)
    {
        d = float.MaxValue;
        var cam = Camera.main;
        if (cam == null) return false;
        Vector3 f = cam.transform.forward, to = p - cam.transform.position;
        float along = Vector3.Dot(to, f);
        if (along <= 0f || along > reach || (to - f * along).magnitude > radius) return false;
        d = along;
        return true;
    }

    // kein Chat, kein Menü offen
    protected static bool InputFree => Poltergeist.InputFree();

    // Mikrofonpegel des eigenen Spielers
    protected static float Loudness() =>
        Acc.Get<float>(Acc.Get<PlayerVoiceChat>(PlayerAvatar.instance, "voiceChat", null), "clipLoudness", 0f);

    protected static bool Holding()
    {
        var g = PhysGrabber.instance;
        return g != null && (g.grabbed || Acc.Get<PhysGrabObject>(g, "grabbedPhysGrabObject", null) != null);
    }

    // px(u, v, r) mit u, v aus [-1,1] und r = Abstand zur Mitte
    protected static Texture2D Paint(int size, Func<float, float, float, Color> px) =>
        PuzzleKit.PaintRect(size, size, (u, w) => px(u, w, new Vector2(u, w).magnitude));

    protected static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len = ab.sqrMagnitude;
        if (len <= 0f) return (p - a).magnitude;
        return (p - (a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / len))).magnitude;
    }
}
