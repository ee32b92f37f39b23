/*
 * Checks two companion settings. The first is keeping a fallen companion's gear for the next one
 * called, which needs both the keep-gear and gear settings. The second is scaling a gatherer's
 * hits by the gatherer combat strength. The first test arms a warrior with a sword and wood and
 * kills it. It then checks that the next companion called arrives with both, while a third arrives
 * empty. The second test measures the health a troll loses to one 10-point slash credited to each
 * companion. Each test restores its own setting in a finally block, and the shared Dispose resets
 * the rest.
 */
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: a fallen companion's gear kept for the next one its horn calls, and the strength a companion hits at.</summary>
    public partial class MidgardCompanionsTests
    {
        [Fact]
        public void WithKeepTheirGearAFallenCompanionsGearComesBackWithTheNextOneCalled()
        {
            Player player = StartHost("Keeper");
            // KeepGear is put back in the finally block below, while CompanionGear.Setting is
            // reset by the class's Dispose.
            CompanionLevels.KeepGear.Entry.Value = true;
            CompanionGear.Setting.Entry.Value = true;
            try
            {
                CompanionBehaviour first = Blow(player);
                Humanoid hands = (Humanoid)first.Body;
                Inventory bag = hands.GetComponent<Container>().GetInventory();
                bag.AddItem(Stack("SwordIron", 1));
                bag.AddItem(Stack("Wood", 7));
                // 250 updates give the gear check time to take the sword out of the bag and into
                // its hand, so what is kept is a worn weapon and a bagged stack.
                Engine.Run(250);
                Assert.Equal("$item_sword_iron", hands.GetCurrentWeapon()?.m_shared.m_name);

                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1000f;
                // The same 1000-blunt hit with no attacker kills a companion in the death tests,
                // so it dies here too.
                hands.Damage(hit);
                Engine.Run(5);
                // Nothing lies on the ground: the sword it was given and its bag are kept.
                Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name is "$item_sword_iron" or "$item_wood");

                CompanionBehaviour next = Blow(player);
                Humanoid again = (Humanoid)next.Body;
                // Read straight after Blow's two updates: the kept wood is already in the new bag,
                // while equipping the sword waits for the next gear check.
                Assert.Equal(7, again.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
                Engine.Run(250);
                Assert.Equal("$item_sword_iron", again.GetCurrentWeapon()?.m_shared.m_name);

                // Kept once: a third companion comes with nothing.
                CompanionBehaviour third = Blow(player);
                // The third companion's Container is taken from the CompanionBehaviour's own
                // object, and an empty list shows nothing was kept twice.
                Assert.Empty(third.GetComponent<Container>().GetInventory().GetAllItems());
            }
            finally { CompanionLevels.KeepGear.Entry.Value = false; }
        }
    

        [Fact]
        public void AGathererHitsAtTheGathererCombatStrengthAndAWarriorInFull()
        {
            Player player = StartHost("Marshal");
            // 0.5 should halve a gatherer's hits, so a 10-point slash takes 5 health; the finally
            // block puts it back to 1.
            Plugin.GathererCombatStrength.Entry.Value = 0.5f;
            try
            {
                Character gatherer = Blow(player, "MP_GathererHorn").Body;
                // Blow fills slot 1 only when it is empty, so removing the gatherer horn makes the
                // next Blow add the default companion horn and call a warrior.
                player.GetInventory().RemoveItem(player.GetInventory().GetItemAt(0, 0));
                Character warrior = Blow(player).Body;
                // The troll is put 100 m ahead of the player, away from both companions.
                Character dummy = Spawn("Troll", player.transform.position + Vector3.forward * 100f);
                // The strength is set at the companions' next gear check, every 4 s.
                Engine.RunSeconds(5f);
                // Returns the health the troll loses to one 10-slash hit whose attacker is set to
                // the given companion, so the strength is judged through the attacker on the
                // HitData.
                float Hit(Character by)
                {
                    float before = dummy.GetHealth();
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 10f;
                    hit.SetAttacker(by);
                    dummy.Damage(hit);
                    return before - dummy.GetHealth();
                }
                // The comparison is to 3 decimal places: 10 × 0.5 = 5 for the gatherer, and the
                // warrior keeps the full 10.
                Assert.Equal(5f, Hit(gatherer), 3);
                Assert.Equal(10f, Hit(warrior), 3);
                // Set above 1 it counts as 1.
                Plugin.GathererCombatStrength.Entry.Value = 3f;
                // Another 5 seconds lets the next gear check pick up the new value before the
                // gatherer hits again.
                Engine.RunSeconds(5f);
                // A value of 3 is held to 1, so the gatherer now takes 10 × 1 = 10, the same as
                // the warrior.
                Assert.Equal(10f, Hit(gatherer), 3);
            }
            finally { Plugin.GathererCombatStrength.Entry.Value = 1f; }
        }
    }
}
