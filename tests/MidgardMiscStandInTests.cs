// 002 MidgardPlus's chest, storage and farming jobs whose result the stand-in works out (a chest's privacy and the
// open chest's title, the grower's farming skill), run from the plugin's start.
using System.Linq;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardMiscTests
    {
        /// <summary>
        /// An enemy's private chest and your own private chest are checked in turn. The rename key
        /// on a private chest built by another player (ID one above the local one) opens no name
        /// prompt and shows $msg_cantopen. On your own private chest the same key opens it, and the
        /// typed name then titles the opened inventory window.
        /// </summary>
        [Fact]
        public void AnothersPrivateChestCannotBeRenamedAndAnOpenNamedChestIsTitledByItsName()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(ChestNames.Enabled, true);
            ChestNames.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.N);
            try
            {
                Container theirs = Chest(new Vector3(0, 0, 2), me.GetPlayerID() + 1);
                theirs.m_privacy = Container.PrivacySetting.Private;
                Made.Add(theirs.gameObject);
                Engine.Run(1);
                Input.Tap(KeyCode.N); Engine.Run(2);
                Assert.False(TextInput.IsVisible());
                Assert.Equal("$msg_cantopen", LastMessage());
                // The first chest is destroyed before the second is made at the same spot, so what
                // the player aims at afterwards is the new chest.
                Object.DestroyImmediate(theirs.gameObject);

                Container mine = Chest(new Vector3(0, 0, 2), me.GetPlayerID());
                mine.m_privacy = Container.PrivacySetting.Private;
                Made.Add(mine.gameObject);
                Engine.Run(1);
                Input.Tap(KeyCode.N); Engine.Run(2);
                TextInput.instance.Type("Ores");
                // The chest is shown directly, not through the use key, so the assert checks that
                // the stored name titles the window itself, not only the hover text.
                InventoryGui.instance.Show(mine);
                Engine.Run(2);
                Assert.Equal("Ores", InventoryGui.instance.m_containerName.text);
            }
            finally { InventoryGui.instance?.Hide(); Set(ChestNames.Enabled, false); ChestNames.Key.Value = NoKey; Leave(); }
        }

        /// <summary>
        /// Picking a carrot with replanting on and one seed in the bag sows it again. That sowing
        /// must train Farming.
        /// </summary>
        [Fact]
        public void ResowingAPickedCropTrainsTheGrowersFarming()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Harvest.Replant, true);
            try
            {
                me.GetInventory().AddItem(Prefab("CarrotSeeds"), 1);
                Pickable carrot = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 2));
                Engine.Run(1);
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(carrot.GetPicked());
                Skills.Skill farming = me.GetSkills().GetSkill(Skills.SkillType.Farming);
                // Either a level gain or any partial progress in the accumulator counts, since one
                // sowing may not complete a level.
                Assert.True(farming.m_level > 0f || farming.m_accumulator > 0f);
            }
            finally { Set(Harvest.Replant, false); foreach (Plant p in Object.FindObjectsOfType<Plant>()) Made.Add(p.gameObject); Leave(); }
        }
    }
}
