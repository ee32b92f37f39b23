using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>A kind of crescent power, read like a <see cref="WandClass"/>: each value falls back to its default and is held to its range.</summary>
    internal abstract class CrescentClass
    {
        internal abstract string Name { get; }

        internal abstract object Attach(Legend legend, Dictionary<string, object> p, List<string> problems);

        internal abstract string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state);

        internal abstract string Describe(ItemDrop.ItemData item, Legend legend, object state);

        protected static int Count(Dictionary<string, object> p, string key, int fallback, int min, int max) =>
            Mathf.Clamp(WandClass.Read(p, key, out double v) ? (int)Math.Round(v) : fallback, min, max);

        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float min, float max) =>
            Mathf.Clamp(WandClass.Read(p, key, out double v) ? (float)v : fallback, min, max);
    }
}
