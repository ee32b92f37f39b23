// Tests of 002_MidgardPlus's rest of the Patches/ jobs, each run through the plugin as the host loads it:
// dual wielding, the ground tools' reset and offset, crops needing room, excavation and the build ghost's snapping.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    public partial class MidgardPatchesTests
    {
        private static void Set<T>(Synced<T> setting, T value, List<Action> undo)
        {
            T was = setting.Entry.Value;
            setting.Entry.Value = value;
            undo.Add(() => setting.Entry.Value = was);
        }

        /// <summary>An item of its own (see Item), given an attack if it has none.</summary>
        private static ItemDrop.ItemData Armed(string name)
        {
            ItemDrop.ItemData item = Item(name);
            if (item.m_shared.m_attack == null) item.m_shared.m_attack = new Attack { m_attackStamina = 10f };
            return item;
        }

        private static ItemDrop.ItemData SwungWith(Humanoid who) =>
            (ItemDrop.ItemData)HarmonyLib.AccessTools.Field(typeof(Attack), "m_weapon").GetValue(who.GetCurrentAttack());

        [Fact]
        public void WithTheOffHandKeyASecondWeaponGoesLeftSwingsAlternateAndItComesBackThereAfterLoading()
        {
            Player player = StartHost("Ambi");
            List<Action> undo = new List<Action>();
            try
            {
                ItemDrop.ItemData right = Give(player, Armed("SwordBronze"));
                ItemDrop.ItemData left = Give(player, Armed("SwordIron"));
                ItemDrop.ItemData great = Give(player, Armed("SwordIron"));
                great.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;

                // Off: the key changes nothing, the second sword replaces the first.
                player.EquipItem(right);
                Input.Press(KeyCode.LeftAlt);
                Engine.Run(1);
                player.EquipItem(left);
                Assert.Equal(left, player.GetRightItem());
                Assert.Null(player.LeftItem);
                player.EquipItem(right);

                Set(DualWield.Enabled, true, undo);
                Set(DualWield.StaminaMultiplier, 0.5f, undo);
                Settle();
                // A two-handed weapon is refused for the off hand while that switch is off: the game equips it as usual.
                player.EquipItem(great);
                Assert.Equal(great, player.GetRightItem());
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Two-handed weapons cannot be dual wielded here.");
                player.EquipItem(right);
                // Toggled with the key held, the iron sword goes to the left hand, marked.
                player.ToggleEquipped(left);
                Assert.Equal(right, player.GetRightItem());
                Assert.Equal(left, player.LeftItem);
                Assert.True(left.m_customData.ContainsKey("MP_OffHand"));
                Input.Release(KeyCode.LeftAlt);
                Engine.Run(1);

                // Swings alternate between the hands; a dual swing costs the stamina multiplier.
                Assert.True(player.StartAttack(null, false));
                Assert.Equal(right, SwungWith(player));
                Assert.True(player.StartAttack(null, false));
                Assert.Equal(left, SwungWith(player));
                Assert.Equal(left.m_shared.m_attack.m_attackStamina * 0.5f, player.GetCurrentAttack().m_attackStamina);
                Assert.Null(DualWield.ForcedWeapon);
                Assert.Equal(right, player.GetCurrentWeapon());

                // Loading re-equips: the marked sword comes back in the left hand, not the right.
                player.UnequipItem(right);
                player.UnequipItem(left);
                Assert.False(left.m_customData.ContainsKey("MP_OffHand"));
                right.m_equipped = true;
                left.m_equipped = true;
                left.m_customData["MP_OffHand"] = "1";
                player.EquipInventoryItems();
                Assert.Equal(right, player.GetRightItem());
                Assert.Equal(left, player.LeftItem);
                Assert.False(DualWield.Loading);

                // A marked item put in the right hand (no key held) loses its off-hand mark.
                great.m_customData["MP_OffHand"] = "1";
                player.EquipItem(great);
                Assert.Equal(great, player.GetRightItem());
                Assert.False(great.m_customData.ContainsKey("MP_OffHand"));
            }
            finally
            {
                Input.Release(KeyCode.LeftAlt);
                foreach (Action a in undo) a();
                Settle();
                Stop();
            }
        }
    
        [Fact]
        public void ResetGroundPutsRaisedLandBackAndTheHeightKeysLiftTheStroke()
        {
            Player player = StartHost("Digger");
            List<Action> undo = new List<Action>();
            KeyboardShortcut higherWas = Plugin.GroundHigherKey.Value;
            try
            {
                ItemDrop.ItemData hoe = Give(player, Armed("Hoe"));
                Give(player, Armed("Stone")).m_stack = 10;
                Assert.True(player.EquipItem(hoe));
                PieceTable table = player.GetBuildTool();
                Vector3 Stroke() => player.transform.position + player.transform.forward * player.m_placeDistance;
                float Height(Vector3 at) { Assert.True(Heightmap.GetHeight(at, out float h)); return h; }
                void Place(string piece)
                {
                    player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == piece));
                    Assert.True(player.TryPlacePiece(player.GetSelectedPiece()), piece + ": " + string.Join(" | ", MessageHud.instance.m_shown.Select(m => m.text)));
                    Engine.Run(2);
                }

                // Raised twice, the land stands a metre up; Reset ground puts it back to the base height.
                Place("raise");
                Place("raise");
                Assert.Equal(1f, Height(Stroke()), 3);
                Piece reset = table.m_pieces.Single(p => p.name == "MP_ResetGround").GetComponent<Piece>();
                Assert.False(reset.m_enabled);
                Set(Features.ResetGround, true, undo);
                Settle();
                Assert.True(reset.m_enabled);
                Place("MP_ResetGround");
                Assert.Equal(0f, Height(Stroke()), 3);
                Assert.Equal(0f, Height(Stroke() + new Vector3(1f, 0f, 1f)), 3);

                // The higher key lifts the levelling stroke a step (said on screen); a level stroke then stands that high.
                Plugin.GroundHigherKey.Value = new KeyboardShortcut(KeyCode.PageUp);
                player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "mud_road_v2"));
                Engine.Run(1);
                Input.Tap(KeyCode.PageUp);
                Engine.Run(1);
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Ground tools work 0.25 m higher");
                Place("mud_road_v2");
                Assert.Equal(0.25f, Height(Stroke()), 3);
                Assert.Equal(0.25f, GroundTools.Offset);
                // Levelling smooths too: the square tools' swap finds the distance in SmoothTerrain.
                Assert.DoesNotContain(game.Logs, l => l.Contains("found no distance in TerrainComp.SmoothTerrain"));
            }
            finally
            {
                GroundTools.Offset = 0f;
                Plugin.GroundHigherKey.Value = higherWas;
                foreach (Action a in undo) a();
                Settle();
                Stop();
            }
        }

        [Fact]
        public void ACropIsRefusedWhereAHealthyPlantAlreadyGrowsWithinItsRadius()
        {
            Player player = StartHost("Sower");
            List<Action> undo = new List<Action>();
            try
            {
                Assert.True(player.EquipItem(Give(player, Armed("Cultivator"))));
                Give(player, Armed("CarrotSeeds")).m_stack = 10;
                PieceTable table = player.GetBuildTool();
                player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "sapling_carrot"));
                Engine.Run(1);
                Vector3 spot = player.transform.position + player.transform.forward * player.m_placeDistance;

                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Engine.Run(1);
                // Off: a second carrot goes on the same spot.
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Engine.Run(1);
                Set(Plugin.CropsNeedRoom, true, undo);
                Settle();
                // On: the spot is refused while a healthy plant grows in the radius...
                Assert.False(player.TryPlacePiece(player.GetSelectedPiece()));
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "$msg_needspace");
                Assert.False(player.IsPlacementGhostValid());
                // ...and a step further on, out of the radius, it is free.
                player.transform.position += player.transform.right * 3f;
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Assert.True(player.IsPlacementGhostValid());
                // Unhealthy plants do not hold their ground.
                player.transform.position -= player.transform.right * 3f;
                foreach (Plant plant in UnityEngine.Object.FindObjectsOfType<Plant>())
                    if (Vector3.Distance(plant.transform.position, spot) < 0.1f) HarmonyLib.AccessTools.Field(typeof(Plant), "m_status").SetValue(plant, Plant.Status.NoSun);
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
            }
            finally
            {
                foreach (Action a in undo) a();
                Settle();
                Stop();
            }
        }

        [Fact]
        public void ExcavationListensToEveryTerrainSquareAndTheWorldGridSnapsTheGhostLast()
        {
            Player player = StartHost("Surveyor");
            List<Action> undo = new List<Action>();
            KeyboardShortcut keyWas = WorldGrid.Key.Value;
            try
            {
                Assert.True(player.EquipItem(Give(player, Armed("Hoe"))));
                PieceTable table = player.GetBuildTool();
                player.SetSelectedPiece(table.m_pieces.FindIndex(p => p.name == "path"));
                player.transform.position = new Vector3(0.3f, 0f, 0.4f);
                Engine.Run(1);
                // The path stroke makes the zone's terrain square: Excavation listens to it as it wakes.
                Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
                Engine.Run(2);
                TerrainComp square = TerrainComp.FindTerrainCompiler(player.transform.position);
                Assert.NotNull(square);
                Assert.Contains(square, Excavation.Watched);

                GameObject ghost = (GameObject)HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(player);
                player.UpdatePlacementGhost(false);
                Assert.Equal(2.4f, ghost.transform.position.z, 3);
                Set(WorldGrid.Enabled, true, undo);
                Settle();
                // The grid puts the ghost (and so the stroke) on whole metres.
                player.UpdatePlacementGhost(false);
                Assert.Equal(new Vector3(0f, 0f, 2f), ghost.transform.position);
                // The key turns it off for this player.
                WorldGrid.Key.Value = new KeyboardShortcut(KeyCode.G);
                Input.Tap(KeyCode.G);
                Engine.Run(1);
                Assert.Contains(MessageHud.instance.m_shown, m => m.text == "World grid off");
                player.UpdatePlacementGhost(false);
                Assert.Equal(2.4f, ghost.transform.position.z, 3);
                Input.Tap(KeyCode.G);
                Engine.Run(1);
                player.UpdatePlacementGhost(false);
                Assert.Equal(2f, ghost.transform.position.z, 3);
            }
            finally
            {
                WorldGrid.Key.Value = keyWas;
                WorldGrid.Active = true;
                foreach (Action a in undo) a();
                Settle();
                Stop();
            }
        }
}
}
