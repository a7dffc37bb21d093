using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelteRel
{
    // Farbe und Ton kommen aus den Objekten, die die Welt schon selbst mitbringt:
    // Oberflächen aus den Möbeln des Raums (die haben Texturen),
    // Texte aus der Anzeige der Zielzone und Klänge aus den Schaltern der Zielzone.
    internal static class ShadowStyle
    {
        /// <summary>
        /// Materials are reused by a key built from colour, gloss, metal and emission.
        /// </summary>
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static Shader standard;
        /// <summary>
        /// Shader.Find runs only once. A missing shader stays missing for the rest of the session.
        /// </summary>
        private static bool searched;

        private static readonly string[] Furniture =
        {
            "wood", "table", "desk", "cabinet", "shelf", "dresser", "drawer", "counter", "plank",
        };

        public static Shader StandardShader
        {
            get
            {
                // The one-time search runs inside Lit, and as a side effect this caches a plain
                // white material.
                if (!searched) Lit(Color.white);
                return standard;
            }
        }

        // 'Standard' gehört zu Unitys eingebauter Renderstufe und fehlt in manchen
        // Projekten. Deshalb zuerst nachsehen, ob er wirklich vorhanden ist.
        /// <summary>Oberfläche aus fester Farbe; mit Glanz und Leuchten, wenn der Standard-Shader vorhanden ist,
        /// sonst eine flache Farbe.</summary>
        public static Material Lit(Color albedo, float smooth = 0.25f, float metal = 0f, Color? emission = null)
        {
            // Glanz, Metall und Leuchtfarbe gehören zur Zwischenspeicher-Kennung, sonst bekäme
            // der blanke Turm dieselbe Oberfläche wie der rosige.
            string key = albedo + "" + smooth + "" + metal + "" + emission;
            Material c;
            // A cached material that Unity has destroyed compares equal to null and gets rebuilt.
            if (cache.TryGetValue(key, out c) && c != null) return c;
            if (!searched)
            {
                searched = true;
                standard = Shader.Find("Standard");
                Plugin.Log.LogInfo(standard != null
                    ? "[SelteRel][SCHATTEN] Rätsel: Standard-Shader gefunden"
                    : "[SelteRel][SCHATTEN] Rätsel: kein Standard-Shader, flache Farben");
            }
            // The flat fallback is cached under the same key, so later calls return it directly.
            if (standard == null) return cache[key] = Outline.Solid(albedo, 2);

            var m = new Material(standard) { name = "SelteRel_Lit", color = albedo };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            if (emission != null)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission.Value);
                // The glow only colours the surface itself and does not feed global illumination.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            return cache[key] = m;
        }

        /// <summary>Passende Oberfläche für die Räume: ein Holzwerkstück aus der Welt,
        /// sonst ein dunkles Technikbraun, das zur Zielzone passt.</summary>
        public static Material Furnish(DreamRoom room)
        {
            var root = room != null ? room.root : null;
            if (root != null)
                foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = r.sharedMaterial;
                    // Untextured materials are skipped, so only real wood surfaces qualify.
                    if (m == null || m.mainTexture == null) continue;
                    string name = m.name.ToLowerInvariant();
                    // Returns the room's shared material itself. Changing it would also change the
                    // furniture it came from.
                    if (Furniture.Any(f => name.Contains(f))) return m;
                }
            return Lit(new Color(0.16f, 0.10f, 0.07f), 0.2f);
        }

        private static ExtractionPoint Extraction()
        {
            // Scans the scene on every call, and Play calls it each time a sound plays.
            var found = Object.FindObjectsOfType<ExtractionPoint>();
            return found.Length > 0 ? found[0] : null;
        }

        // Schrift und Leuchtfarbe: die Anzeige der Zielzone, sonst die erste
        // TextMeshPro-Anzeige in der Szene. So wirken die Texte wie aus der Welt.
        private static TMP_FontAsset font;
        private static Material fontMat;
        /// <summary>
        /// Green is used when no extraction display is found.
        /// </summary>
        private static Color screenColor = new Color(0.45f, 1f, 0.45f);

        private static void FindFont()
        {
            // Once a font is found it is kept. Until then every call searches again.
            if (font != null) return;
            var e = Extraction();
            var display = e != null ? e.haulGoalScreen : null;
            if (display != null)
            {
                font = display.font;
                fontMat = display.fontSharedMaterial;
                screenColor = display.color;
            }
            if (font == null)
            {
                var any = Object.FindObjectsOfType<TextMeshPro>();
                // The fallback takes only the font. Material and colour stay at their defaults.
                font = any.Select(t => t.font).FirstOrDefault(f => f != null);
            }
        }

        public enum Sfx { Click, Step, Wrong, Solved, Broken }

        /// <summary>Bildschirm im Stil der Zielzonen-Anzeige: dunkler Rahmen, leuchtende Zeile.</summary>
        public static TextMeshPro Screen(Transform parent, Vector3 pos, Quaternion rot,
                                         Vector2 size, out GameObject plate)
        {
            FindFont();
            plate = new GameObject("Anzeige");
            plate.transform.SetParent(parent, false);
            plate.transform.SetPositionAndRotation(pos, rot);

            // The frame is 4 cm larger than the pane, 3.5 cm deep, and set 1.8 cm behind it along
            // the facing direction.
            PuzzleKit.Make(plate.transform, MeshKit.BevelBox(new Vector3(size.x + 0.04f, size.y + 0.04f, 0.035f), 0.008f),
                Lit(new Color(0.05f, 0.05f, 0.055f), 0.55f, 0.6f), pos + rot * Vector3.forward * 0.018f, rot)
                .transform.SetParent(plate.transform, true);

            // Die Scheibe selbst dunkel mit schwachem grünem Leuchten.
            PuzzleKit.Make(plate.transform, MeshKit.BevelBox(new Vector3(size.x, size.y, 0.004f), 0.002f),
                Lit(new Color(0.01f, 0.02f, 0.01f), 0.9f, 0f, new Color(0.01f, 0.05f, 0.015f)),
                pos - rot * Vector3.forward * 0.001f, rot).transform.SetParent(plate.transform, true);

            var go = new GameObject("Text");
            go.transform.SetParent(plate.transform, false);
            // The text sits 6 mm in front of the pane's centre, ahead of its front face, so the
            // pane does not cover it.
            go.transform.SetPositionAndRotation(pos - rot * Vector3.forward * 0.006f, rot);
            var tm = go.AddComponent<TextMeshPro>();
            if (font != null) tm.font = font;
            if (fontMat != null) tm.fontSharedMaterial = fontMat;
            tm.color = screenColor;
            tm.alignment = TextAlignmentOptions.Center;
            tm.enableWordWrapping = false;
            tm.enableAutoSizing = true;
            tm.fontSizeMin = 0.1f;
            tm.fontSizeMax = 2f;
            // Etwas Luft zum Rand lassen.
            tm.rectTransform.sizeDelta = size * 0.92f;
            tm.richText = true;
            // Screens start blank; callers fill in the text.
            tm.text = "";
            return tm;
        }

        public static Color ScreenColor { get { FindFont(); return screenColor; } }

        /// <summary>Schlichte Beschriftung in Spielschrift.</summary>
        public static TextMeshPro Label(Transform parent, string text, Vector3 pos, Quaternion rot,
                                        Vector2 size, Color color)
        {
            FindFont();
            var go = new GameObject("Schrift");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            var tm = go.AddComponent<TextMeshPro>();
            if (font != null) tm.font = font;
            tm.color = color;
            tm.alignment = TextAlignmentOptions.Center;
            tm.enableWordWrapping = false;
            tm.enableAutoSizing = true;
            tm.fontSizeMin = 0.1f;
            tm.fontSizeMax = 3f;
            tm.rectTransform.sizeDelta = size;
            tm.text = text;
            return tm;
        }

        /// <summary>Geräusch der Welt je nach Anlass; Zielzonen-Schalter als Quelle,
        /// der eingebaute Synthesizer des Mods nur dann, wenn der Rahmen nichts hergibt.</summary>
        public static void Play(Sfx kind, Vector3 pos, float volume = 1f)
        {
            var e = Extraction();
            Sound s = null;
            if (e != null)
                switch (kind)
                {
                    case Sfx.Click:  s = e.soundButton; break;
                    case Sfx.Step:   s = e.soundHaulIncrease; break;
                    case Sfx.Wrong:  s = e.soundHaulDecrease ?? e.soundCancel; break;
                    case Sfx.Solved: s = e.soundSuccess; break;
                    case Sfx.Broken: s = e.soundCancel; break;
                }
            // Nur ein Klang mit Stichproben wird gespielt, mit der Lautstärke des Mods.
            if (s != null && s.Sounds != null && s.Sounds.Length > 0)
                s.Play(pos, volume * Plugin.Vol);
            else switch (kind)
            {
                case Sfx.Click:  Synth.Play(Synth.Click(), pos, 0.4f * volume, true, 1f, 8f, false); break;
                case Sfx.Step:   Synth.Play(Synth.Tone(), pos, 0.35f * volume, true, 1.5f, 10f, false); break;
                case Sfx.Solved: Synth.Play(Synth.Tone(), pos, 0.5f * volume, true, 2f, 12f, false); break;
                // In the fallback, Wrong and Broken both use the crystal break sound.
                default: SoulSounds.Break(pos); break;
            }
        }
    }
}
