// Stand-in for TextMeshPro (TMPro): texts keep their string and settings; textBounds is a simple monospaced layout.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft, Center, Bottom }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { public Material material; }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, outlineWidth;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public int maxVisibleCharacters = 99999;
        public Color32 outlineColor;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // Each character is half the font size wide, each line 1.2 font sizes high, placed in the rect by the alignment.
        public Bounds textBounds
        {
            get
            {
                string s = richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
                if (s.Trim().Length == 0) return default;
                var lines = s.Split('\n');
                // Auto-sizing, word wrapping, font style and maxVisibleCharacters are not applied
                // here, while TextMeshPro fits the size between fontSizeMin and fontSizeMax and
                // wraps lines to the rect.
                float w = lines.Max(l => l.Length) * fontSize * 0.5f, h = lines.Length * fontSize * 1.2f;
                RectTransform r = rectTransform; Vector2 z = r.size; float lx = -r.pivot.x * z.x, ly = -r.pivot.y * z.y;
                float x = alignment == TextAlignmentOptions.TopLeft ? lx + w / 2 : lx + z.x / 2;
                float y = alignment == TextAlignmentOptions.TopLeft ? ly + z.y - h / 2 : alignment == TextAlignmentOptions.Bottom ? ly + h / 2 : ly + z.y / 2;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(w, h, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
