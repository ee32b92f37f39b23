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
    /// The trees the Mosskin carries: parts of his body named "MosskinTree..." go into the creature's hands (its bones
    /// whose names hold "Hand"), one a hand, and keep their own visibility there.
    /// </summary>
    internal partial class MosskinTrees : MonoBehaviour
    {
        public static void Attach(GameObject creature, GameObject body)
        {
            List<Transform> trees = new List<Transform>();
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("MosskinTree", StringComparison.Ordinal))
                {
                    trees.Add(t);
                }
            }

            List<Transform> hands = new List<Transform>();
            foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
            {
                if (!t.IsChildOf(body.transform) && t.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hands.Add(t);
                }
            }

            for (int i = 0; i < trees.Count && i < hands.Count; i++)
            {
                trees[i].SetParent(hands[i], false);
                if (trees[i].GetComponent<MosskinTrees>() == null)
                {
                    trees[i].gameObject.AddComponent<MosskinTrees>();
                }
            }
        }
    }
}
