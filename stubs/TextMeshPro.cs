// Stand-in for TextMeshPro: the text component's settings, its text and a plain measure of it
// (each character half the font size wide, each line one font size high).
using System;
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public float fontSize = 36;
        public Color color;
        public bool richText = true;
        public bool raycastTarget = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public string text = "";

        public RectTransform rectTransform => transform as RectTransform;

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string[] lines = text.Split('\n');
            return new Vector2(lines.Max(line => line.TrimEnd('\r').Length) * fontSize / 2, lines.Length * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
