using System.Collections.Generic;
using System.Linq;

namespace SelteRel
{
    /// <summary>
    /// Eine Gabe des Orakels.
    /// </summary>
    internal class Gift
    {
        public GiftKind kind;     // Die Art der Gabe
        public string item;       // Bei Kosmetik die ID
        public OracleUp up;       // Bei Wirkung der Aufstieg
        public SoulType crystal;  // Bei Kristall der Typ
        public string name;
    }

    /// <summary>
    /// Eine Seite des Angebots: Preis und Gaben.
    /// </summary>
    internal class OfferSide
    {
        public PriceKind price;
        public int amount;
        public Curse curse;
        public readonly List<Gift> gifts = new();

        /// <summary>
        /// The first gift has no "+" in front. With no gifts the label is empty.
        /// </summary>
        public string Label => string.Join("\n+ ", gifts.Select(g => g.name));
        public string PriceText
        {
            get
            {
                switch (price)
                {
                    case PriceKind.Health: return L.T($"Preis: {amount} Leben", $"Price: {amount} health");
                    case PriceKind.Goal: return L.T($"Preis: Level-Ziel +{amount} %", $"Price: level goal +{amount} %");
                    // amount is in seconds, shown as minutes with one decimal: 90 gives "1.5".
                    case PriceKind.Voice: return L.T($"Preis: {amount / 60f:0.#} min ohne Stimme", $"Price: {amount / 60f:0.#} min without a voice");
                    case PriceKind.Curse:
                        // Heavy and Tired have their own text; any other curse value shows the
                        // nightmare text.
                        return L.T("Preis: Fluch – ", "Price: curse – ") + (curse == Curse.Heavy ? L.T("schwere Schritte", "heavy steps")
                            : curse == Curse.Tired ? L.T("kurzer Atem", "short breath") : L.T("der Nachtmahr jagt dich", "the nightmare hunts you"));
                    // An unknown price kind shows no price text.
                    default: return "";
                }
            }
        }
    }

    /// <summary>
    /// Das Angebot des Orakels – beide Seiten.
    /// </summary>
    internal class OracleOffer
    {
        public OfferSide free, paid;
        public int rank;
    }

}
