// Stand-in for TextMesh Pro's text settings: font, size, alignment, overflow and wrapping as set;
// SetText formats its {0}/{1} placeholders; the preferred size is a plain estimate from the text.
using System;
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_FontAsset : UnityEngine.Object { }
    public partial class TMP_SpriteAsset : UnityEngine.Object { }

    public partial class TMP_Text
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public void SetText(string format, float arg0, float arg1) =>
            text = format.Replace("{0}", arg0.ToString(CultureInfo.InvariantCulture)).Replace("{1}", arg1.ToString(CultureInfo.InvariantCulture));

        /// <summary>About half the font size per character wide, one line high.</summary>
        public Vector2 GetPreferredValues(string value) => new Vector2((value ?? "").Length * fontSize * 0.5f, fontSize);
    }
}
