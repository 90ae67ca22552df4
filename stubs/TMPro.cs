// Stand-in for the engine's text package (TMPro): a text graphic holding its text and style,
// font assets and the default font. No glyphs are laid out or drawn.
// Written from what src/, the host example and the tests call.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Bottom = 1026 }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}
