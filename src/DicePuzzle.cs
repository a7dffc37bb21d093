/*
 * Shows two dice and a row of markers for the throws left; a click on either die sends a pick, and
 * the shared aux value, read as two digits, decides which faces end up on top. Apply tints the
 * markers and, when progress rises, chooses random rest positions and orientations and starts a
 * roll. Tick plays that roll as a bouncing, spinning move and ignores clicks until it ends. Apply
 * writes restPos, restRot, startPos and spin and Tick reads them, and roll of -1 means no roll is
 * running.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using static SelteRel.ShadowArt;

namespace SelteRel;

// Zwei Wuerfel; die Augen auf der Oberseite zeigen den Wurf.
// Angezeigt wird zweistellig: links Zehner, rechts Einer.
internal class DicePuzzle : ShadowPuzzle
{
    private const float Size = 0.09f;
    private const float RollTime = 1.4f;
    /// <summary>
    /// Faces[f] is the outward normal of the face with f pips, so a pip count indexes it directly
    /// with index 0 unused; opposite faces sum to seven, with 1 up and 6 down.
    /// </summary>
    private static readonly Vector3[] Faces =
    {
        Vector3.zero, Vector3.up, Vector3.forward, Vector3.right, Vector3.left, Vector3.back, Vector3.down,
    };
    private Vector3 top, right, toward;

    private readonly Transform[] dice = new Transform[2];
    private Material[] dots = new Material[0];
    private float waitUntil;

    private readonly Vector3[] restPos = new Vector3[2], startPos = new Vector3[2];
    private readonly Quaternion[] restRot = new Quaternion[2], spin = new Quaternion[2];
    private float roll = -1f;
    private int lastBounce;

    protected override void Make()
    {
        top = PuzzleKit.Slab(v, root.transform, out toward, out right);
        var body = ShadowStyle.Lit(new Color(0.06f, 0.04f, 0.08f), 0.7f);

        for (int d = 0; d < 2; d++)
        {
            var die = new GameObject("Wuerfel" + d).transform;
            die.SetParent(root.transform, false);
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube only serves as the visible body, so its collider is removed.
            Object.DestroyImmediate(cube.GetComponent<Collider>());
            cube.GetComponent<MeshRenderer>().sharedMaterial = body;
            cube.transform.SetParent(die, false);
            cube.transform.localScale = Vector3.one * Size;

            // Jede Seite traegt eine Augenanzahl; Zuschauer liest oben ab.
            for (int f = 1; f <= 6; f++)
            {
                var n = Faces[f];
                var m = SpriteMat(PuzzleKit.DieFace(f), new Color(1.4f, 1f, 2f));
                var q = Quad("Seite" + f, m, Vector3.zero, Quaternion.identity, 0.081f);
                q.transform.SetParent(die, false);
                // Each face quad sits 0.001 outside the cube's surface so it draws over the cube.
                q.transform.localPosition = n * (Size * 0.5f + 0.001f);
                // For the top and bottom faces the normal is vertical, so forward replaces up as
                // the up hint, which would otherwise be parallel to the look direction.
                q.transform.localRotation = Quaternion.LookRotation(-n, Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up);
            }
            dice[d] = die;
            // The first resting layout is fixed: 0.12 to each side, with the second die turned 37
            // degrees.
            restPos[d] = top + right * (d == 0 ? -0.12f : 0.12f) + Vector3.up * (Size * 0.5f);
            restRot[d] = Quaternion.Euler(0f, d * 37f, 0f);
            die.SetPositionAndRotation(restPos[d], restRot[d]);
        }

        dots = new Material[ShadowRules.DiceThrows(v.Data.depth)];
        for (int i = 0; i < dots.Length; i++)
        {
            dots[i] = Vfx.Additive(Vfx.Dot);
            Quad("Wurf" + i, dots[i], top + Vector3.up * 0.005f + right * ((i - (dots.Length - 1) * 0.5f) * 0.08f) + toward * 0.17f,
                Quaternion.Euler(90f, 0f, 0f), 0.06f);
        }
        // Calling Apply with equal old and new data only tints the markers and starts no roll.
        Apply(v.Data, v.Data);
    }

    public override void Apply(ShadowData old, ShadowData now)
    {
        for (int i = 0; i < dots.Length; i++)
            Vfx.Tint(dots[i], i < dots.Length - now.progress ? new Color(1.2f, 0.8f, 2f) : new Color(0.15f, 0.06f, 0.25f));

        if (now.progress > old.progress && now.aux > 0)
        {
            // Neue Ruhelage je Wuerfel, mit der gewuerfelten Zahl oben;
            // liegen beide zu nah, wird der zweite zur Seite geschoben.
            var (tens, ones) = (now.aux / 10, now.aux % 10);
            for (int d = 0; d < 2; d++)
            {
                startPos[d] = dice[d].position;
                restPos[d] = top + right * Random.Range(-0.30f, 0.30f) + toward * Random.Range(-0.12f, 0.12f) + Vector3.up * (Size * 0.5f);
                if (d == 1 && (restPos[1] - restPos[0]).magnitude < Size * 1.6f)
                    restPos[1] = restPos[0] + right * Size * 1.8f * (Vector3.Dot(restPos[0] - top, right) > 0f ? -1f : 1f);
                restRot[d] = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) *
                             Quaternion.FromToRotation(Faces[Mathf.Clamp(d == 0 ? tens : ones, 1, 6)], Vector3.up);
                spin[d] = Random.rotation;
            }
            roll = 0f;
            lastBounce = 0;
        }
    }

    public override void Tick(bool active)
    {
        if (root == null) return;

        // Die Rolle: abklingende Spruenge, bei jedem Aufschlag ein Klick.
        if (roll >= 0f)
        {
            roll += Time.deltaTime;
            float u = Mathf.Clamp01(roll / RollTime);
            // The height is |sin(2.5πu)| shrinking with (1 - u), so the dice touch the slab at u =
            // 0.4 and u = 0.8 and come to rest at u = 1.
            float bounce = Mathf.Abs(Mathf.Sin(u * Mathf.PI * 2.5f)) * (1f - u) * 0.3f;
            // floor(2.5u) steps up at u = 0.4 and u = 0.8, so a click sounds at each landing, two
            // per roll.
            int bounces = Mathf.FloorToInt(u * 2.5f);
            if (bounces > lastBounce) { lastBounce = bounces; Synth.Play(Synth.Click(), top, 0.35f, true, Random.Range(0.8f, 1.1f), 8f); }
            for (int d = 0; d < 2; d++)
            {
                dice[d].position = Vector3.Lerp(startPos[d], restPos[d], Mathf.SmoothStep(0f, 1f, u)) + Vector3.up * bounce;
                float align = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.55f) / 0.45f));
                // Each die spins 720 degrees about a random axis, slowing to a stop, and from u =
                // 0.55 it is blended into its rest rotation so it settles on the chosen face.
                var free = Quaternion.AngleAxis(720f * (1f - u), spin[d] * Vector3.right) * restRot[d];
                dice[d].rotation = Quaternion.Slerp(free, restRot[d], align);
            }
            if (roll >= RollTime) roll = -1f;
            return;
        }

        if (!active || Time.time < waitUntil || !PuzzleKit.Clicked) return;
        if (!LookingAt(dice[0].position, 0.11f, 3.5f, out _) &&
            !LookingAt(dice[1].position, 0.11f, 3.5f, out _)) return;
        // Further clicks are ignored for 2.2 s, longer than the 1.4 s roll.
        waitUntil = Time.time + 2.2f;
        Send(ShadowObjects.ActPick, 0);
    }
}
