using System;

namespace SelteRel
{
    // Reihenfolge wie die Neuner-Tabellen in SoulCrystals (Tints, Heights, Names, NamesDe).
    internal enum SoulType { Chain, Shatter, Treasure, BlackHole, Unknown, Rewind, Silence, Energy, Switch }

    // Reihenfolge wie BossShop.Title; dient als Index in Arrays.
    internal enum Upgrade { Longer, FarReach, Payout, Health, Stamina, Sprint, Strength, Range, Jump, Tumble, Gentle, Quiet, MoreShadows, DeepPuzzles, Brittle, HungryMahr, HeavySleep, Veiled, ShadowMark }

    [Flags]
    internal enum Ability { None = 0, Listen = 1, Watch = 2, Swap = 4, Curse = 8, Fetch = 16, Radio = 32, Block = 64, Drag = 128 }

    // Die Sabotage-Arten des Rads (Lure, Doors, sonst Voice).
    internal enum Sabo { Lure = 0, Doors = 1, Voice = 2 }

    // Drei Flüche; Slow ist derselbe Fluch wie Heavy (schwere Schritte).
    internal enum Curse { Heavy = 0, Slow = Heavy, Tired = 1, Hunted = 2 }

    // Passend zu UpNames, UpNamesEn und UpMax in OracleGifts.
    internal enum OracleUp { ClearSight, RiftSense, CardReader, DreamGuard, DreamShield }

    internal enum GiftKind { Item, Upgrade, Crystal, OracleUp }

    // None = 0: die freie Karte kostet nichts.
    internal enum PriceKind { None = 0, Health, Goal, Voice, Curse }

    internal enum RiftKind { Wall, Floor, Ceiling, Back }

    internal enum ShadowMethod { Seals, Silence, Mirror, Call, Eyes, Candles, Cups, HiLo, Dice, Wisps }

    // Rätsel-Aktionen als int, damit sie direkt an Send(int, int) gehen.
    internal static class ShadowOp
    {
        public const int MirrorCopy = ShadowObjects.ActAttempt;
    }

    // StartOracle(int rank): Persistent ist ein Besuch mit Rang 0.
    internal static class OracleKind
    {
        public const int Persistent = 0;
    }
}
