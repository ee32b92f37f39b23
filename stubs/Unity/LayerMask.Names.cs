// Stand-in for the Unity engine's layer names: a fixed table of the game's layers, and the mask of
// a set of names (GetMask).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12, ["Default_small"] = 13,
            ["piece_nonsolid"] = 16, ["static_solid"] = 15, ["vehicle"] = 28,
        };

        public static int NameToLayer(string layerName) => layerName != null && s_layers.TryGetValue(layerName, out int layer) ? layer : -1;

        private static int Mask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
