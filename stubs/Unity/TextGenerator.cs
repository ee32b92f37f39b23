// Stand-in for the Unity engine's TextGenerator: TextGenerator, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class TextGenerator { }
}

namespace UnityEngine
{
    public partial class TextGenerator
    {
        public List<UICharInfo> characters { get; } = new List<UICharInfo>();
        public List<UILineInfo> lines { get; } = new List<UILineInfo>();

        /// <summary>Lays the text out in one line per text line, each character as wide as half the font size.</summary>
        public bool Populate(string text, TextGenerationSettings settings)
        {
            characters.Clear();
            lines.Clear();
            // Unity lays text out from the font's glyph metrics; this stub gives every character a
            // width of half the font size and starts a new line only at a newline.
            float size = settings.fontSize > 0 ? settings.fontSize : 14;
            float y = 0f, x = 0f;
            lines.Add(new UILineInfo { startCharIdx = 0, topY = 0f, height = size });
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                characters.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = size / 2f });
                x += size / 2f;
                if (text[i] == '\n')
                {
                    y -= size;
                    x = 0f;
                    lines.Add(new UILineInfo { startCharIdx = i + 1, topY = y, height = size });
                }
            }
            return true;
        }
    }

    public partial struct TextGenerationSettings
    {
        public int fontSize;
        public Vector2 generationExtents;
    }

    public partial struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public partial struct UILineInfo
    {
        public int startCharIdx;
        public float height;
        public float topY;
    }
}
