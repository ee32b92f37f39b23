// 002 MidgardPlus's companion cook at a fermenter, which the stand-in tells whether a roof covers; run from the plugin's start.
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardCompanionsTests
    {
        [Fact]
        public void CookLeavesAnUncoveredFermenterUntilItIsRoofed()
        {
            (Player player, CompanionBehaviour companion, Container chest, CookingStation oven) = Kitchen("Roofer");
            GameObject go = new GameObject("fermenter") { layer = LayerMask.NameToLayer("piece") };
            go.transform.position = oven.transform.position + new Vector3(2f, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<Piece>().SetCreator(player.GetPlayerID());
            Fermenter barrel = go.AddComponent<Fermenter>();
            barrel.m_name = "$piece_fermenter";
            barrel.m_fermentationDuration = 1000.0;
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>(), m_to = ObjectDB.instance.GetItemPrefab("Blueberries").GetComponent<ItemDrop>(), m_producedItems = 2 });
            // More than one: the companion eats from the chest while it waits.
            chest.GetInventory().AddItem(Stack("Raspberry", 5));
            Engine.Run(2);

            // Tapping the use key with three frames run has to leave the companion on the Cook
            // job, kept as an int under MP_Job in its ZDO, before the roof matters.
            Input.Tap(KeyCode.E);
            Engine.Run(3);
            ZDO vat = go.GetComponent<ZNetView>().GetZDO();
            Assert.Equal((int)JobKind.Cook, companion.Zdo.GetInt("MP_Job", 0));
            // Under the open sky the barrel is left alone.
            Engine.RunSeconds(8f);
            // After eight seconds under open sky the barrel's stored content is still 0, so the
            // cook has put nothing in.
            Assert.Equal(0, vat.GetInt(ZDOVars.s_content, 0));

            // A 12 m square slab 3 m above the barrel, on the piece layer, covers it; the cook
            // must then fill it within the run's limit.
            GameObject roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
            roof.transform.position = go.transform.position + new Vector3(0f, 3f, 0f);
            roof.AddComponent<BoxCollider>().size = new Vector3(12f, 0.2f, 12f);
            Assert.True(Engine.RunUntil(() => vat.GetInt(ZDOVars.s_content, 0) != 0));
            // Companion jobs are switched off and the roof destroyed before the game stops, so
            // neither carries into the next test.
            Plugin.CompanionJobs.Entry.Value = false;
            Object.DestroyImmediate(roof);
            GameStart.Stop();
        }
    }
}
