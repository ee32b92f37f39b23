using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus, issue 7 (the rest): hammer copy, map pin names, chest snap points, run from the plugin's start.</summary>
    [Collection("game")]
    public class MidgardMisc2Tests
    {
        private readonly Game game;
        public MidgardMisc2Tests(Game game) { this.game = game; }

        private static void Host()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester");
            Engine.Run(3);
        }

        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        private static readonly BepInEx.Configuration.KeyboardShortcut NoKey = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);

        private static readonly System.Collections.Generic.List<GameObject> Made = new System.Collections.Generic.List<GameObject>();

        private static void Leave()
        {
            foreach (GameObject go in Made) if (go != null) Object.DestroyImmediate(go);
            Made.Clear();
            GameStart.Stop();
        }

        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        private static string LastMessage() => MessageHud.instance.m_shown.Count > 0 ? MessageHud.instance.m_shown[^1].text : null;

        private static void Equip(Player me, string tool)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(tool);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            Assert.True(me.GetInventory().AddItem(item, new Vector2i(0, 0)));
            Assert.True(me.EquipItem(item));
        }

        [Fact]
        public void HammerCopyKeyPicksTheAimedPieceAndItsTurnWithinPlacingReach()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            Set(HammerCopy.Enabled, true);
            HammerCopy.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.K);
            try
            {
                Equip(me, "Hammer");
                PieceTable table = me.GetBuildTool();
                me.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "sign"));
                Vector3 ahead = me.transform.position + me.transform.forward * 3f + Vector3.up * 2f;

                Input.Tap(KeyCode.K); Engine.Run(2);
                var info = HarmonyLib.Harmony.GetPatchInfo(typeof(Player).GetMethod("Update"));
                Assert.Equal("Nothing to copy there.", LastMessage());

                GameObject chest = Object.Instantiate(Prefab("piece_chest_wood"), ahead, Quaternion.Euler(0f, 90f, 0f));
                Made.Add(chest);
                Engine.Run(1);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("piece_chest_wood", me.GetSelectedPiece().name);
                Assert.Equal(4, (int)typeof(Player).GetField("m_placeRotation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(me));
                Assert.StartsWith("Copied ", LastMessage());

                // Beyond the placing reach from the eye, nothing is copied.
                chest.transform.position = me.transform.position + me.transform.forward * 8f + Vector3.up * 2f;
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("Nothing to copy there.", LastMessage());
                Object.DestroyImmediate(chest);

                // A piece of another tool's table.
                GameObject odd = new GameObject("raise");
                Made.Add(odd);
                odd.transform.position = ahead;
                odd.AddComponent<Piece>().m_name = "$piece_raise";
                odd.AddComponent<BoxCollider>();
                Engine.Run(1);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.EndsWith("is not built with this tool.", LastMessage());

                // Off, the key does nothing.
                Set(HammerCopy.Enabled, false);
                int shown = MessageHud.instance.m_shown.Count;
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal(shown, MessageHud.instance.m_shown.Count);
            }
            finally { Set(HammerCopy.Enabled, false); HammerCopy.Key.Value = NoKey; Leave(); }
        }
    
        [Fact]
        public void PinNameSwitchOnTheLargeMapHidesAndShowsThePinNamesAndIsRemembered()
        {
            Host();
            Minimap map = Minimap.instance;
            try
            {
                map.m_mode = Minimap.MapMode.Large;
                Engine.Run(2);
                Assert.Null(map.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).FirstOrDefault(b => b.name == "MidgardPlusPinNames"));

                MapPinNames.Enabled.Value = true;
                Engine.Run(2);
                UnityEngine.UI.Button button = map.transform.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "MidgardPlusPinNames");
                Assert.Equal(280f, ((RectTransform)button.transform).anchoredPosition.x, 3);
                Assert.Equal("Show or hide the pin names", button.GetComponent<UITooltip>().m_text);
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);

                button.onClick.Invoke();
                Engine.Run(1);
                Assert.False(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.Equal(1, PlayerPrefs.GetInt("MidgardPlus_MapPinNamesHidden", 0));

                // Switched off, the names come back and the switch goes; on again, the remembered choice holds.
                MapPinNames.Enabled.Value = false;
                Engine.Run(1);
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.False(button.gameObject.activeSelf);
                MapPinNames.Enabled.Value = true;
                Engine.Run(1);
                Assert.False(map.m_pinNameRootLarge.gameObject.activeSelf);

                button.onClick.Invoke();
                Engine.Run(1);
                Assert.True(map.m_pinNameRootLarge.gameObject.activeSelf);
                Assert.Equal(0, PlayerPrefs.GetInt("MidgardPlus_MapPinNamesHidden", 1));
            }
            finally { MapPinNames.Enabled.Value = false; PlayerPrefs.SetInt("MidgardPlus_MapPinNamesHidden", 0); Leave(); }
        }
    
        [Fact]
        public void ChestsGetEightCornerSnapPointsWhileTheSettingIsOnUnlessTheyHaveTheirOwn()
        {
            Host();
            GameObject wood = Prefab("piece_chest_wood");
            GameObject own = new GameObject("snap_own") { tag = "snappoint" };
            try
            {
                GameObject reinforced = Prefab("MP_ChestReinforced");
                own.transform.SetParent(reinforced.transform, false);
                Set(Plugin.ChestSnapPointsEnabled, true);
                Engine.Run(2);
                Transform[] corners = Enumerable.Range(0, wood.transform.childCount).Select(i => wood.transform.GetChild(i)).Where(c => c.CompareTag("snappoint")).ToArray();
                Assert.Equal(8, corners.Length);
                Assert.Contains(corners, c => c.name == "Corner_TopRightFront" && c.localPosition == new Vector3(0.5f, 0.5f, 0.5f));
                Assert.Contains(corners, c => c.name == "Corner_BottomLeftBack" && c.localPosition == new Vector3(-0.5f, -0.5f, -0.5f));
                Assert.Contains(game.Logs, l => l.Contains("Gave chests snap points: piece_chest_wood (8)."));
                Assert.Contains(game.Logs, l => l.Contains("they already had some or their size could not be read: MP_ChestReinforced."));
                Assert.Contains(game.Logs, l => l.Contains("Not in this game, so no snap points for them: piece_chest, piece_chest_private"));

                Set(Plugin.ChestSnapPointsEnabled, false);
                Engine.Run(2);
                Assert.Equal(0, Enumerable.Range(0, wood.transform.childCount).Count(i => wood.transform.GetChild(i).CompareTag("snappoint")));
                Assert.Contains(game.Logs, l => l.Contains("Chest snap points are off") && l.Contains("(8 taken off again)"));
                Assert.Same(reinforced.transform, own.transform.parent);
            }
            finally { Set(Plugin.ChestSnapPointsEnabled, false); Object.DestroyImmediate(own); Leave(); }
        }
    
        [Fact]
        public void OneFurnaceTeachesTheBlastFurnaceTheSmeltersOreAtItsOwnSpeedAndForgetsItWhenOff()
        {
            Host();
            Smelter prefab = Prefab("blastfurnace").GetComponent<Smelter>();
            try
            {
                GameObject furnaceGo = Object.Instantiate(Prefab("blastfurnace"), new Vector3(10, 0, 0), Quaternion.identity);
                GameObject smelterGo = Object.Instantiate(Prefab("smelter"), new Vector3(20, 0, 0), Quaternion.identity);
                Made.Add(furnaceGo); Made.Add(smelterGo);
                Smelter furnace = furnaceGo.GetComponent<Smelter>(), smelter = smelterGo.GetComponent<Smelter>();
                Engine.Run(1);
                Assert.False(furnace.IsItemAllowed("CopperOre"));
                Assert.False(furnace.QueueOre("TinOre"));

                Set(OneFurnace.Enabled, true);
                Engine.Run(2);
                Assert.Equal(3, prefab.m_conversion.Count);
                Assert.True(furnace.IsItemAllowed("CopperOre"));
                Assert.True(furnace.IsItemAllowed("BlackMetalScrap"));
                Assert.Equal("Tin", furnace.m_conversion.Single(c => c.m_from.name == "TinOre").m_to.name);
                Assert.Contains(game.Logs, l => l.Contains("The blast furnace now takes 2 more kind(s) of ore"));

                // Twice the speed: in the time the smelter makes one bar, the furnace makes two.
                Set(OneFurnace.BlastFurnaceSpeed, 2f);
                for (int i = 0; i < 2; i++) { Assert.True(furnace.QueueOre("CopperOre")); Assert.True(smelter.QueueOre("CopperOre")); }
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 30.0);
                furnace.UpdateSmelter(); smelter.UpdateSmelter();
                Assert.Equal(0, furnace.GetQueueSize());
                Assert.Equal(1, smelter.GetQueueSize());
                Assert.Equal(3, Object.FindObjectsOfType<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "Copper" && d.GetComponent<ZNetView>().IsValid()));

                Set(OneFurnace.Enabled, false);
                Engine.Run(2);
                Assert.Single(prefab.m_conversion);
                Assert.False(furnace.IsItemAllowed("CopperOre"));
                Assert.True(smelter.IsItemAllowed("CopperOre"));
                Assert.Contains(game.Logs, l => l.Contains("The blast furnace is back to the ore the game gives it"));
            }
            finally { Set(OneFurnace.Enabled, false); Set(OneFurnace.BlastFurnaceSpeed, 1f); Leave(); }
        }
    
        [Fact]
        public void CreaturesWithATraitDropMoreWhileBetterLootIsOn()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Affixes.Enabled, true);
            Set(Affixes.Chance, 100);
            foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 0);
            try
            {
                int Resin(Vector3 near) => Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_resin" && d.GetComponent<ZNetView>().IsValid() && Vector3.Distance(d.transform.position, near) < 3f).Sum(d => d.m_itemData.m_stack);
                int Kill(Vector3 at)
                {
                    Character greyling = Object.Instantiate(Prefab("Greyling"), at, Quaternion.identity).GetComponent<Character>();
                    Engine.Run(1);
                    HitData hit = new HitData(1000f);
                    hit.SetAttacker(me);
                    greyling.Damage(hit);
                    Engine.Run(2);
                    return Resin(at);
                }

                Assert.Equal(2, Kill(new Vector3(30, 0, 0)));
                Set(Affixes.BetterLoot, true);
                Assert.Equal(3, Kill(new Vector3(40, 0, 0)));
                Set(Affixes.Strength, 2f);
                Assert.Equal(4, Kill(new Vector3(50, 0, 0)));
                // Without a trait, the loot stays the game's.
                Set(Affixes.Chance, 0);
                Assert.Equal(2, Kill(new Vector3(60, 0, 0)));
            }
            finally { Set(Affixes.Enabled, false); Set(Affixes.BetterLoot, false); Set(Affixes.Strength, 1f); Set(Affixes.Chance, 10); foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.HardyWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 25); Leave(); }
        }
    }
}
