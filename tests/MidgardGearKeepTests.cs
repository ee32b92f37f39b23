using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus, issue 17: a fallen companion's gear kept for the next one its horn calls.</summary>
    public partial class MidgardCompanionsTests
    {
        [Fact]
        public void WithKeepTheirGearAFallenCompanionsGearComesBackWithTheNextOneCalled()
        {
            Player player = StartHost("Keeper");
            CompanionLevels.KeepGear.Entry.Value = true;
            CompanionGear.Setting.Entry.Value = true;
            try
            {
                CompanionBehaviour first = Blow(player);
                Humanoid hands = (Humanoid)first.Body;
                Inventory bag = hands.GetComponent<Container>().GetInventory();
                bag.AddItem(Stack("SwordIron", 1));
                bag.AddItem(Stack("Wood", 7));
                Engine.Run(250);
                Assert.Equal("$item_sword_iron", hands.GetCurrentWeapon()?.m_shared.m_name);

                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1000f;
                hands.Damage(hit);
                Engine.Run(5);
                // Nothing lies on the ground: the sword it was given and its bag are kept.
                Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name is "$item_sword_iron" or "$item_wood");

                CompanionBehaviour next = Blow(player);
                Humanoid again = (Humanoid)next.Body;
                Assert.Equal(7, again.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
                Engine.Run(250);
                Assert.Equal("$item_sword_iron", again.GetCurrentWeapon()?.m_shared.m_name);

                // Kept once: a third companion comes with nothing.
                CompanionBehaviour third = Blow(player);
                Assert.Empty(third.GetComponent<Container>().GetInventory().GetAllItems());
            }
            finally { CompanionLevels.KeepGear.Entry.Value = false; }
        }
    }
}
