/*
 * Shows a card and two arrow buttons; clicking the up arrow sends 0 and the down arrow sends 1 as
 * a pick. Apply lights one marker per step of progress, and when aux names a different card it
 * starts a flip. Tick plays the flip, swapping the picture at its midpoint and laying the old card
 * beside the new one, and blocks clicks while the flip runs. shown and prevValue carry the card
 * values from Apply to Tick.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using static SelteRel.ShadowArt;

namespace SelteRel;

internal class HiLoPuzzle : ShadowPuzzle
{
    private Transform card, prev, upBtn, downBtn;
    private Material cardMat, prevMat, upMat, downMat;
    private int shown, prevValue;
    private float waitUntil, upFlash, downFlash, flip = 1f;
    private Material[] dots = new Material[0];

    protected override void Make()
    {
        var slab = PuzzleKit.Slab(v, root.transform, out var toward, out var right);
        var rot = Quaternion.LookRotation(-toward);          // die Karte steht aufrecht, dem Betrachter zugewandt

        // The first card is taken straight from aux, so Apply flips only on later changes.
        shown = v.Data.aux;
        cardMat = SpriteMat(PuzzleKit.Card(shown), Color.white);
        card = Quad("Karte", cardMat, slab + Vector3.up * 0.26f, rot, 1f).transform;
        card.localScale = new Vector3(0.30f, 0.42f, 1f);

        // Die alte Karte liegt halb durchsichtig daneben.
        prevMat = SpriteMat(PuzzleKit.Card(1), new Color(1f, 1f, 1f, 0.45f));
        // It starts with a placeholder picture and hidden; the first flip gives it the old card.
        prev = Quad("Ablage", prevMat, slab + Vector3.up * 0.12f + right * 0.36f - toward * 0.05f,
            rot * Quaternion.Euler(0f, 0f, -12f), 1f).transform;
        prev.localScale = new Vector3(0.15f, 0.21f, 1f);
        prev.gameObject.SetActive(false);

        upMat = SpriteMat(PuzzleKit.Arrow(true), new Color(0.6f, 1.2f, 0.7f));
        downMat = SpriteMat(PuzzleKit.Arrow(false), new Color(1.3f, 0.5f, 0.5f));
        upBtn = Quad("Hoeher", upMat, slab + Vector3.up * 0.30f - right * 0.30f, rot, 0.14f).transform;
        downBtn = Quad("Tiefer", downMat, slab + Vector3.up * 0.16f - right * 0.30f, rot, 0.14f).transform;

        // Die Punkte unter der Karte zeigen die Laufende.
        dots = new Material[ShadowRules.HiLoStreak(v.Data.depth)];
        for (int i = 0; i < dots.Length; i++)
        {
            dots[i] = Vfx.Additive(Vfx.Dot);
            Quad("Folge" + i, dots[i], slab + Vector3.up * 0.02f + right * ((i - (dots.Length - 1) * 0.5f) * 0.08f) + toward * 0.15f,
                Quaternion.Euler(90f, 0f, 0f), 0.06f);
        }
        Apply(v.Data, v.Data);
    }

    public override void Apply(ShadowData old, ShadowData now)
    {
        for (int i = 0; i < dots.Length; i++)
            Vfx.Tint(dots[i], i < now.progress ? new Color(1.2f, 0.8f, 2f) : new Color(0.15f, 0.06f, 0.25f));

        if (now.aux != shown)
        {
            prevValue = shown;
            shown = now.aux;
            // Resetting flip to 0 starts a 0.4 s flip in Tick.
            flip = 0f;
            ShadowStyle.Play(ShadowStyle.Sfx.Click, card.position, 0.6f);
        }
    }

    public override void Tick(bool active)
    {
        if (root == null) return;

        // Die Karte klappt um; in der Mitte wechselt das Bild.
        if (flip < 1f)
        {
            flip = Mathf.Min(1f, flip + Time.deltaTime / 0.4f);
            // At flip 0.5 the card is edge-on, since cos(π/2) is 0, so the picture change is not
            // seen; the old value moves to the side card at the same moment.
            if (flip >= 0.5f && cardMat.mainTexture != PuzzleKit.Card(shown))
            {
                cardMat.mainTexture = PuzzleKit.Card(shown);
                prevMat.mainTexture = PuzzleKit.Card(prevValue);
                prev.gameObject.SetActive(true);
            }
            card.localScale = new Vector3(0.30f * Mathf.Abs(Mathf.Cos(flip * Mathf.PI)), 0.42f, 1f);
        }

        // Button flashes fade at 3 per second and enlarge a pressed arrow by up to 30 percent.
        upFlash = Mathf.MoveTowards(upFlash, 0f, Time.deltaTime * 3f);
        downFlash = Mathf.MoveTowards(downFlash, 0f, Time.deltaTime * 3f);
        upBtn.localScale = Vector3.one * 0.14f * (1f + 0.3f * upFlash);
        downBtn.localScale = Vector3.one * 0.14f * (1f + 0.3f * downFlash);

        // Clicks wait for the flip to end and for 1 s after each pick.
        if (!active || flip < 1f || Time.time < waitUntil || !PuzzleKit.Clicked) return;
        // If both arrows are in view, the up arrow wins.
        int hit =
            LookingAt(upBtn.position, 0.08f, 3.5f, out _) ? 0 :
            LookingAt(downBtn.position, 0.08f, 3.5f, out _) ? 1 : -1;
        if (hit < 0) return;

        if (hit == 0) upFlash = 1f; else downFlash = 1f;
        waitUntil = Time.time + 1.0f;
        Send(ShadowObjects.ActPick, hit);
    }
}
