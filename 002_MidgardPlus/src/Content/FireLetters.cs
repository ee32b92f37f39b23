using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The letters a name is written in fire with: each letter (Latin or rune) is a few straight
    /// strokes on a grid <see cref="Height"/> high, and each stroke is one four-sided piece.
    /// </summary>
    internal static partial class FireLetters
    {
        /// <summary>How high a letter stands, in the letters' own units.</summary>
        public static float Height = 8f;

        private const float Stroke = 1f;
        private const float Advance = 6f;
        private const float Gap = 2f;

        // Strokes as "x,y x,y" pairs on a 4 × 8 grid, split by '|'.
        private static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            ['A'] = "0,0 2,8|2,8 4,0|1,3 3,3", ['B'] = "0,0 0,8|0,8 3,8|3,8 4,6|4,6 3,4|0,4 3,4|3,4 4,2|4,2 3,0|3,0 0,0",
            ['C'] = "4,8 0,8|0,8 0,0|0,0 4,0", ['D'] = "0,0 0,8|0,8 3,8|3,8 4,6|4,6 4,2|4,2 3,0|3,0 0,0",
            ['E'] = "4,8 0,8|0,8 0,0|0,0 4,0|0,4 3,4", ['F'] = "4,8 0,8|0,8 0,0|0,4 3,4",
            ['G'] = "4,8 0,8|0,8 0,0|0,0 4,0|4,0 4,4|4,4 2,4", ['H'] = "0,0 0,8|4,0 4,8|0,4 4,4",
            ['I'] = "2,0 2,8|0,8 4,8|0,0 4,0", ['J'] = "4,8 4,0|4,0 0,0|0,0 0,2",
            ['K'] = "0,0 0,8|4,8 0,4|0,4 4,0", ['L'] = "0,8 0,0|0,0 4,0",
            ['M'] = "0,0 0,8|0,8 2,4|2,4 4,8|4,8 4,0", ['N'] = "0,0 0,8|0,8 4,0|4,0 4,8",
            ['O'] = "0,0 0,8|0,8 4,8|4,8 4,0|4,0 0,0", ['P'] = "0,0 0,8|0,8 4,8|4,8 4,4|4,4 0,4",
            ['Q'] = "0,0 0,8|0,8 4,8|4,8 4,0|4,0 0,0|2,2 4,0", ['R'] = "0,0 0,8|0,8 4,8|4,8 4,4|4,4 0,4|1,4 4,0",
            ['S'] = "4,8 0,8|0,8 0,4|0,4 4,4|4,4 4,0|4,0 0,0", ['T'] = "0,8 4,8|2,8 2,0",
            ['U'] = "0,8 0,0|0,0 4,0|4,0 4,8", ['V'] = "0,8 2,0|2,0 4,8",
            ['W'] = "0,8 1,0|1,0 2,4|2,4 3,0|3,0 4,8", ['X'] = "0,0 4,8|0,8 4,0",
            ['Y'] = "0,8 2,4|4,8 2,4|2,4 2,0", ['Z'] = "0,8 4,8|4,8 0,0|0,0 4,0",
            ['ᚠ'] = "0,0 0,8|0,5 3,8|0,2 3,5", ['ᚢ'] = "0,0 0,8|0,8 4,5|4,5 4,0",
            ['ᚦ'] = "0,0 0,8|0,6 3,4|3,4 0,2", ['ᚨ'] = "0,0 0,8|0,8 3,5|0,5 3,2",
            ['ᚱ'] = "0,0 0,8|0,8 3,6|3,6 0,4|0,4 3,0", ['ᚲ'] = "3,8 0,4|0,4 3,0",
            ['ᚷ'] = "0,0 4,8|4,0 0,8", ['ᚹ'] = "0,0 0,8|0,8 3,6|3,6 0,4",
            ['ᚺ'] = "0,0 0,8|4,0 4,8|0,6 4,2", ['ᚾ'] = "2,0 2,8|0,5 4,3",
            ['ᛁ'] = "2,0 2,8", ['ᛃ'] = "2,7 0,5|0,5 2,3|2,5 4,3|4,3 2,1",
            ['ᛈ'] = "0,0 0,8|0,8 3,6|0,0 3,2", ['ᛉ'] = "2,0 2,8|2,5 0,8|2,5 4,8",
            ['ᛊ'] = "3,8 0,5|0,5 4,3|4,3 1,0", ['ᛏ'] = "2,0 2,8|2,8 0,6|2,8 4,6",
            ['ᛒ'] = "0,0 0,8|0,8 3,6|3,6 0,4|0,4 3,2|3,2 0,0", ['ᛖ'] = "0,0 0,8|4,0 4,8|0,8 2,5|2,5 4,8",
            ['ᛗ'] = "0,0 0,8|4,0 4,8|0,8 4,4|4,8 0,4", ['ᛚ'] = "0,0 0,8|0,8 3,6",
            ['ᛞ'] = "0,0 0,8|4,0 4,8|0,8 4,0|0,0 4,8", ['ᛟ'] = "2,8 0,6|2,8 4,6|0,6 4,0|4,6 0,0",
        };

        // The runes the Latin letters are written in; "th" is one rune.
        private const string Latin = "abcdefghijklmnopqrstuvwxyz";
        private static readonly string[] Futhark =
        {
            "ᚨ", "ᛒ", "ᚲ", "ᛞ", "ᛖ", "ᚠ", "ᚷ", "ᚺ", "ᛁ", "ᛃ", "ᚲ", "ᛚ", "ᛗ",
            "ᚾ", "ᛟ", "ᛈ", "ᚲ", "ᚱ", "ᛊ", "ᛏ", "ᚢ", "ᚹ", "ᚹ", "ᚲᛊ", "ᛁ", "ᛉ",
        };

        /// <summary>The text in runes; what is not a Latin letter stays as it is.</summary>
        public static string Runes(string text)
        {
            StringBuilder runes = new StringBuilder();
            string lower = (text ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                if (lower[i] == 't' && i + 1 < lower.Length && lower[i + 1] == 'h')
                {
                    runes.Append('ᚦ');
                    i++;
                    continue;
                }
                int at = Latin.IndexOf(lower[i]);
                runes.Append(at >= 0 ? Futhark[at] : lower[i].ToString());
            }
            return runes.ToString();
        }

        /// <summary>
        /// The pieces of the text: one four-sided piece per stroke, each widened on every side by
        /// <paramref name="widen"/>, at most <paramref name="mostShapes"/> of them. A letter
        /// without strokes (a space, an unknown sign) only takes its room.
        /// </summary>
        public static List<Vector2[]> Shapes(string text, float widen, int mostShapes)
        {
            List<Vector2[]> shapes = new List<Vector2[]>();
            string upper = (text ?? "").ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                if (!Glyphs.TryGetValue(upper[i], out string glyph))
                {
                    continue;
                }
                Vector2 offset = new Vector2(i * Advance, 0f);
                foreach (string stroke in glyph.Split('|'))
                {
                    if (shapes.Count >= mostShapes)
                    {
                        return shapes;
                    }
                    string[] ends = stroke.Split(' ');
                    Vector2 a = Point(ends[0]) + offset;
                    Vector2 b = Point(ends[1]) + offset;
                    Vector2 along = (b - a).normalized;
                    Vector2 side = new Vector2(-along.y, along.x);
                    // Square ends half a stroke long, so strokes meet at their corners.
                    float half = Stroke * 0.5f + widen;
                    a -= along * half;
                    b += along * half;
                    shapes.Add(new[] { a - side * half, b - side * half, b + side * half, a + side * half });
                }
            }
            return shapes;
        }

        /// <summary>How wide the text is written, in the letters' own units.</summary>
        public static float Width(string text)
        {
            int letters = text != null ? text.Length : 0;
            return letters == 0 ? 0f : letters * Advance - Gap;
        }

        private static Vector2 Point(string pair)
        {
            string[] xy = pair.Split(',');
            return new Vector2(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
