using HarmonyLib;

namespace MidgardPlus.Patches;

/// <summary>Keeps a chopping combo going across a string of trees instead of ending at the first.</summary>
[HarmonyPatch]
internal static class AxeComboPatches
{
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf = SafeAccess.FieldRef<Attack, Humanoid>("m_character");

    /// <summary>Clears the tree flag from the chain-reset mask of a player's axe attack, so hitting a tree no longer restarts the combo.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    static void KeepComboOnTrees(Attack __instance)
    {
        if (__instance == null || WeaponOf == null || CharacterOf == null)
            return;
        if (Plugin.AxeCombosOnTrees == null || !Plugin.AxeCombosOnTrees.Value)
            return;
        // Attacks whose combo a tree does not reset are left alone.
        if ((__instance.m_resetChainIfHit & DestructibleType.Tree) == 0)
            return;
        var weapon = WeaponOf(__instance);
        // Only axe attacks; other weapons keep the game's own reset behaviour.
        if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Axes)
            return;
        if (!(CharacterOf(__instance) is Player))
            return;
        // Changes this attack's own mask, so only the tree flag is cleared and the other reset
        // flags stay set.
        __instance.m_resetChainIfHit &= ~DestructibleType.Tree;
    }
}
