using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A thrown spear or harpoon, or an arrow or bolt, that strikes by a fish in the water catches it: the fish goes
    /// into the thrower's bag, or lands at their feet when the bag is full, and the catch raises Fishing and the
    /// weapon's skill. The strike reaches 0.5 m plus 1.5 m at Fishing 100; the catch is sure at half chance plus
    /// the Fishing share, less a tenth for each level the fish has past the first.
    /// </summary>
    [HarmonyPatch]
    internal static partial class Spearfishing
    {
        public static Synced<bool> Enabled;

        /// <summary>Who threw or shot each projectile, and with what.</summary>
        private static readonly ConditionalWeakTable<Projectile, Shot> Shots = new ConditionalWeakTable<Projectile, Shot>();

        private sealed class Shot
        {
            internal Player By;
            internal Skills.SkillType Skill;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Thrown(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            Skills.SkillType skill = item != null ? item.m_shared.m_skillType : Skills.SkillType.None;
            if (owner is Player player && skill is Skills.SkillType.Spears or Skills.SkillType.Bows or Skills.SkillType.Crossbows)
            {
                Shots.AddOrUpdate(__instance, new Shot { By = player, Skill = skill });
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Strike(Projectile __instance, Vector3 hitPoint)
        {
            if (Enabled == null || !Enabled.Value || !Shots.TryGetValue(__instance, out Shot shot) || shot.By == null || shot.By != Player.m_localPlayer)
            {
                return;
            }
            Shots.Remove(__instance);
            float fishing = shot.By.GetSkills().GetSkillLevel(Skills.SkillType.Fishing) / 100f;
            Fish fish = Object.FindObjectsOfType<Fish>()
                .Where(f => !f.IsOutOfWater() && f.GetComponent<ItemDrop>() != null && Vector3.Distance(f.transform.position, hitPoint) <= 0.5f + 1.5f * fishing)
                .OrderBy(f => Vector3.Distance(f.transform.position, hitPoint)).FirstOrDefault();
            if (fish == null)
            {
                return;
            }
            ItemDrop.ItemData caught = fish.GetComponent<ItemDrop>().m_itemData.Clone();
            if (Random.value >= 0.5f + fishing - 0.1f * (caught.m_quality - 1))
            {
                shot.By.Message(MessageHud.MessageType.TopLeft, "The fish slipped away.");
                return;
            }
            if (!shot.By.GetInventory().CanAddItem(caught) || !shot.By.GetInventory().AddItem(caught))
            {
                ItemDrop.DropItem(caught, caught.m_stack, shot.By.transform.position, Quaternion.identity);
            }
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.Destroy();
            else Object.Destroy(fish.gameObject);
            shot.By.GetSkills().RaiseSkill(Skills.SkillType.Fishing, 1f);
            shot.By.GetSkills().RaiseSkill(shot.Skill, 1f);
            shot.By.Message(MessageHud.MessageType.TopLeft, "You caught " + caught.m_shared.m_name + ".");
        }
    }
}
