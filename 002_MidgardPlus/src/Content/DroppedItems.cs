using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The game's clearing of dropped items, with its own rules kept: the wait is Dropped items vanish after (0:
    /// never); with Dropped items stay in safe places nothing vanishes inside an active ward, in a player base or
    /// within 20 m of a grave, and crafted gear and rarity loot never; with Dropped items tidy into chests an item
    /// whose time is up goes into a chest with room within 10 m instead, one Chests collect items on the ground
    /// would use.
    /// </summary>
    [HarmonyPatch]
    internal static partial class DroppedItems
    {
        public static Synced<bool> IntoChests;
        public static Synced<bool> SafePlaces;
        public static Synced<int> VanishMinutes;

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
        private static IEnumerable<CodeInstruction> OwnRules(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction op in code)
            {
                if (op.opcode == OpCodes.Ldc_R8 && (double)op.operand == 3600.0)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(op);
                    yield return CodeInstruction.Call(typeof(DroppedItems), nameof(Seconds));
                }
                else if (op.Calls(AccessTools.Method(typeof(ZNetView), nameof(ZNetView.Destroy))))
                {
                    yield return CodeInstruction.Call(typeof(DroppedItems), nameof(Vanish)).MoveLabelsFrom(op);
                }
                else
                {
                    yield return op;
                }
            }
        }

        /// <summary>How long this drop may lie before it vanishes.</summary>
        private static double Seconds(ItemDrop drop)
        {
            int minutes = VanishMinutes?.Value ?? 60;
            return minutes <= 0 || SafePlaces != null && SafePlaces.Value && Safe(drop) ? double.MaxValue : minutes * 60.0;
        }

        private static bool Safe(ItemDrop drop)
        {
            ItemDrop.ItemData item = drop.m_itemData;
            Vector3 at = drop.transform.position;
            return ItemTuning.NeverStacks(item) && item.m_crafterID != 0L || SupporterLegendaries.Of(item.m_shared) != null
                || PrivateArea.CheckInPrivateArea(at) || EffectArea.IsPointInsideArea(at + Vector3.up, EffectArea.Type.PlayerBase) != null
                || ContainerRegistry.Live().Any(box => box.GetComponent<TombStone>() != null && Vector3.Distance(box.transform.position, at) <= 20f);
        }

        private static void Vanish(ZNetView view)
        {
            ItemDrop drop = view.GetComponent<ItemDrop>();
            if (IntoChests != null && IntoChests.Value && drop != null && GroundStore.StoreNow(drop, drop.transform.position, 10f))
            {
                return;
            }
            view.Destroy();
        }
    }
}
