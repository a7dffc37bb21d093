/*
 * Builds the lines the oracle speaks: a random greeting, a middle part chosen from the crown state
 * and the run's progress, and a random farewell, in English or German per L.En. The static fields
 * persist between calls. They let Compose detect a new run, report a change of crown holder and
 * hand out the four fragments in order, one per conversation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel
{
    // Was das Orakel im Traum sagt: eine Begrüßung, ein Hinweis je nach Träger der Krone und Zahl der
    // Kristallbrüche, dazu eine Warnung vor den Gegnern der Ebene, und ein Abschied.
    internal static class OracleHints
    {
        /// <summary>
        /// lastBoss -2 means no conversation yet this run, which keeps it apart from -1 (no
        /// holder); learned is the index of the next fragment.
        /// </summary>
        static int lastBoss = -2, lastLevels = -1, learned;

        /// <summary>
        /// The language is read on each access, so a switch takes effect from the next
        /// conversation.
        /// </summary>
        static string[] Greetings => L.En ? GreetingsEn : GreetingsDe;
        static string[] Farewells => L.En ? FarewellsEn : FarewellsDe;
        static string[] Fragments => L.En ? FragmentsEn : FragmentsDe;

        static readonly string[] GreetingsDe = { "Du schläfst... und doch siehst du mich.", "Ah. Ein Träumer findet den Weg zu mir.",
                                  "Die Sterne haben dich angekündigt.", "Tritt näher. Das Wasser trägt dich." };
        static readonly string[] GreetingsEn = { "You sleep... and yet you see me.", "Ah. A dreamer finds the way to me.",
                                  "The stars foretold your coming.", "Come closer. The water will carry you." };
        static readonly string[] FarewellsDe = { "Mehr sage ich nicht. Noch nicht.", "Geh. Und vergiss nicht, was du gehört hast.",
                                  "Wach auf.", "Die Nacht ist kurz. Geh zurück." };
        static readonly string[] FarewellsEn = { "I will say no more. Not yet.", "Go. And do not forget what you have heard.",
                                  "Wake up.", "The night is short. Go back." };

        static readonly string[] FragmentsDe =
        {
            "Es gibt einen Kristall ohne Namen. Er trägt das Gewicht einer Krone.",
            "Er zerbricht nur dort, wo die Krone schläft. Hinter roten Wänden, die kaum einer je betritt. Doch manchmal reißt die Welt auf.",
            "Dreimal muss er brechen. Dann fällt die Krone, und sie steht nicht wieder auf.",
            "Wirf ihn in den Riss, solange er offen ist. Was hineinfällt, kommt dort heraus, wo die Krone schläft.",
        };
        static readonly string[] FragmentsEn =
        {
            "There is a crystal without a name. It carries the weight of a crown.",
            "It only shatters where the crown sleeps. Behind red walls that hardly anyone ever enters. But sometimes the world tears open.",
            "Three times it must break. Then the crown falls, and it does not rise again.",
            "Throw it into the rift while it is open. What falls in comes out where the crown sleeps.",
        };

        static string Pick(string[] list) => list[Random.Range(0, list.Length)];

        // Immer dieselbe Reihenfolge, aber der mittlere Baustein wechselt, je nachdem was gerade gilt.
        public static List<string> Compose()
        {
            // Weniger abgeschlossene Level als zuletzt heißt: ein neuer Lauf. Das Gelernte beginnt von vorn.
            var run = RunManager.instance;
            int levels = run != null ? run.levelsCompleted : 0;
            // A falling level count means a new run: fragments restart from the first, and the
            // next talk reports no holder change.
            if (levels < lastLevels) { learned = 0; lastBoss = -2; }
            lastLevels = levels;

            var st = BossState.Instance;
            var lines = new List<string> { Pick(Greetings) };

            int holderActor = st != null ? st.BossActor : -1;
            int breaks = st != null ? st.CrystalBreaks : 0;

            // Hat sich der Träger seit dem letzten Gespräch geändert, sagt das Orakel es.
            if (lastBoss != -2 && holderActor != lastBoss)
                lines.Add(holderActor >= 0 ? L.T("Die Krone hat den Kopf gewechselt. Ein anderer trägt sie jetzt.", "The crown has changed heads. Someone else wears it now.")
                                           : L.T("Die Krone ist gefallen. Niemand trägt sie mehr.", "The crown has fallen. No one wears it anymore."));
            // Stored after the comparison so the next conversation compares against this one.
            lastBoss = holderActor;

            // Exactly one branch runs: the holder hears about its own crown, anyone else hears
            // only the level warning while no one holds the crown or it is defeated, then the
            // fragments, and after that a status line plus the warning.
            if (st != null && st.LocalIsBoss)
            {
                // 0 means whole and 1 one crack; any other count, including more than 2, gets the
                // two-crack line.
                lines.Add(breaks == 1 ? L.T("Ein Riss ziert schon deinen Thron. Hörst du ihn knacken?", "A crack already mars your throne. Do you hear it creak?")
                        : breaks == 0 ? L.T("Du trägst die Krone. Sie ist schwer, aber noch heil.", "You wear the crown. It is heavy, but still whole.")
                        :               L.T("Zwei Risse ziehen sich durch deinen Thron. Ein dritter, und er bricht.", "Two cracks run through your throne. A third, and it breaks."));
                lines.Add(L.T("Hüte dich vor Kristallen, die keinen Namen tragen.", "Beware of crystals that bear no name."));
            }
            else if (holderActor < 0 || (st != null && st.Defeated))
            {
                lines.Add(LevelWarning());
            }
            else if (learned < Fragments.Length)
            {
                lines.Add(Fragments[learned]);
                // Advances once per conversation; only a new run resets it, so the fifth talk
                // moves on to the status branch.
                learned++;
            }
            else
            {
                lines.Add(breaks == 1 ? L.T("Ein Riss. Noch zwei.", "One crack. Two more.")
                        : breaks == 0 ? L.T("Die Krone ist noch heil. Niemand hat den Kristall dorthin getragen.", "The crown is still whole. No one has carried the crystal there.")
                        :               L.T("Zwei Risse. Ein letzter Bruch, und sie fällt.", "Two cracks. One last break, and it falls."));
                lines.Add(LevelWarning());
            }

            lines.Add(Pick(Farewells));
            return lines;
        }

        // Wie viele Gegner diese Ebene hat und welcher davon der schwerste ist.
        static string LevelWarning()
        {
            // Counts non-null, non-phantom spawned enemies and names the one with the highest
            // difficulty value. On a tie the earliest in the spawn list wins, since
            // OrderByDescending keeps the original order. With no enemies it returns the quiet
            // line.
            EnemyDirector director = EnemyDirector.instance;
            var all = director != null && director.enemiesSpawned != null
                ? director.enemiesSpawned.Where(e => e != null && !Compat.IsPhantom(e)).ToList()
                : new List<EnemyParent>();
            if (all.Count == 0)
                return L.T("In diesen Mauern ist es still. Zu still vielleicht.", "It is quiet within these walls. Too quiet, perhaps.");
            var worst = all.OrderByDescending(e => (int)e.difficulty).First();
            return L.En
                ? (all.Count == 1 ? "One creature lurks" : all.Count + " creatures lurk") + " within these walls. Fear the " + worst.enemyName + " above all."
                : "In diesen Mauern " + (all.Count == 1 ? "lauert ein Wesen" : "lauern " + all.Count + " Wesen") + ". Fürchte vor allem den " + worst.enemyName + ".";
        }
    }
}
