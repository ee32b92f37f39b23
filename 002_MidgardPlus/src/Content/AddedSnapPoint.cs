using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    // Marks a snap point that Midgard+ added itself, so it can be stripped
    // back out later without touching any snap point that shipped with the
    // game.
    sealed internal class AddedSnapPoint : MonoBehaviour
    {
        internal const string Chest = "chest";
        internal const string Wall = "wall";
        internal const string Extra = "extra";
        internal const string Fence = "fence";
        internal const string Hearth = "hearth";

        // Which family added it.
        internal string Owner;

        /// <summary>
        /// Remove every direct child of <paramref name="prefab"/> that this
        /// owner added. Returns how many were there.
        /// </summary>
        internal static int Strip(GameObject prefab, string owner)
        {
            if (prefab == null)
            {
                return 0;
            }

            Transform set = prefab.transform;
            // Children are collected first and destroyed after the loop, because destroying inside
            // it would shift the child indices and skip siblings.
            var victims = new List<GameObject>();
            for (int i = 0; i < set.childCount; i++)
            {
                Transform child = set.GetChild(i);
                AddedSnapPoint mark = child.GetComponent<AddedSnapPoint>();
                // A null owner matches only marks whose Owner is also null, and unmarked children
                // are never removed.
                if (mark != null && mark.Owner == owner)
                {
                    victims.Add(child.gameObject);
                }
            }
            foreach (GameObject victim in victims)
            {
                // DestroyImmediate is used so the returned count matches what is already gone from
                // the prefab.
                Object.DestroyImmediate(victim);
            }
            return victims.Count;
        }
    }
}
