// Stand-in for the Unity engine's RectInt: an integer rectangle (position and size).
using System;

namespace UnityEngine
{
    public partial struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int xMin { get => x; set { width += x - value; x = value; } }
        public int yMin { get => y; set { height += y - value; y = value; } }
        public int xMax { get => x + width; set => width = value - x; }
        public int yMax { get => y + height; set => height = value - y; }
        public void SetMinMax(Vector2Int min, Vector2Int max) { x = min.x; y = min.y; width = max.x - min.x; height = max.y - min.y; }
    }
}
