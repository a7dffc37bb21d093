/*
 * Runs a shell game: an orb is shown under one of three cups, the cups are shuffled by swaps
 * derived from the shared seed and depth, and the player clicks a cup, sending its slot as a pick.
 * Tick drives a phase machine from Wait through Reveal and Shuffle to Ready and Sent. Apply reacts
 * to a new seed by switching to Result, which lifts the cups and then starts a new round with that
 * seed. slotOf maps each cup to its current slot and is shared by the animation, by Apply and by
 * the pick.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using static SelteRel.ShadowArt;

namespace SelteRel;

internal class CupsPuzzle : ShadowPuzzle
{
    private enum Phase { Wait, Reveal, Lower, Shuffle, Ready, Sent, Result }

    private readonly Transform[] cups = new Transform[3];
    private readonly int[] slotOf = new int[3];
    private Transform orb;
    private Vector3 top, right, toward;
    private Phase phase;
    private float t;
    private int seed, orbCup, swapIndex;
    /// <summary>
    /// Each pair names two slots, not two cups; the cups currently standing in those slots exchange
    /// places.
    /// </summary>
    private (int, int)[] swaps;
    private int resultSlot, pendingSeed;

    protected override void Make()
    {
        top = PuzzleKit.Slab(v, root.transform, out toward, out right);
        var mat = ShadowStyle.Lit(new Color(0.32f, 0.05f, 0.04f), 0.65f);
        for (int i = 0; i < 3; i++)
            cups[i] = PuzzleKit.Primitive(root.transform, PrimitiveType.Cylinder, mat, top, new Vector3(0.13f, 0.08f, 0.13f)).transform;

        var orbMat = ShadowStyle.Lit(new Color(0.8f, 0.7f, 1f), 0.9f, 0f, new Color(1.1f, 0.8f, 1.8f));
        orb = PuzzleKit.Primitive(root.transform, PrimitiveType.Sphere, orbMat, top, Vector3.one * 0.07f).transform;

        NewRound(v.Data.aux);
    }

    /// <summary>
    /// Slot 0 sits 0.28 left of the slab centre, slot 1 on it and slot 2 0.28 to the right.
    /// </summary>
    private Vector3 SlotPos(int slot) => top + right * ((slot - 1) * 0.28f);

    private void NewRound(int s)
    {
        seed = s;
        var (o, sw) = ShadowRules.Cups(seed, v.Data.depth);
        orbCup = o; swaps = sw; swapIndex = 0;
        for (int i = 0; i < 3; i++) slotOf[i] = i;
        phase = Phase.Wait;
        t = 0f;
        Place(0f);
    }

    private void Place(float lift, int liftCup = -1)
    {
        for (int i = 0; i < 3; i++)
            cups[i].position = SlotPos(slotOf[i]) + Vector3.up * (0.08f + (liftCup < 0 || liftCup == i ? lift : 0f));
        // The orb follows its cup's slot, so a lift reveals it wherever that cup has ended up.
        orb.position = SlotPos(slotOf[orbCup]) + Vector3.up * 0.035f;
    }

    // Neuer Seed: die Endlage der Becher wird aus allen Tauschen
    // nachgerechnet und dann aufgedeckt.
    public override void Apply(ShadowData old, ShadowData now)
    {
        // Only a changed seed ends the round; an unchanged one leaves the current phase alone.
        if (now.aux == seed) return;
        // The layout is replayed from the identity through every swap, so the revealed position is
        // the same whether or not the local shuffle animation finished.
        for (int i = 0; i < 3; i++) slotOf[i] = i;
        foreach (var (a, b) in swaps)
        {
            int pa = System.Array.IndexOf(slotOf, a), pb = System.Array.IndexOf(slotOf, b);
            slotOf[pa] = b; slotOf[pb] = a;
        }
        resultSlot = slotOf[orbCup];
        phase = Phase.Result;
        t = 0f;
        pendingSeed = now.aux;
    }

    public override void Tick(bool active)
    {
        if (root == null) return;
        t += Time.deltaTime;

        var player = PlayerAvatar.instance;
        bool near = player != null && (player.transform.position - top).magnitude < 4f &&
                    LookingAt(top, 0.6f, 4f, out _);

        switch (phase)
        {
            case Phase.Wait:
                Place(0f);
                orb.gameObject.SetActive(false);
                // The round starts only when the puzzle is active and the player is within 4 units
                // and looking at the slab, after 0.8 s in Wait.
                if (active && near && t > 0.8f)
                {
                    phase = Phase.Reveal; t = 0f;
                    orb.gameObject.SetActive(true);
                    ShadowStyle.Play(ShadowStyle.Sfx.Click, top, 0.6f);
                }
                break;

            case Phase.Reveal:
                // Only the orb's cup rises, on a sine arc that peaks at 0.18 halfway through the
                // 1.4 s reveal.
                Place(Mathf.Sin(Mathf.Clamp01(t / 1.4f) * Mathf.PI) * 0.18f, orbCup);
                if (t > 1.4f) { phase = Phase.Shuffle; t = 0f; orb.gameObject.SetActive(false); }
                break;

            case Phase.Shuffle:
            {
                // A higher CupsSpeed shortens each swap; for example, a speed of 2 gives 0.21 s
                // per swap.
                float dur = 0.42f / ShadowRules.CupsSpeed(v.Data.depth);
                var (i, j) = swaps[swapIndex];
                int pi = System.Array.IndexOf(slotOf, i), pj = System.Array.IndexOf(slotOf, j);
                float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / dur));
                Place(0f);
                // The two cups slide in opposite directions and bow out to opposite sides along
                // toward by up to 0.12, so they pass without meeting.
                cups[pi].position = Vector3.Lerp(SlotPos(i), SlotPos(j), e) + toward * Mathf.Sin(e * Mathf.PI) * 0.12f + Vector3.up * 0.08f;
                cups[pj].position = Vector3.Lerp(SlotPos(j), SlotPos(i), e) - toward * Mathf.Sin(e * Mathf.PI) * 0.12f + Vector3.up * 0.08f;
                if (t >= dur)
                {
                    // slotOf is committed only when a swap finishes, so the next swap finds its
                    // cups by their new slots.
                    slotOf[pi] = j; slotOf[pj] = i;
                    t = 0f; swapIndex++;
                    Synth.Play(Synth.Click(), top, 0.25f, true, Random.Range(0.9f, 1.2f), 8f);
                    if (swapIndex >= swaps.Length) { phase = Phase.Ready; Place(0f); }
                }
                break;
            }

            case Phase.Ready:
                if (!active || !PuzzleKit.Clicked) break;
                for (int i = 0; i < 3; i++)
                    if (LookingAt(cups[i].position, 0.12f, 3.5f, out _))
                    {
                        phase = Phase.Sent; t = 0f;
                        // The cup's current slot is sent, not the cup index.
                        Send(ShadowObjects.ActPick, slotOf[i]);
                        break;
                    }
                break;

            case Phase.Sent:
                // If no new seed arrives within 2.5 s, the player can pick again.
                if (t > 2.5f) phase = Phase.Ready;
                break;

            case Phase.Result:
                orb.gameObject.SetActive(true);
                // Every cup lifts at once, showing the orb at the slot Apply recomputed, before
                // NewRound loads the pending seed.
                Place(Mathf.Sin(Mathf.Clamp01(t / 1.3f) * Mathf.PI) * 0.18f);
                if (t > 1.3f) NewRound(pendingSeed);
                break;

            case Phase.Lower:
                break;
        }
    }
}
