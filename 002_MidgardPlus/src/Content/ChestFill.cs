using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// A container's own fill order, and no other inventory's.
///
/// Whenever a container is asked for a free slot through <see cref="Inventory.FindEmptySlot"/>, the search is
/// turned to start from the top. Only the cell choice moves; what is free and what fits are left exactly as the
/// game has them.
/// <para>
/// <b>The player's own inventory never comes out of this.</b> Only inventories of containers that woke up in the
/// world are remembered, and the local player's inventory is checked by identity as well.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class ChestFill {
    /// <summary>
    /// The whole behaviour. When it is off, or the inventory asking is not a container's, the game is asked
    /// for a slot exactly as it always has been.
    /// </summary>
    internal static Synced<bool> FillFromTop;

    /// <summary>The number of remembered containers at which destroyed ones are pruned from the list.</summary>
    private const int Sweep = 512;

    /// <summary>
    /// One entry per container woken up this session, with its inventory.
    /// Cleaned up in <see cref="Prune"/> once it has grown large enough.
    /// </summary>
    private static readonly Dictionary<Container, Inventory> Bags = new();

    /// <summary>The same bags again, as a lookup by the inventory object the rest of the game hands around.</summary>
    private static readonly HashSet<Inventory> Known = new();

    /// <summary>
    /// Scratch list reused by Prune, because keys cannot be removed from Bags while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Container> Gone = new();

    private static bool On => FillFromTop != null && FillFromTop.Value;

    /// <summary>Whether this inventory belongs to a container in the world.</summary>
    internal static bool IsContainer(Inventory inventory) {
        return inventory != null && Known.Contains(inventory);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static void Remember(Container __instance) {
        if (__instance == null) { return; }
        Inventory bag = __instance.GetInventory();
        if (bag == null) { return; }
        // Pruning only at the threshold keeps the cost off most Awake calls; the list can still
        // grow past 512 when nothing is destroyed.
        if (Bags.Count >= Sweep) { Prune(); }
        Bags[__instance] = bag;
        Known.Add(bag);
    }

    private static void Prune() {
        Gone.Clear();
        foreach (KeyValuePair<Container, Inventory> bag in Bags) {
            // A destroyed Unity object compares equal to null, which is how dead containers are
            // found.
            if (bag.Key == null) { Gone.Add(bag.Key); }
        }
        if (Gone.Count == 0) { return; }
        foreach (Container dead in Gone) { Bags.Remove(dead); }
        Gone.Clear();
        // Known is rebuilt from the survivors rather than edited, because two containers could
        // share one inventory object.
        Known.Clear();
        foreach (KeyValuePair<Container, Inventory> bag in Bags) { Known.Add(bag.Value); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    private static void FirstFreeCell(Inventory __instance, ref bool topFirst) {
        // A caller already asking for top first is left alone, and only known container
        // inventories are changed.
        if (topFirst || !On || !IsContainer(__instance)) { return; }
        Player player = Player.m_localPlayer;
        // Checked by identity as a second guard, so the player's own inventory keeps the game's
        // order even if it was ever remembered.
        if (player != null && player.GetInventory() == __instance) { return; }
        topFirst = true;
    }
}
