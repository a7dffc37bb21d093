/*
 * Once a generated level is running, BossIntro waits a few seconds and then plays a whispered
 * sequence of lines for the local boss or the local pacted player. Each line is typed into a
 * TextMeshPro label built beside the energy UI, while a violet vignette pulses and a synthesized
 * voice plays. Finishing a sequence stores a PlayerPrefs flag, so each sequence plays once until
 * the IntroReset config clears the flags. BossGuide waits for the boss flag and for the intro to
 * stop speaking, then shows a pulsing hint for the first of four unfinished steps. BossBook builds
 * the handbook pages from the configured keys and formats one page at a time.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelteRel
{
    /// <summary>
    /// Die Einführung: einmal je Rolle, per Config zurücksetzbar.
    /// Ein schmaler Text erscheint Zeichen für Zeichen, die Vignette pulsiert sanft.
    /// </summary>
    internal class BossIntro : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened component is the one Speaking and
        /// BossGuide look at.
        /// </summary>
        internal static BossIntro Instance;
        /// <summary>
        /// A stored value of 1 means the sequence has been seen. Stop(true) writes it, and the
        /// IntroReset path in Awake deletes it.
        /// </summary>
        private const string SeenBoss = "SelteRel_IntroBoss";
        private const string SeenPact = "SelteRel_IntroPakt";
        /// <summary>
        /// Non-null while a sequence is playing and null when idle. Speaking and every branch of
        /// Update depend on this.
        /// </summary>
        private List<string> lines;
        private string seenKey;
        /// <summary>
        /// A value of -1 means no line has been shown yet, so the next Tick advances to index 0.
        /// </summary>
        private int line = -1;
        /// <summary>
        /// Seconds since Begin, accumulated from deltaTime. lineStart and lineLength are measured
        /// on this same clock.
        /// </summary>
        private float t;
        private float lineStart;
        private float lineLength;
        /// <summary>
        /// A value of -1 means not started. levelSince counts from the first frame inside a ready
        /// level, and pactSince counts from the first frame the local player is pacted.
        /// </summary>
        private float levelSince = -1f;
        private float pactSince = -1f;
        private TextMeshProUGUI text;

        internal static bool Speaking { get { return Instance != null && Instance.lines != null; } }

        internal static bool BossSeen { get { return PlayerPrefs.GetInt(SeenBoss, 0) == 1; } }

        private void Awake()
        {
            Instance = this;
            // The reset clears both seen flags and the guide progress, then switches the config
            // value off so the reset happens only once.
            if (Plugin.IntroReset.Value)
            {
                PlayerPrefs.DeleteKey(SeenBoss);
                PlayerPrefs.DeleteKey(SeenPact);
                BossGuide.Reset();
                PlayerPrefs.Save();
                Plugin.IntroReset.Value = false;
                Plugin.Log.LogInfo("[SelteRel][INTRO] Einführung zurückgesetzt.");
            }
        }

        private void Update()
        {
            var state = BossState.Instance;
            if (!SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated
                || PlayerAvatar.instance == null)
            {
                // Leaving the level or losing the player aborts without marking the sequence as
                // seen, so an interrupted intro plays again later.
                levelSince = -1f;
                pactSince = -1f;
                Stop(false);
                return;
            }
            if (levelSince < 0f) levelSince = Time.time;
            // When the player stops being pacted, pactSince goes back to -1, which restarts the
            // 4-second wait if they become pacted again.
            if (state.LocalIsPacted) { if (pactSince < 0f) pactSince = Time.time; } else pactSince = -1f;

            if (lines == null)
            {
                // Nothing starts during the first 8 s of a level or while the oracle is active.
                // The boss sequence takes priority over the pact sequence, and the pact sequence
                // also needs 4 s of being pacted.
                if (OutOfBodyController.OracleActive || Time.time - levelSince < 8f) return;
                if (state.LocalIsBoss && !BossSeen) Begin(BossLines(), SeenBoss);
                else if (state.LocalIsPacted && Time.time - pactSince > 4f && PlayerPrefs.GetInt(SeenPact, 0) == 0)
                    Begin(PactLines(), SeenPact);
                return;
            }
            // seenKey picks which role must still hold. If that role is lost or the oracle opens,
            // the sequence stops unfinished and will replay.
            if (OutOfBodyController.OracleActive || (seenKey == SeenBoss ? !state.LocalIsBoss : !state.LocalIsPacted))
            {
                Stop(false);
                return;
            }
            Tick();
        }

        private static string Key(string k) { return "[" + k + "]"; }

        private static List<string> BossLines()
        {
            // The wheel key is upper-cased, while the out-of-body key uses the config value's own
            // ToString.
            string wheel = Key(Plugin.WheelKey.Value.ToUpperInvariant());
            string ob = Key(Plugin.OutOfBodyKey.Value.ToString());
            // L.En selects English; otherwise German is used. Both lists hold the same nine lines
            // in the same order.
            if (L.En) return new List<string>
            {
                "<b>Attention. Tell NO ONE what you are about to hear and read.</b>",
                "Don't turn around, don't stop moving. Only you can hear me.",
                "The crown rests on you. No one knows. Keep it that way.",
                "Hold " + wheel + ": your wheel. Listening, watching – everything that is yours.",
                ob + " opens your red room. At the desk there you buy more power.",
                "Place an altar there. Pull someone in. If they stand on it long enough, they belong to you.",
                "Only you see treasures outlined in red. If your ally breaks them, it fills your funds.",
                "But beware the crystal without a name. Broken three times – and the crown falls.",
                "The desk will remind you of everything. Now smile. They are looking at you."
            };
            return new List<string>
            {
                "<b>Achtung. Sag NIEMANDEM, was du jetzt hörst und liest.</b>",
                "Nicht umdrehen, nicht stehen bleiben. Nur du hörst mich.",
                "Die Krone liegt auf dir. Niemand weiß es. Lass es so.",
                "Halte " + wheel + ": dein Rad. Zuhören, zuschauen – alles, was dir gehört.",
                ob + " öffnet deinen roten Raum. Am Pult dort kaufst du mehr Macht.",
                "Stell dort einen Altar auf. Zieh jemanden herein. Steht er lange genug darauf, gehört er dir.",
                "Rot umrandete Schätze siehst nur du. Zerbricht dein Verbündeter sie, füllt das eure Kasse.",
                "Doch hüte dich vor dem Kristall ohne Namen. Dreimal gebrochen – und die Krone fällt.",
                "Das Pult erinnert dich an alles. Und jetzt lächle. Sie sehen dich an."
            };
        }

        private static List<string> PactLines()
        {
            string ob = Key(Plugin.OutOfBodyKey.Value.ToString());
            string radio = Key(Plugin.RadioKey.Value.ToString());
            if (L.En) return new List<string>
            {
                "<b>Attention. Tell NO ONE what you are about to hear and read.</b>",
                "You are bound. Only you know now who wears the crown.",
                "Break what they show you – as if by accident. Every break fills your funds.",
                ob + " takes you to their room. If you buy the radio, they hear you with " + radio + ".",
                "Stay silent. The others must never find out."
            };
            return new List<string>
            {
                "<b>Achtung. Sag NIEMANDEM, was du jetzt hörst und liest.</b>",
                "Du bist gebunden. Du allein weißt jetzt, wer die Krone trägt.",
                "Zerbrich, was er dir zeigt – wie aus Versehen. Jeder Bruch füllt eure Kasse.",
                ob + " führt dich in seinen Raum. Kauft ihr Funk, hört er dich mit " + radio + ".",
                "Schweig. Die anderen dürfen es nie erfahren."
            };
        }

        private void Begin(List<string> say, string key)
        {
            lines = say; seenKey = key; line = -1; t = 0f;
            Plugin.Log.LogInfo("[SelteRel][INTRO] Flüstern beginnt (" + (key == SeenBoss ? "Boss" : "Gepakter") + ").");
            Synth.Play(Synth.Whisper(Random.Range(0, 4)), Vector3.zero, 0.35f, false, 0.9f, 10f);
        }

        private void Stop(bool finished)
        {
            // Update calls Stop(false) on every frame outside a level, so this early return keeps
            // repeated calls harmless.
            if (lines == null) return;
            // Only a sequence that ran to its end is marked as seen.
            if (finished)
            {
                PlayerPrefs.SetInt(seenKey, 1);
                PlayerPrefs.Save();
                Plugin.Log.LogInfo("[SelteRel][INTRO] Flüstern beendet.");
            }
            lines = null;
            line = -1;
            // The label is only emptied, not destroyed, so EnsureText reuses it for the next
            // sequence.
            if (text != null) text.text = "";
        }

        private void Tick()
        {
            t += Time.deltaTime;
            // The vignette fades in over the first 1.5 s of the sequence.
            float fade = Mathf.Clamp01(t / 1.5f);
            if (line < 0 || t - lineStart >= lineLength)
            {
                line++;
                // Once the last line's time runs out, the sequence is saved as seen and ends.
                if (line >= lines.Count) { Stop(true); return; }
                lineStart = t;
                string cur = lines[line];
                // Display time is 0.07 s per character plus 1.8 s, with a minimum of 3.4 s. A
                // 60-character line gets 6.0 s, and a 20-character line gets 3.2 s, raised to 3.4
                // s.
                lineLength = Mathf.Max(3.4f, cur.Length * 0.07f + 1.8f);
                // Voice length follows the typing speed of 26 characters per second plus 0.4 s,
                // but is kept 0.8 s shorter than the line. A 60-character line gives min(5.2,
                // 2.71) = 2.71 s. The seed line*31+length varies the voice from line to line.
                float say = Mathf.Min(lineLength - 0.8f, cur.Length / 26f + 0.4f);
                Synth.Play(Synth.OracleVoice(line * 31 + cur.Length, say), Vector3.zero,
                    Plugin.OracleVolume.Value * 0.55f, false, 1.08f, 10f);
            }

            // pulse swings between 0 and 1 about every 3.7 s, so the vignette intensity ranges
            // from 0.22 to 0.28, scaled by fade.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.7f);
            VanillaLook.Vignette(gameObject, new Color(0.35f, 0.1f, 0.6f), (0.22f + 0.06f * pulse) * fade, 0.8f, 500, 2f, 1.5f);
            // Until the label can be built, the sound and vignette still run and only the text is
            // skipped. EnsureText is tried again on the next frame.
            if (!EnsureText()) return;
            string current = lines[line];
            // Typewriter effect at 26 characters per second, clamped to the string length. A
            // 60-character line is fully revealed after about 2.3 s.
            int vis = Mathf.Clamp(Mathf.FloorToInt((t - lineStart) * 26f), 0, current.Length);
            float localT = t - lineStart;
            // Opacity rises over the first 0.3 s and falls over the last 0.4 s. With lineLength 6
            // at localT 5.8, alpha is 0.2/0.4 = 0.5.
            float alpha = Mathf.Clamp01(localT / 0.3f) * Mathf.Clamp01((lineLength - localT) / 0.4f);
            text.text = current;
            text.maxVisibleCharacters = vis;
            text.alpha = alpha;
        }

        /// <summary>
        /// Builds the label lazily and only once, copying font and material from the energy UI
        /// text. It returns false while that UI or its canvas is absent.
        /// </summary>
        private bool EnsureText()
        {
            if (text != null) return true;
            var energy = EnergyUI.instance;
            if (energy == null) return false;
            var energyText = energy.GetComponent<TextMeshProUGUI>();
            var canvas = energy.GetComponentInParent<Canvas>();
            if (energyText == null || canvas == null) return false;
            // The label is parented to the root canvas rather than the energy UI's own canvas.
            canvas = canvas.rootCanvas;
            var go = new GameObject("SelteRel_Fluestern", typeof(RectTransform));
            go.layer = canvas.gameObject.layer;
            go.transform.SetParent(canvas.transform, false);
            text = go.AddComponent<TextMeshProUGUI>();
            text.font = energyText.font;
            text.fontSharedMaterial = energyText.fontSharedMaterial;
            // The font size is scaled from the energy text, so the label follows the HUD's size.
            text.fontSize = energyText.fontSize * 0.55f;
            text.fontStyle = FontStyles.Italic;
            text.color = new Color(0.85f, 0.75f, 1f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            // Turning off raycastTarget keeps the label from catching pointer events.
            text.raycastTarget = false;
            RectTransform rt = text.rectTransform;
            // The label is anchored at horizontal centre, 16% up from the bottom, in a 900×120
            // box.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.16f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(900f, 120f);
            rt.anchoredPosition = Vector2.zero;
            return true;
        }
    }

    /// <summary>
    /// Leiser Auftrag oben: der nächste anstehende Schritt, immer für den Boss.
    /// Blendet sich ein, sobald die Einführung vorbei ist.
    /// </summary>
    internal static class BossGuide
    {
        /// <summary>
        /// Holds the index of the first step not yet confirmed as done, so progress survives
        /// between sessions.
        /// </summary>
        private const string Pref = "SelteRel_GuideBoss";
        private const int Steps = 4;
        /// <summary>
        /// Read as the done condition of step 1. This class never sets it itself.
        /// </summary>
        internal static bool ComputerUsed;

        internal static void Reset()
        {
            PlayerPrefs.DeleteKey(Pref);
        }

        /// <summary>
        /// Steps 0 to 2 read flags directly. Step 3 counts as done once a pacted actor exists,
        /// meaning an index of 0 or higher.
        /// </summary>
        private static bool Done(int step)
        {
            switch (step)
            {
                case 0: return OutOfBodyController.InOwnRoom;
                case 1: return ComputerUsed;
                case 2: return OutOfBodyController.AltarPlaced;
                default: return BossState.Instance.PactedActor >= 0;
            }
        }

        internal static string Line()
        {
            // No hint is shown for non-bosses, while the intro is speaking, or before the boss
            // intro has finished once.
            if (!BossState.Instance.LocalIsBoss || BossIntro.Speaking || !BossIntro.BossSeen) return "";
            int saved = PlayerPrefs.GetInt(Pref, 0);
            // Scanning starts at the saved step and never goes lower, so a step stays done even if
            // its condition later turns false. For example, with saved 0, the player in their own
            // room and the desk used but no altar, step becomes 2.
            int step = saved;
            while (step < Steps && Done(step)) step++;
            // The new progress is saved and a tone plays, once per advance.
            if (step != saved)
            {
                PlayerPrefs.SetInt(Pref, step);
                PlayerPrefs.Save();
                Synth.Play(Synth.Tone(), Vector3.zero, 0.15f, false, 1.5f, 10f);
            }
            // When all four steps are done, the hint disappears for good until BossGuide.Reset
            // runs.
            if (step >= Steps) return "";
            string wheel = Plugin.WheelKey.Value.ToUpperInvariant();
            string key;
            string task;
            switch (step)
            {
                case 0:
                    key = Plugin.OutOfBodyKey.Value.ToString();
                    task = L.T("Boss-Raum öffnen", "Open boss room");
                    break;
                case 1:
                    key = L.T("Klick", "Click");
                    task = L.T("Pult im Raum benutzen", "Use the desk in the room");
                    break;
                case 2:
                    key = wheel;
                    task = L.T("Altar aufstellen", "Place altar");
                    break;
                default:
                    key = wheel;
                    task = L.T("Jemanden reinziehen, auf den Altar", "Pull someone in, onto the altar");
                    break;
            }
            // unscaledTime keeps the pulse moving even when time scale is 0. The colour swings
            // between orange and white roughly every 1.6 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            string color = ColorUtility.ToHtmlStringRGB(Color.Lerp(new Color(1f, 0.55f, 0.1f), Color.white, pulse));
            // The trailing newline lets the caller put more text below the hint.
            return "<b><color=#" + color + ">» [" + key + "] " + task + "</color></b>\n";
        }
    }

    /// <summary>Das Handbuch am Pult; Tasteninfos aus der echten Config.</summary>
    internal static class BossBook
    {
        /// <summary>
        /// Wraps a key name in orange brackets for the handbook text.
        /// </summary>
        private static string Key(string key) { return "<color=#ffb070>[" + key + "]</color>"; }

        /// <summary>
        /// Pages are rebuilt from the current config on every call. Each page is a title and a
        /// body. The boss gets five pages and the pacted player four, and both share the danger
        /// page at the end.
        /// </summary>
        private static string[][] Pages(bool boss)
        {
            string wheel = Key(Plugin.WheelKey.Value.ToUpperInvariant());
            string ob = Key(Plugin.OutOfBodyKey.Value.ToString());
            string door = Key(Plugin.RedRoomLockKey.Value.ToString());
            string radio = Key(Plugin.RadioKey.Value.ToString());

            // The English path receives the already-formatted key strings.
            if (L.En) return PagesEn(boss, wheel, ob, door, radio);
            string[] danger = { "Gefahr",
                "Der Kristall ohne Namen (???) ist eure Schwäche. Zerbricht er in diesem Raum oder fällt er in einen Riss, bricht der Raum. Nach dem dritten Bruch fällt die Krone. Einmal je Level öffnet sich irgendwo ein Riss. Das Orakel warnt den Boss." };
            if (boss) return new[]
            {
                new[]{ "Die Krone",
                    "Du bist Boss. Niemand weiß es – und niemand muss es wissen. Es gibt keinen Sieg: Du stiftest Chaos, verdienst heimlich Geld und kaufst Macht. Die Krone bleibt über alle Level, bis man dich stürzt." },
                new[]{ "Tasten",
                    wheel + " halten: Fähigkeiten-Rad (Maus ins Feld, loslassen; Mausrad blättert).\n" + ob + " roter Raum öffnen. " + door + " Tür abschließen.\nAm Pult: anschauen + Klick." },
                new[]{ "Der Pakt",
                    "Stell im Rad einen Altar auf. Zieh eine Person herein (Rad, nur im Raum). Steht sie 15 s auf dem Altar, ist sie gebunden. Nur einer zur Zeit. Dein Gepakter kommt selbst herein und kennt dich." },
                new[]{ "Geld",
                    "Rot umrandete Wertsachen siehst nur du. Zerbricht dein Gepakter sie, fließt ihr Wert in die Kasse. Unter \"Anteil\" teilst du. Im Shop: Fähigkeiten, Upgrades, Waffen (Ausgabefach rechts). Teamgeld bleibt unberührt." },
                danger
            };
            return new[]
            {
                new[]{ "Der Pakt",
                    "Du bist gebunden und kennst den Boss. Sonst weiß es niemand. Halte es geheim – oder verrate ihn, wenn es sich lohnt." },
                new[]{ "Tasten",
                    ob + " in den Raum des Boss. " + wheel + " halten: dein Rad.\n" + radio + " Funk zum Boss (wenn gekauft).\nAm Pult: anschauen + Klick." },
                new[]{ "Geld",
                    "Der Boss zeigt dir, was zerbrechen soll. Jeder Bruch füllt eure Kassen – wie viel du bekommst, entscheidet er. Mit deiner Kasse kaufst du im Shop eigene Upgrades." },
                danger
            };
        }

        private static string[][] PagesEn(bool boss, string wheel, string room, string door, string radio)
        {
            string[] danger = { "Danger",
                "The crystal without a name (???) is your weakness. If it shatters in this room or falls into a rift, the room cracks. After the third crack the crown falls. Once per level a rift opens somewhere. The oracle warns the boss." };
            if (boss) return new[]
            {
                new[]{ "The crown",
                    "You are the boss. No one knows – and no one has to. There is no victory: you sow chaos, secretly earn money and buy power. The crown stays across all levels until someone topples you." },
                new[]{ "Keys",
                    "Hold " + wheel + ": ability wheel (mouse into a segment, release; mouse wheel switches pages).\n" + room + " open the red room. " + door + " lock the door.\nAt the desk: look + click." },
                new[]{ "The pact",
                    "Place an altar using the wheel. Pull a person in (wheel, only in the room). If they stand on the altar for 15 s, they are bound. Only one at a time. Your pact partner can enter on their own and knows who you are." },
                new[]{ "Money",
                    "Only you see valuables outlined in red. If your pact partner breaks them, their value flows into your funds. Under \"Pact share\" you split it. In the shop: abilities, upgrades, weapons (dispenser on the right). Team money stays untouched." },
                danger
            };
            return new[]
            {
                new[]{ "The pact",
                    "You are bound and know the boss. No one else does. Keep it secret – or betray them, if it pays off." },
                new[]{ "Keys",
                    room + " into the boss's room. Hold " + wheel + ": your wheel.\n" + radio + " radio to the boss (if bought).\nAt the desk: look + click." },
                new[]{ "Money",
                    "The boss shows you what to break. Every break fills your funds – how much you get, the boss decides. With your funds you buy your own upgrades in the shop." },
                danger
            };
        }

        /// <summary>
        /// The page count comes from building the full page set.
        /// </summary>
        internal static int Count(bool boss) { return Pages(boss).Length; }

        internal static string Page(bool boss, int index)
        {
            var pages = Pages(boss);
            // Out-of-range indices show the nearest page. For example, Page(false, 7) shows page
            // 4/4 and Page(true, -1) shows page 1/5.
            index = Mathf.Clamp(index, 0, pages.Length - 1);
            var p = pages[index];
            // The title line shows the 1-based page number. An empty 55%-size line separates the
            // body from the navigation hint.
            return "<size=75%>" + L.T("Handbuch", "Handbook") + " – " + p[0]
                + "  <size=70%>" + (index + 1) + "/" + pages.Length + "</size></size>\n"
                + "<size=55%>" + p[1] + "</size>\n"
                + "<size=55%> </size>\n"
                + "<size=55%>" + L.T("Pfeile: blättern   ZURÜCK: Menü", "Arrows: turn page   BACK: menu") + "</size>";
        }
    }
}
