using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The mod's own icons by name. The art is not in this build, so each name gets a blank placeholder sprite of
    /// its own, made once and kept.
    /// </summary>
    internal static partial class Art
    {
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Sprite Sprite(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            if (!Made.TryGetValue(prefabName, out Sprite sprite) || sprite == null)
            {
                Texture2D blank = new Texture2D(64, 64);
                blank.name = prefabName;
                sprite = UnityEngine.Sprite.Create(blank, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                sprite.name = prefabName;
                Made[prefabName] = sprite;
            }
            return sprite;
        }
    }
}
