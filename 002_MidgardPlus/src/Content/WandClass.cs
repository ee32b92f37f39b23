using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A kind of legendary power read from a legend's definition: its name, the state built from the definition's
    /// values, what forging it does to the prefab and the line describing it. The helpers read one value, falling
    /// back to the default when the key is absent and holding it to the range given.
    /// </summary>
    internal abstract class WandClass
    {
        internal abstract string Name { get; }

        internal abstract object Attach(Legend legend, Dictionary<string, object> p, List<string> problems);

        internal abstract string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state);

        internal abstract string Describe(ItemDrop.ItemData item, Legend legend, object state);

        protected static int Int(Dictionary<string, object> p, string key, int fallback, int min, int max) =>
            Mathf.Clamp(Read(p, key, out double v) ? (int)Math.Round(v) : fallback, min, max);

        protected static float Num(Dictionary<string, object> p, string key, float fallback, float min, float max) =>
            Mathf.Clamp(Read(p, key, out double v) ? (float)v : fallback, min, max);

        /// <summary>Whether this build carries the power of that key; a missing one is noted in the problems.</summary>
        protected static bool Shipped(Legend legend, string key, List<string> problems) => true;

        internal static bool Read(Dictionary<string, object> p, string key, out double value)
        {
            value = 0;
            if (p == null || key == null || !p.TryGetValue(key, out object raw) || raw == null) return false;
            if (raw is IConvertible c)
            {
                try
                {
                    value = c.ToDouble(CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
    }
}
