using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches
{
    /// <summary>Lets the list be searched by typing, wherever the recipes come from - forge, wand, cauldron or table.</summary>
    [HarmonyPatch]
    internal static class CraftSearchPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void AddSearchField(InventoryGui __instance) => CraftSearch.Ensure(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void FilterRecipes(InventoryGui __instance) => CraftSearch.Filter(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void ClearSearch() => CraftSearch.Closed();

        // The game asks the chat whether it has focus before it hands a key to anything else - typing in the box stays typing.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        private static void TypingInSearch(ref bool __result)
        {
            // Only ever turns the answer to true, so a focused chat is never hidden.
            if (!__result && CraftSearch.Typing) __result = true;
        }
    }
}
