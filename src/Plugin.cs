/*
 * Loads the mod under BepInEx: Awake binds each configuration entry into a static field, attaches
 * the mod's behaviour components to the plugin's own GameObject, applies every Harmony patch in
 * the assembly and registers the shared BossState. Other classes read their settings through these
 * static entries, and sound code scales by Vol. Each frame while in a Photon room, Update puts a
 * marker key into the local player's custom properties, which Photon shares with the other players
 * in the room. A Harmony postfix on RunManager.ChangeLevel logs every level change and, on the
 * host or in singleplayer, tells BossState that a new run level began.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace SelteRel
{
    /// <summary>
    /// Guid serves twice: as the BepInEx plugin id here and as the Harmony instance id in Awake, so
    /// all patches applied there are grouped under this same string.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.dreamersmod";
        public const string Name = "Dreamers Mod";
        /// <summary>
        /// Printed in the load message at the end of Awake.
        /// </summary>
        public const string Version = "0.37.2";

        /// <summary>
        /// Assigned as the first step of Awake, before any component is added or any patch applied,
        /// so everything created later can log through it.
        /// </summary>
        internal static VerboseLog Log;
        internal const bool DevBuild = false;
        /// <summary>
        /// Fixed at false, so callers that branch on this take the non-test path.
        /// </summary>
        internal static bool TestMode { get { return false; } }
        /// <summary>
        /// Fixed at false like TestMode; it is a getter rather than a config entry, so it cannot be
        /// switched from the config file.
        /// </summary>
        internal static bool Verbose { get { return false; } }
        /// <summary>
        /// Every ConfigEntry field stays null until Awake binds it, so code running before that
        /// point must not read .Value.
        /// </summary>
        internal static ConfigEntry<float> CoinChance;
        internal static ConfigEntry<bool> DebugReveal;
        internal static ConfigEntry<bool> SoloTest;
        // ── Seelenkristalle ──
        internal static ConfigEntry<int> SoulPerLevel;     // → SoulCrystals
        internal static ConfigEntry<float> SoulBreakSpeed;
        internal static ConfigEntry<float> SoulSeconds;
        // ── Traum ──
        internal static ConfigEntry<float> DreamFallSeconds;
        internal static ConfigEntry<float> DreamQuietVoice;
        internal static ConfigEntry<float> DreamRandomChance;
        internal static ConfigEntry<float> DreamTiredSeconds;
        // ── Halluzinationen ──
        internal static ConfigEntry<bool> DreamHallucinations;  // → Hallucinations
        // ── Schatten ──
        internal static ConfigEntry<UnityEngine.InputSystem.Key> ShadowTestKey;
        // ── Orakel ──
        internal static ConfigEntry<bool> OracleEnabled;   // → OracleVisits
        internal static ConfigEntry<float> OracleMinutes;
        internal static ConfigEntry<float> OracleVolume;
        internal static ConfigEntry<bool> IntroReset;
        // ── Ton ──
        internal static ConfigEntry<float> ModVolume;        // wirkt als Multiplikator auf alle Klänge
        internal static ConfigEntry<UnityEngine.InputSystem.Key> OracleTestKey;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> RiftTestKey;
        internal static ConfigEntry<bool> RiftEnabled;     // → LevelRift
        internal static ConfigEntry<bool> TarotEnabled;    // → TarotCards
        internal static ConfigEntry<float> TarotChance;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> TarotTestKey;
        internal static ConfigEntry<float> RiftEarliest;
        internal static ConfigEntry<float> RiftLatest;
        internal static ConfigEntry<float> RiftSeconds;
        internal static ConfigEntry<float> ShadowValueFactor;
        internal static ConfigEntry<float> ShadowTollFactor;
        internal static ConfigEntry<bool> MahrEnabled;     // → Nightmare
        internal static ConfigEntry<float> MahrWarnSeconds;
        internal static ConfigEntry<float> MahrAppearSeconds;
        internal static ConfigEntry<float> MahrSpeed;
        internal static ConfigEntry<float> MahrVolume;
        internal static ConfigEntry<int> MahrDamage;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> SoulDebugKey;

        // ── Außerkörperlich ──
        internal static ConfigEntry<UnityEngine.InputSystem.Key> OutOfBodyKey;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> RedRoomLockKey;   // Tür im roten Raum abschließen/öffnen
        internal static ConfigEntry<int> OutOfBodyEyesIndex;
        internal static ConfigEntry<string> OutOfBodyEyesKeywords;
        /// <summary>
        /// A plain static flag, not a config entry: it is not saved and starts false on every
        /// launch.
        /// </summary>
        internal static bool OutOfBodyLoggedNames;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> DebugShopKey;
        // ── Fähigkeiten ──
        internal static ConfigEntry<UnityEngine.InputSystem.Key> RadioKey;      // → ListenController
        /// <summary>
        /// A string, unlike the other keys, which are InputSystem.Key values; its description asks
        /// for the character as printed on the player's own keyboard.
        /// </summary>
        internal static ConfigEntry<string> WheelKey;          // → AbilityWheel (Zeichen, wie auf der eigenen Tastatur)
        internal static ConfigEntry<float> HudOffsetX;         // → KeyHud
        internal static ConfigEntry<float> HudOffsetY;
        // ── Poltergeist ──
        internal static ConfigEntry<UnityEngine.InputSystem.Key> GhostFlickerKey;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> GhostTestKey;
        internal static ConfigEntry<float> GhostSpeed;
        internal static ConfigEntry<float> GhostReach;
        internal static ConfigEntry<float> GhostFlickerSeconds;
        internal static ConfigEntry<float> GhostItemMass;
        internal static ConfigEntry<float> AmbientVolume;    // → Sounds: Ambient-Sounds
        internal static ConfigEntry<float> TeleportVolume;   // → Sounds: Teleport-Sounds
        internal static ConfigEntry<float> OutOfBodyBrightness; // → VanillaLook
        internal static ConfigEntry<bool> OutOfBodyReturnAtDoor;

        /// <summary>
        /// Key written into the local player's Photon custom properties by Update; only its
        /// presence is checked there, and the stored value 1 is never read in this file.
        /// </summary>
        internal const string ModProp = "dm";

        /// <summary>
        /// Master volume multiplier for the mod's sounds, clamped to 0..1; for example a config
        /// value of 1.7 gives 1 and -0.2 gives 0.
        /// </summary>
        internal static float Vol
        {
            get
            {
                // ModVolume is bound near the end of Awake, after most components have been added,
                // and Unity runs an added component's Awake immediately, so a component that reads
                // Vol that early gets this 0.5, which matches the entry's default.
                if (ModVolume == null) return 0.5f;
                return Mathf.Clamp01(ModVolume.Value);
            }
        }

        // ── Awake ──
        private void Awake()
        {
            // Wraps BepInEx's own Logger; it must come first because ChangeLevelPatch and the
            // components use Plugin.Log.
            Log = new VerboseLog(Logger);
            CoinChance = Config.Bind("Boss", "CoinChance", 0.5f, "Chance pro Run-Level, dass ein Boss gekrönt wird (wenn keiner existiert).");
            // The Boss section is bound before its consumers (VanillaLook, ListenController,
            // OutOfBodyController) are added; AmbientVolume, TeleportVolume and
            // OutOfBodyBrightness follow those three but precede Sounds.
            OutOfBodyKey = Config.Bind("Boss", "OutOfBodyKey", UnityEngine.InputSystem.Key.B, "Taste: roten Boss-Raum öffnen (Boss und Gepakter). Hinaus geht es nur durch die Tür.");
            RedRoomLockKey = Config.Bind("Boss", "RedRoomLockKey", UnityEngine.InputSystem.Key.K, "Taste: im roten Raum die Tür abschließen/öffnen (nur Boss).");
            OutOfBodyReturnAtDoor = Config.Bind("Boss", "OutOfBodyReturnAtDoor", false, "true: Rückkehr an der Tür (echte Position dort); false: Rückkehr an die Stelle, wo der Körper war.");
            // -1 means no fixed index. The expression is then found by the keywords below, matched
            // against the names the log prints under [SelteRel][EXPR].
            OutOfBodyEyesIndex = Config.Bind("Boss", "OutOfBodyEyesIndex", -1,
                "Index der Augen-zu-Mimik (-1 = per Namen suchen; Namen stehen im Log als [SelteRel][EXPR]).");
            OutOfBodyEyesKeywords = Config.Bind("Boss", "OutOfBodyEyesKeywords", "close,sleep,shut,eyes",
                "Schlüsselwörter für den Namen der Augen-zu-Mimik.");
            // All components live on the plugin's GameObject, so they share its lifetime and are
            // created in exactly this order.
            gameObject.AddComponent<VanillaLook>();
            gameObject.AddComponent<ListenController>();
            gameObject.AddComponent<OutOfBodyController>();
            AmbientVolume = Config.Bind("Boss", "AmbientVolume", 0.05f, "Lautstärke des Ambient-Sounds in der Boss-Dimension (0-1).");
            TeleportVolume = Config.Bind("Boss", "TeleportVolume", 0.05f, "Lautstärke des Teleport-Sounds beim Betreten (0-1).");
            OutOfBodyBrightness = Config.Bind("Boss", "OutOfBodyBrightness", 1.0f, "Helligkeit in der Boss-Dimension (1 = Standard dunkel, höher = heller).");
            gameObject.AddComponent<Sounds>();

            // Each section's entries are bound just before the component added after them, so a
            // component reading its section in its own Awake finds them set.
            SoulPerLevel = Config.Bind("Seelenkristalle", "PerLevel", 3, "Höchstens so viele Seelenkristalle pro Level (0-3, höchstens einer je Raum).");
            SoulBreakSpeed = Config.Bind("Seelenkristalle", "BreakSpeed", 5f, "Aufprallgeschwindigkeit (m/s), ab der ein Kristall zerbricht.");
            SoulSeconds = Config.Bind("Seelenkristalle", "EffectSeconds", 15f, "Dauer von Ketten und Zerlegen (Sekunden).");
            gameObject.AddComponent<SoulCrystals>();

            DreamFallSeconds = Config.Bind("Traum", "FallAsleepSeconds", 5f, "Sekunden mit Augen zu und still, bis man träumt.");
            DreamQuietVoice = Config.Bind("Traum", "QuietVoiceLimit", 0.025f, "Mikrofon-Lautstärke, bis zu der Geräusche das Einschlafen nicht abbrechen (Spiel erkennt Reden ab 0.005).");
            // The description holds the decision rule: the chance grows with the hidden tiredness
            // value set up by TiredSeconds and only applies when nothing is held.
            DreamRandomChance = Config.Bind("Traum", "RandomSleepChance", 0.05f, "Höchste Chance alle 5 s, ohne Augen-zu einzuschlafen (nur ohne etwas in der Hand, wächst mit der Müdigkeit).");
            DreamTiredSeconds = Config.Bind("Traum", "TiredSeconds", 420f, "Sekunden, bis der versteckte Müdigkeitswert von 0 auf 1 steigt.");
            gameObject.AddComponent<DreamWorld>();
            gameObject.AddComponent<Dreamer>();
            // Bound after DreamWorld and Dreamer are added but before Hallucinations, so only
            // Hallucinations is sure to see it non-null during its own Awake.
            DreamHallucinations = Config.Bind("Traum", "Hallucinations", true, "Seltene kurze Kopien von Gegnern/Spielern im Augenwinkel, solange man träumt.");
            gameObject.AddComponent<Hallucinations>();
            ShadowValueFactor = Config.Bind("Schatten", "ValueFactor", 1.5f, "Wert einer freigeschalteten Schatten-Wertsache im Verhältnis zur Vorlage.");
            ShadowTollFactor = Config.Bind("Schatten", "TollFactor", 0.5f, "Schattenzoll: Anteil des Objektwerts, den der Boss bekommt, wenn ein Schattenobjekt zerbricht (ohne Fehler von Boss/Gepaktem). 0 = aus.");
            gameObject.AddComponent<ShadowObjects>();
            MahrEnabled = Config.Bind("Nachtmahr", "Enabled", true, "Nachtmahr im Traum an/aus.");
            MahrWarnSeconds = Config.Bind("Nachtmahr", "WarnSeconds", 45f, "Sekunden im Traum bis zu den Vorboten (Flüstern, Flackern, mehr Halluzinationen).");
            // Per the description, each mistake at shadow objects brings the appearance 10 s
            // earlier, so with the default 75 s, two mistakes give 55 s.
            MahrAppearSeconds = Config.Bind("Nachtmahr", "AppearSeconds", 75f, "Sekunden im Traum, bis er erscheint (Fehler an Schattenobjekten: je 10 s früher).");
            MahrSpeed = Config.Bind("Nachtmahr", "Speed", 3.2f, "Tempo (m/s), solange man nicht hinsieht.");
            MahrDamage = Config.Bind("Nachtmahr", "Damage", 8, "Schaden nach dem Aufwachen, wenn er einen erwischt (nie tödlich).");
            MahrVolume = Config.Bind("Nachtmahr", "Volume", 0.6f, "Lautstärke seiner Töne (0-1).");
            gameObject.AddComponent<Nightmare>();
            OracleEnabled = Config.Bind("Orakel", "Enabled", true, "Zufällige Besuche beim Orakel.");
            // Per the description, after the first random visit the chance for further visits in
            // the same level is multiplied by 0.25 each time.
            OracleMinutes = Config.Bind("Orakel", "AverageMinutes", 10f, "Durchschnittliche Minuten bis zu einem zufälligen Besuch (danach im selben Level x0,25 Chance je Besuch).");
            OracleVolume = Config.Bind("Orakel", "VoiceVolume", 0.8f, "Lautstärke der Orakelstimme (0-1).");
            gameObject.AddComponent<OracleVisits>();
            RiftEnabled = Config.Bind("Riss", "Enabled", true, "Einmal pro Level reißt die Welt zu zufälliger Zeit an Wand, Boden oder Decke auf (??? Kristall, Opfer, Wiederbelebung, Verbannung, Sprung).");
            RiftEarliest = Config.Bind("Riss", "EarliestSeconds", 45f, "Frühester Zeitpunkt nach Levelbeginn (Sekunden).");
            RiftLatest = Config.Bind("Riss", "LatestSeconds", 480f, "Spätester Zeitpunkt nach Levelbeginn (Sekunden).");
            RiftSeconds = Config.Bind("Riss", "OpenSeconds", 90f, "So lange bleibt der Riss offen.");
            gameObject.AddComponent<LevelRift>();
            TarotEnabled = Config.Bind("Tarot", "Enabled", true, "Monster, die einen Orb fallen lassen, können eine Tarotkarte verlieren (max. 2 pro Level, nach zwei Leveln ohne sicher).");
            // Per the description, each Card Reader tier in the team adds 5 percent to this base
            // chance, capped at 45 percent; with the default 0.20, three tiers give 0.35 and six
            // would give 0.50, cut to 0.45.
            TarotChance = Config.Bind("Tarot", "DropChance", 0.20f, "Grundchance pro Orb-Monster (Kartenleser: +5 % je Stufe im Team, max. 45 %).");
            gameObject.AddComponent<TarotCards>();
            gameObject.AddComponent<OracleGiftRunner>();
            gameObject.AddComponent<RewindRecorder>();
            gameObject.AddComponent<WorldRewind>();
            gameObject.AddComponent<EnemySync>();
            GhostSpeed = Config.Bind("Poltergeist", "FlySpeed", 3.5f, "Fluggeschwindigkeit (m/s).");
            GhostReach = Config.Bind("Poltergeist", "Reach", 4f, "Reichweite zum Greifen (m).");
            GhostItemMass = Config.Bind("Poltergeist", "MaxItemMass", 4f, "Schwerste Item-Masse, die ein Geist noch greifen kann.");
            GhostFlickerKey = Config.Bind("Poltergeist", "FlickerKey", UnityEngine.InputSystem.Key.F, "Taste: Lampen im Raum flackern lassen.");
            GhostFlickerSeconds = Config.Bind("Poltergeist", "FlickerSeconds", 4f, "Dauer des Flackerns (s).");
            gameObject.AddComponent<Poltergeist>();
            gameObject.AddComponent<VoiceRooms>();
            gameObject.AddComponent<BossMoney>();
            RadioKey = Config.Bind("Fähigkeiten", "RadioKey", UnityEngine.InputSystem.Key.H, "Taste halten: Funk zum Boss (Gepakter).");
            // Bound after the components before it are added, but before BossShop and
            // AbilityWheel, which come next.
            WheelKey = Config.Bind("Fähigkeiten", "WheelKey", "z", "Taste halten: Fähigkeiten-Rad (Beschriftung auf der eigenen Tastatur).");
            gameObject.AddComponent<BossShop>();
            gameObject.AddComponent<AbilityWheel>();
            gameObject.AddComponent<PactPowers>();
            HudOffsetX = Config.Bind("Anzeige", "TastenOffsetX", 0f, "Tastenanzeige unter der Ausdauer: Verschiebung nach rechts.");
            HudOffsetY = Config.Bind("Anzeige", "TastenOffsetY", 0f, "Tastenanzeige unter der Ausdauer: Verschiebung nach oben.");
            // Bound late, after most sound-producing components exist; Vol covers the time before
            // this line with its null fallback.
            ModVolume = Config.Bind("Ton", "Gesamtlautstaerke", 0.5f, "Lautstärke aller Geräusche der Mod (0-1), wirkt zusätzlich zu den einzelnen Reglern.");
            // Per its description, this entry is set back to false by the code that performs the
            // reset, not here.
            IntroReset = Config.Bind("Anzeige", "EinfuehrungZuruecksetzen", false,
                "true: Flüster-Einführung, erste Schritte und Pakt-Einführung beim nächsten Mal erneut zeigen (setzt sich selbst zurück).");
            gameObject.AddComponent<KeyHud>();
            gameObject.AddComponent<BossIntro>();
            // PatchAll scans this assembly for HarmonyPatch classes such as ChangeLevelPatch; it
            // runs after every Config.Bind above, so patch bodies that read these static entries
            // find them bound.
            new Harmony(Guid).PatchAll();
            // Registration follows patching and component setup, so BossState registers with
            // everything above already in place.
            BossState.Instance.Register();

            Logger.LogInfo($"{Name} {Version} geladen");
        }

        // ── Update: Mod-Marker in den Spieler-Eigenschaften setzen ──
        private void Update()
        {
            // The InRoom guard keeps LocalPlayer properties untouched outside a room, and the
            // ContainsKey check stops the call from repeating once the key is present in the local
            // copy of the player's properties.
            if (PhotonNetwork.InRoom && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Plugin.ModProp))
            {
                // Photon requires its own ExitGames Hashtable type for custom properties, not
                // System.Collections.Hashtable.
                var c = new ExitGames.Client.Photon.Hashtable(); c.Add(Plugin.ModProp, 1);
                PhotonNetwork.LocalPlayer.SetCustomProperties(c, null, null);
            }
        }
    }

    // ── Patch: auf dem Host die Fäden je Level neu spinnen ──
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class ChangeLevelPatch
    {
        /// <summary>
        /// Runs after RunManager.ChangeLevel returns; Harmony fills __instance with the RunManager
        /// and matches _completedLevel and _levelFailed to the original method's parameters by
        /// name, so these names must stay identical to it.
        /// </summary>
        static void Postfix(RunManager __instance, bool _completedLevel, bool _levelFailed)
        {
            // When no level is set, the log shows the text "null" instead of throwing on .name.
            string lvl = __instance.levelCurrent != null ? __instance.levelCurrent.name : "null";
            // Logged on every client, host or not, before the host check below.
            Plugin.Log.LogInfo($"[SelteRel] ChangeLevel -> {lvl} (completed={_completedLevel}, failed={_levelFailed}, levelsCompleted={__instance.levelsCompleted})");
            // Only the master client or a singleplayer game continues, and only when
            // SemiFunc.RunIsLevel is true; other clients and other run states stop after logging.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            // Called once per ChangeLevel that passes the check, so per-level host state in
            // BossState is rebuilt each time a level is entered.
            BossState.Instance.HostOnNewRunLevel();
        }
    }
}
