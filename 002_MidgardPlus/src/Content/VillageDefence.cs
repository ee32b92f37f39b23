using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A village's defenders shrug off its tier's share of every hit (VillageTiers.Defence): the factions' fighters of
    /// the side that holds the village they stand in.
    /// </summary>
    [HarmonyPatch]
    internal static class VillageDefence
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static void Shrug(Character __instance, HitData hit)
        {
            if (!VillageTiers.On || hit == null || __instance == null || __instance.IsPlayer())
            {
                return;
            }
            int side = Factions.FactionOf(__instance);
            if (side == 0 || !Factions.IsCreature(__instance.GetZDOID()))
            {
                return;
            }
            VillageLife.Place place = VillageLife.Near(__instance.transform.position, SettlementSiege.Range);
            float defence = place != null && VillageLife.ClanOf(place) == side ? VillageTiers.Defence(place) : 0f;
            if (defence > 0f)
            {
                hit.ApplyModifier(1f - defence);
            }
        }
    }
}
