/*
 * Collects smelters from Unity's scan of the active objects in the loaded scenes, keeping those
 * whose ZNetView exists and is valid. A new list is built on every call, so the scan's cost grows
 * with the scene and callers may change the list freely.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class StationRegistry
    {
        /// <summary>Every smelting building standing in the world (a networked one, not a prefab).</summary>
        public static List<Smelter> Smelters()
        {
            List<Smelter> standing = new List<Smelter>();
            foreach (Smelter smelter in UnityEngine.Object.FindObjectsOfType<Smelter>())
            {
                ZNetView view = smelter.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) standing.Add(smelter);
            }
            return standing;
        }
    }
}
