/*
 * Holds the per-depth tuning numbers for the shadow puzzles, the labels and progress texts for
 * each method, and seeded generators for the candle and cup sequences. Every depth-based value
 * passes through ClampDepth, so depths outside 0 to 3 act like the nearest end. CandleSequence and
 * Cups build their own System.Random from the seed, so the same seed and depth give the same
 * sequence on each call, and CupsFinal replays Cups to find the end position.
 */
using System;
using UnityEngine;

namespace SelteRel
{
    internal static class ShadowRules
    {
        public const int CallFull = 1000;
        public const float CallDecay = 110f;
        public const int Candles = 5;

        /// <summary>
        /// Depth -2 acts as 0 and depth 7 as 3.
        /// </summary>
        private static int ClampDepth(int depth) => Mathf.Clamp(depth, 0, 3);

        /// <summary>
        /// Depth 0 gives 1000, depth 1 gives 1400, and depth 3 gives 2200.
        /// </summary>
        public static int CallFullFor(int depth) => Mathf.RoundToInt(CallFull * (1f + 0.4f * ClampDepth(depth)));
        public static int EyesReal(int depth) => 5 + ClampDepth(depth);
        public static int EyesFake(int depth) => 3 + ClampDepth(depth);
        public static int CandleLength(int depth) => 4 + ClampDepth(depth);
        /// <summary>
        /// Integer division: depths 0 and 1 give 2 rounds, depths 2 and 3 give 3.
        /// </summary>
        public static int CupsRounds(int depth) => 2 + ClampDepth(depth) / 2;
        public static int CupsSwaps(int depth) => 6 + 2 * ClampDepth(depth);
        public static float CupsSpeed(int depth) => 1f + 0.3f * ClampDepth(depth);
        public static int HiLoStreak(int depth) => 3 + ClampDepth(depth);
        /// <summary>
        /// Depth 0 gives 3 throws, depths 1 and 2 give 2, and depth 3 gives 1.
        /// </summary>
        public static int DiceThrows(int depth) => ClampDepth(depth) == 0 ? 3 : ClampDepth(depth) >= 3 ? 1 : 2;
        public static int Wisps(int depth) => 5 + ClampDepth(depth);
        public static float WispSpeed(int depth) => 1f + 0.25f * ClampDepth(depth);

        /// <summary>
        /// Counts set bits; 0b1011 gives 3.
        /// </summary>
        private static int Bits(int v) { int n = 0; for (; v != 0; v >>= 1) n += v & 1; return n; }

        /// <summary>
        /// The default arm covers Wisps and any other value.
        /// </summary>
        public static string Label(ShadowMethod m) => m switch
        {
            ShadowMethod.Seals => L.T("SIEGEL", "SEALS"),
            ShadowMethod.Silence => L.T("STILLE", "SILENCE"),
            ShadowMethod.Mirror => L.T("SPIEGEL", "MIRROR"),
            ShadowMethod.Call => L.T("RUF", "CALL"),
            ShadowMethod.Eyes => L.T("AUGEN", "EYES"),
            ShadowMethod.Candles => L.T("KERZEN", "CANDLES"),
            ShadowMethod.Cups => L.T("BECHER", "CUPS"),
            ShadowMethod.HiLo => L.T("HÖHER / TIEFER", "HIGHER / LOWER"),
            ShadowMethod.Dice => L.T("PASCH", "DOUBLES"),
            _ => L.T("IRRLICHTER", "WISPS"),
        };

        public static string Progress(ShadowData d)
        {
            int depth = d.depth;
            // Example for Call: progress 700 at depth 1 gives 100 * 700 / 1400 = 50, shown as
            // "50%". Eyes counts only the low 8 bits, and Dice shows the throws left, never below
            // zero.
            return (ShadowMethod)d.method switch
            {
                ShadowMethod.Seals => $"{Bits(d.progress)}/{SealsPuzzle.SlotsFor(depth) - 1}",
                ShadowMethod.Silence => "- - -",
                ShadowMethod.Mirror => $"{d.progress}/{MirrorPuzzle.RoundsFor(depth)}",
                ShadowMethod.Call => $"{Mathf.Clamp(Mathf.FloorToInt(100f * d.progress / CallFullFor(depth)), 0, 100)}%",
                ShadowMethod.Eyes => $"{Bits(d.progress & 0xFF)}/{EyesReal(depth)}",
                ShadowMethod.Candles => $"{d.progress}/{CandleLength(depth)}",
                ShadowMethod.Cups => $"{d.progress}/{CupsRounds(depth)}",
                ShadowMethod.HiLo => $"{d.progress}/{HiLoStreak(depth)}",
                ShadowMethod.Dice => $"{Mathf.Max(0, DiceThrows(depth) - d.progress)}x",
                _ => $"{Bits(d.progress)}/{Wisps(depth)}"
            };
        }

        /// <summary>
        /// Redraws whenever a value equals the one before, so no two neighbors match.
        /// </summary>
        public static int[] CandleSequence(int seed, int depth)
        {
            var r = new System.Random(seed * 7 + 3);
            var seq = new int[CandleLength(depth)];
            for (int i = 0; i < seq.Length;)
            {
                var x = r.Next(Candles);
                if (i > 0 && x == seq[i - 1]) continue;
                seq[i++] = x;
            }
            return seq;
        }

        public static (int start, (int a, int b)[] swaps) Cups(int seed, int depth)
        {
            var r = new System.Random(seed * 31 + 7);
            int start = r.Next(3);
            var swaps = new (int, int)[CupsSwaps(depth)];
            for (int i = 0; i < swaps.Length; i++)
            {
                int a = r.Next(3);
                // Adding 1 or 2 modulo 3 never gives back a, so each swap exchanges two different
                // cups.
                swaps[i] = (a, (a + 1 + r.Next(2)) % 3);
            }
            return (start, swaps);
        }

        /// <summary>
        /// Follows the starting cup through each swap. Example: start 0, swaps (0,1) and (1,2) give
        /// 1, then 2.
        /// </summary>
        public static int CupsFinal(int seed, int depth)
        {
            var (start, swaps) = Cups(seed, depth);
            int pos = start;
            foreach (var (a, b) in swaps)
            {
                if (pos == a) pos = b;
                else if (pos == b) pos = a;
            }
            return pos;
        }
    }
}
