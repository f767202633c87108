// Stand-in for the TextMeshPro package: UI text as a component that keeps its text and its
// settings, and the font asset it borrows. Nothing is drawn. Written for this project.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
        MidlineLeft, Midline, MidlineRight,
        BottomLeft, Bottom, BottomRight,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Truncate,
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
    }
}
