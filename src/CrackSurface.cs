/*
 * A flat rectangle in space, given by anchor o and axes r, u and n, that converts, tests and
 * samples 2D points lying on it.
 */
using System;
using UnityEngine;

namespace SelteRel
{
    internal struct CrackSurface
    {
        public Vector3 o, r, u, n;          // Anker, rechts, oben, Normale
        public Vector2 min, max;
        public Rect hole;
        public bool hasHole;

        public Vector3 At(Vector2 p, float lift) => o + r * p.x + u * p.y + n * lift;

        public bool Inside(Vector2 p)
            => p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && !(hasHole && hole.Contains(p));

        /// <summary>
        /// Each coordinate is drawn uniformly between min+0.3 and max-0.3. Unlike Inside, this does
        /// not consider the hole.
        /// </summary>
        public Vector2 Random(System.Random rng)
            => new Vector2(Mathf.Lerp(min.x + 0.3f, max.x - 0.3f, (float)rng.NextDouble()),
                           Mathf.Lerp(min.y + 0.3f, max.y - 0.3f, (float)rng.NextDouble()));
    }
}
