// Stand-in for TextMeshPro: text components holding what is set; preferred size from a fixed-advance layout.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;

        // Rich-text tags take no room; each character advances half the font size; a line is 1.2 font sizes high. Width 0 means no wrapping.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            text = Regex.Replace(text, "<[^>]*>", "");
            float advance = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                int chars = line.Length;
                int perLine = enableWordWrapping && width > 0f ? Mathf.Max(1, (int)(width / advance)) : int.MaxValue;
                int used = 0;
                // Lines break after exactly perLine characters here, unlike TextMeshPro, which
                // wraps at word boundaries; width 90 at fontSize 36 gives 5 characters a line, so
                // 12 characters take 3 lines.
                do { int n = Mathf.Min(perLine, chars - used); widest = Mathf.Max(widest, n * advance); used += n; lines++; } while (used < chars);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
