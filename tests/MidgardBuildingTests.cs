/*
 * Tests the building features on a hosted game. These cover the build guard by striker, boat and
 * cart protection, fires on wood and the hearth floor, and support tuned by material. They also
 * cover rain sparing, collectors, extra hammer pieces gated by finding, fire fuel and lighting,
 * stand swapping, trophy displays and pressure plates. Each test calls Host, changes settings
 * through Set or config entries, and advances frames or game seconds through Engine. It then reads
 * the result from piece health, ZDO values, inventories, messages or hover text. Every finally
 * block resets each setting the test touched and calls Leave, so the next test starts clean. Block
 * and Hurt are the shared helpers: Block makes a piece of a chosen material and owner, and Hurt
 * measures what a 10-point blow removes.
 */
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: build guard, support by material, collectors, hidden pieces, hearth and stands, trophies, plates.</summary>
    public partial class MidgardMiscTests
    {
        /// <summary>What one blow of ten takes off the piece.</summary>
        private static float Hurt(WearNTear wear, Character from, HitData.HitType type = HitData.HitType.Undefined)
        {
            // Health is read before and after one hit, so the result is 10 when the hit lands in
            // full and 0 when something refuses it.
            float before = wear.GetHealth();
            HitData hit = Blow(from, 10f);
            // The type is set after Blow builds the hit, so it overrides whatever type Blow gave
            // it; Undefined is the default for plain hits.
            hit.m_hitType = type;
            wear.Damage(hit);
            return before - wear.GetHealth();
        }

        /// <summary>A piece with health of a material, awake at a place; built by the local player unless told otherwise.</summary>
        private static WearNTear Block(string name, Vector3 at, WearNTear.MaterialType material, bool supports = false, bool built = true)
        {
            // The object is activated only after WearNTear and its fields are set, so the
            // component starts with the chosen material and support flag.
            Piece piece = Unbuilt(name, at);
            piece.gameObject.layer = LayerMask.NameToLayer("piece");
            WearNTear wear = piece.gameObject.AddComponent<WearNTear>();
            wear.m_materialType = material;
            wear.m_supports = supports;
            piece.gameObject.SetActive(true);
            // Leaving the creator unset is how the tests make a piece that no player built, as the
            // wild wall below.
            if (built) piece.SetCreator(Player.m_localPlayer.GetPlayerID());
            return wear;
        }

        /// <summary>
        /// Gives the terrain height at the point, or 0 when no heightmap covers it, so blocks can
        /// be stacked from the ground up.
        /// </summary>
        private static float Ground(Vector3 at) => Heightmap.GetHeight(at, out float height) ? height : 0f;

        [Fact]
        public void BuildGuardRefusesTheHitsOfTheChosenStrikersAndBoatsAndCartsFollowTheirOwnSettings()
        {
            Host();
            Player me = Player.m_localPlayer;
            try
            {
                Character troll = Spawn<Character>("Troll", new Vector3(4, 0, 0));
                WearNTear wall = Block("wood_wall", new Vector3(0, 0, 20), WearNTear.MaterialType.Wood);
                WearNTear wild = Block("wood_wall", new Vector3(3, 0, 20), WearNTear.MaterialType.Wood, built: false);
                // With the guard off, a troll's blow takes the full 10.
                Assert.Equal(10f, Hurt(wall, troll));
                Set(BuildGuard.Pieces, "Creatures");
                // Under "Creatures", the troll's hit on the player-built wall is refused. The
                // player's hit and a hit with no striker still take 10, and so does the troll's
                // hit on the unbuilt wall, so the guard covers only pieces a player built.
                Assert.Equal(new[] { 0f, 10f, 10f, 10f }, new[] { Hurt(wall, troll), Hurt(wall, me), Hurt(wall, null), Hurt(wild, troll) });
                Set(BuildGuard.Pieces, "Players");
                // Under "Players" the cases swap: the troll hurts, the player does not, and a hit
                // with no striker still does.
                Assert.Equal(new[] { 10f, 0f, 10f }, new[] { Hurt(wall, troll), Hurt(wall, me), Hurt(wall, null) });
                Set(BuildGuard.Pieces, "Creatures and players");
                Assert.Equal(new[] { 0f, 0f, 10f }, new[] { Hurt(wall, troll), Hurt(wall, me), Hurt(wall, null) });
                Set(BuildGuard.Pieces, "Everything");
                // "Everything" also refuses a hit with no striker at all.
                Assert.Equal(0f, Hurt(wall, null));

                // A boat: the water's knocks stop with its waterproofing, everything with no damage.
                WearNTear hull = Place<WearNTear>("VikingShip", new Vector3(0, -10, 40));
                // The ship sits at a height of -10, in the water, so its water knocks come into
                // play.
                Set(BuildGuard.BoatsWaterproof, true);
                // Waterproofing refuses only hits of the Water type; impact and the troll still
                // take 10 until the no-damage setting.
                Assert.Equal(new[] { 0f, 10f, 10f }, new[] { Hurt(hull, null, HitData.HitType.Water), Hurt(hull, null, HitData.HitType.Impact), Hurt(hull, troll) });
                Set(BuildGuard.BoatsUnhurt, true);
                Assert.Equal(0f, Hurt(hull, troll));

                // A cart: knocks with nobody behind them stop while it stands in the water, a creature's hits do not.
                WearNTear cart = Block("Cart", new Vector3(0, -11, 60), WearNTear.MaterialType.Wood);
                // Adding a Vagon is what makes this wooden block count as a cart; it stands at
                // -11, under the water.
                cart.gameObject.AddComponent<Vagon>();
                Assert.Equal(10f, Hurt(cart, null, HitData.HitType.Impact));
                Set(BuildGuard.CartsWaterproof, true);
                Assert.Equal(new[] { 0f, 10f }, new[] { Hurt(cart, null, HitData.HitType.Impact), Hurt(cart, troll) });
                cart.transform.position = new Vector3(0, 5, 60);
                // Raised to a height of 5 and out of the water, the same knock with no striker
                // hurts again, so cart waterproofing depends on where the cart stands.
                Assert.Equal(10f, Hurt(cart, null, HitData.HitType.Impact));
                Set(BuildGuard.CartsUnhurt, true);
                Assert.Equal(0f, Hurt(cart, troll));
            }
            finally
            {
                Set(BuildGuard.Pieces, "Off");
                // All four boat and cart switches are turned off together, whichever of them the
                // test reached.
                foreach (Synced<bool> s in new[] { BuildGuard.BoatsUnhurt, BuildGuard.BoatsWaterproof, BuildGuard.CartsUnhurt, BuildGuard.CartsWaterproof }) Set(s, false);
                Leave();
            }
        }

        [Fact]
        public void FiresStandOnWoodWithTheSettingOrOnTheRaisedHearthFloorWhichBearsLikeWood()
        {
            Host();
            Player me = Player.m_localPlayer;
            PieceTable hammer = Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            try
            {
                Piece floorPiece = hammer.m_pieces.Single(p => p.name == HearthFloor.PrefabName).GetComponent<Piece>();
                // The hearth floor is offered by the hammer only once its setting is on; Run lets
                // the change reach the piece.
                Assert.False(floorPiece.m_enabled);
                Set(HearthFloor.Enabled, true);
                Engine.Run(2);
                Assert.True(floorPiece.m_enabled);
                // The cost is compared in order, so stone must come before wood in the piece's
                // resource list.
                Assert.Equal(new[] { "$item_stone", "$item_wood" }, floorPiece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name));

                // The point at place distance straight ahead is where the placement ghost lands,
                // so the floor laid there is what the fire pit would stand on.
                Vector3 spot = me.transform.position + me.transform.forward * me.m_placeDistance;
                WearNTear floor = Block("wood_floor", spot + Vector3.down * 0.1f, WearNTear.MaterialType.Wood);
                // The collider is widened to 2 by 0.1 by 2 so the ghost finds the wooden floor
                // under it.
                floor.GetComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
                Equip(me, "Hammer");
                hammer.m_pieces.Add(Prefab("fire_pit"));
                // The fire pit is appended to the hammer table and picked by its last index;
                // finally removes it again.
                me.SetSelectedPiece(hammer.m_pieces.Count - 1);
                me.UpdatePlacementGhost(false);
                // By default a fire pit on wood is not a valid placement.
                Assert.False(me.IsPlacementGhostValid());
                Set(BuildGuard.FiresOnWood, true);
                me.UpdatePlacementGhost(false);
                Assert.True(me.IsPlacementGhostValid());
                // The setting allows placement while the prefab still carries its not-on-wood
                // flag, so the check is bypassed, not switched off on the prefab.
                Assert.True(Prefab("fire_pit").GetComponent<Piece>().m_notOnWood);
                Set(BuildGuard.FiresOnWood, false);
                // With the setting off again, a hearth floor under the spot makes the same ghost
                // valid, so the fire counts it as ground it may stand on.
                Place<WearNTear>(HearthFloor.PrefabName, spot + Vector3.down * 0.45f);
                me.UpdatePlacementGhost(false);
                Assert.True(me.IsPlacementGhostValid());

                // On a wooden block standing on the ground, the hearth floor stays up where plain stone cracks.
                Vector3 at = new Vector3(220, 0, 220);
                // Two wooden blocks stand on the ground 5 m apart, one carrying the hearth floor
                // and the other a stone block, so both are tested on the same footing.
                float g = Ground(at);
                Block("wood_block", new Vector3(at.x, g + 0.5f, at.z), WearNTear.MaterialType.Wood, true);
                Block("wood_block", new Vector3(at.x + 5, g + 0.5f, at.z), WearNTear.MaterialType.Wood, true);
                WearNTear hearth = Place<WearNTear>(HearthFloor.PrefabName, new Vector3(at.x, g + 1f, at.z));
                // The hearth floor is set to pass support on, as a built piece would.
                hearth.m_supports = true;
                WearNTear stone = Block("stone_block", new Vector3(at.x + 5, g + 1.5f, at.z), WearNTear.MaterialType.Stone, true);
                Engine.RunSeconds(4f);
                // A destroyed Unity object compares equal to null, so the hearth must still exist
                // with support of at least 10, and the stone block must have broken.
                Assert.True(hearth != null && hearth.m_support >= 10f);
                Assert.True(stone == null);
            }
            finally
            {
                hammer.m_pieces.Remove(Prefab("fire_pit"));
                Set(BuildGuard.FiresOnWood, false);
                Set(HearthFloor.Enabled, false);
                Leave();
            }
        }

        [Fact]
        public void SupportByMaterialCarriesFurtherOrHeavierAndRainSparesTimber()
        {
            Host();
            string was = EnvMan.instance.m_debugEnv;
            try
            {
                // A two-high wooden pole with a beam of four blocks out from its top: how many of the beam stay up.
                System.Func<float, int> Beam = x =>
                {
                    // The beam helper builds a two-block wooden pole and four beams out from its
                    // top at x+1 to x+4. After eight seconds it counts the beams that have not
                    // broken; each call uses a new x 20 m from the last so the structures never
                    // touch.
                    float g = Ground(new Vector3(x, 0, 300));
                    Block("wood_block", new Vector3(x, g + 0.5f, 300), WearNTear.MaterialType.Wood, true);
                    Block("wood_block", new Vector3(x, g + 1.5f, 300), WearNTear.MaterialType.Wood, true);
                    WearNTear[] beam = Enumerable.Range(1, 4).Select(i => Block("wood_beam", new Vector3(x + i, g + 1.5f, 300), WearNTear.MaterialType.Wood, true)).ToArray();
                    Engine.RunSeconds(8f);
                    return beam.Count(b => b != null);
                };
                // With default support only two of the four beams stay up.
                Assert.Equal(2, Beam(300));
                MaterialSupport.Reach.Entry.Value = "wood:2, glass:3";
                // Reach "wood:2" keeps all four up, and the bad "glass:3" pair is logged and
                // skipped while the wood pair still applies.
                Assert.Equal(4, Beam(320));
                Assert.Contains(game.Logs, l => l.Contains("'glass:3' is not a material and a number"));
                MaterialSupport.Reach.Entry.Value = "";
                // Reach is cleared first so only strength is under test; doubling wood's strength
                // keeps three beams.
                MaterialSupport.Strength.Entry.Value = "wood:2";
                Assert.Equal(3, Beam(340));

                // Twice as strong, wood carries stone.
                float ground = Ground(new Vector3(360, 0, 300));
                // A single wooden block now carries a stone block, where in the hearth test plain
                // stone on wood broke.
                Block("wood_block", new Vector3(360, ground + 0.5f, 300), WearNTear.MaterialType.Wood, true);
                WearNTear stone = Block("stone_block", new Vector3(360, ground + 1.5f, 300), WearNTear.MaterialType.Stone, true);
                Engine.RunSeconds(4f);
                Assert.True(stone != null);

                // "timber" in Rain spares these pieces spares timber pieces, the game's material after ice.
                Waterproofing.RainSpares.Entry.Value = "timber";
                // The cast gives the wall the material the comment above calls timber, so the rain
                // setting has a piece of that material to spare.
                WearNTear timber = Block("timber_wall", new Vector3(10, 0, 0), (WearNTear.MaterialType)8);
                WearNTear wood = Block("wood_wall", new Vector3(12, 0, 0), WearNTear.MaterialType.Wood);
                EnvMan.instance.m_debugEnv = "Rain";
                Engine.RunSeconds(65f);
                Assert.Equal(1f, timber.GetHealthPercentage());
                // After 65 seconds of forced rain the timber wall is whole while plain wood has
                // dropped to 95 percent, compared to three decimals.
                Assert.Equal(0.95f, wood.GetHealthPercentage(), 3);
            }
            finally
            {
                // The forced weather is put back to what it was before the test, not simply
                // cleared.
                EnvMan.instance.m_debugEnv = was;
                MaterialSupport.Reach.Entry.Value = "";
                MaterialSupport.Strength.Entry.Value = "";
                Waterproofing.RainSpares.Entry.Value = "";
                Leave();
            }
        }

        [Fact]
        public void CollectorsGatherFromTheirSourceByGameTimeUpToCapacityOrIntoAChestBeside()
        {
            Host();
            Player me = Player.m_localPlayer;
            string was = EnvMan.instance.m_debugEnv;
            // Later moves the network clock forward by minutes times 60 seconds, then runs 1.2
            // seconds of frames so the collectors update against the new time.
            void Later(double minutes) { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + minutes * 60.0); Engine.RunSeconds(1.2f); }
            try
            {
                // One minute per item and a capacity of 3 keep the counts small: five minutes at
                // one a minute would make 5, held to 3.
                Set(Collectors.TarOn, true);
                Set(Collectors.FeatherOn, true);
                Set(Collectors.TarMinutes, 1f);
                Set(Collectors.FeatherMinutes, 1f);
                Set(Collectors.Capacity, 3);
                Engine.Run(2);
                PieceTable hammer = Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                // The guck collector is not switched on, so only tar and feather pieces are
                // enabled in the hammer.
                Assert.Equal(new[] { true, true, false }, new[] { "MP_TarCollector", "MP_FeatherCollector", "MP_GuckCollector" }
                    .Select(n => hammer.m_pieces.Single(p => p.name == n).GetComponent<Piece>().m_enabled));

                // A tar collector in the Plains beside a tar pit: five minutes bring three, its capacity.
                Vector3 plains = new Vector3(4500, 0, 0);
                // A collector is reached through the Interactable interface, hence the cast to
                // Component to get its ZDO.
                Interactable tar = Place<Collectors.Collector>("MP_TarCollector", plains);
                ZDO tarZdo = ((Component)tar).GetComponent<ZNetView>().GetZDO();
                ZNetView pit = Spawn<ZNetView>("TarPit1", plains + new Vector3(6, 0, 0));
                // Frames are run before the clock jumps so the collector and the pit are both in
                // place when time moves.
                Engine.RunSeconds(1.2f);
                Later(5);
                Assert.Equal(3, tarZdo.GetInt(Collectors.HeldKey));
                Assert.True(tar.Interact(me, false, false));
                Assert.Equal(3, me.GetInventory().CountItems("$item_tar"));
                // Interacting empties the store into the bag: three tar in the inventory, zero
                // held.
                Assert.Equal(0, tarZdo.GetInt(Collectors.HeldKey));

                // Into the public chest beside it, never the private one, while its setting is on.
                Container mine = Chest(plains + new Vector3(1, 0, 0), me.GetPlayerID());
                // The private chest stands 1 m away and the public one is added only after the
                // first two minutes. The first two tar are therefore held, and the next two go
                // into the public chest: private 0, public 2, held 2.
                mine.m_privacy = Container.PrivacySetting.Private;
                Set(Collectors.FillChests, true);
                Later(2);
                Container shared = Chest(plains + new Vector3(0, 0, 2), me.GetPlayerID());
                Later(2);
                Assert.Equal(new[] { 0, 2, 2 }, new[] { mine.GetInventory().CountItems("$item_tar"), shared.GetInventory().CountItems("$item_tar"), tarZdo.GetInt(Collectors.HeldKey) });
                Set(Collectors.FillChests, false);
                // The held tar is emptied here so the next checks start from zero.
                Assert.True(tar.Interact(me, false, false));

                // Without its tar pit, or switched off, it gathers nothing.
                Object.DestroyImmediate(pit.gameObject);
                // With no pit nearby two minutes bring nothing; with the pit back but the setting
                // off, two more bring nothing too.
                Later(2);
                Set(Collectors.TarOn, false);
                Spawn<ZNetView>("TarPit1", plains + new Vector3(6, 0, 0));
                Later(2);
                Assert.Equal(0, tarZdo.GetInt(Collectors.HeldKey));

                // A feather collector on a tree in the Meadows gathers while it is dry.
                Vector3 meadow = new Vector3(100, 0, 0);
                // A beech stands 1 m from the feather collector to be its tree.
                Spawn<TreeBase>("Beech1", meadow + new Vector3(1, 0, 0));
                Component feathers = Place<Collectors.Collector>("MP_FeatherCollector", meadow);
                ZDO featherZdo = feathers.GetComponent<ZNetView>().GetZDO();
                Engine.RunSeconds(1.2f);
                EnvMan.instance.m_debugEnv = "Rain";
                Later(2);
                // Two minutes of rain gather nothing; two dry minutes afterwards gather 2.
                Assert.Equal(0, featherZdo.GetInt(Collectors.HeldKey));
                EnvMan.instance.m_debugEnv = was;
                Later(2);
                Assert.Equal(2, featherZdo.GetInt(Collectors.HeldKey));
            }
            finally
            {
                EnvMan.instance.m_debugEnv = was;
                foreach (Synced<bool> s in new[] { Collectors.TarOn, Collectors.FeatherOn, Collectors.FillChests }) Set(s, false);
                // The minutes and capacity go back to 30, 20 and 10, the values the other tests
                // expect.
                Set(Collectors.TarMinutes, 30f);
                Set(Collectors.FeatherMinutes, 20f);
                Set(Collectors.Capacity, 10);
                Leave();
            }
        }

        [Fact]
        public void ExtraPieceListPutsWorldPiecesInTheHammerAndNeedFindingShowsThemOnceSeen()
        {
            Host();
            Player me = Player.m_localPlayer;
            PieceTable hammer = Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece chair = Prefab("piece_chair").GetComponent<Piece>();
            try
            {
                // Five wood is enough for the chair's cost of 3, so the chair can show as
                // available once it is in the table.
                me.GetInventory().AddItem(Prefab("Wood"), 5);
                Equip(me, "Hammer");
                // The list mixes each entry form: an item and amount with a station, "off", an
                // item and amount with no station, and a name that matches no piece.
                HiddenPieces.PieceList.Entry.Value = "piece_chair: Wood 3 at piece_workbench; wood_pole2: off; piece_chest_wood: Wood 2; nonsense";
                Engine.Run(5);
                Assert.Contains(chair.gameObject, hammer.m_pieces);
                Assert.DoesNotContain(Prefab("wood_pole2"), hammer.m_pieces);
                Assert.Equal(3, chair.m_resources.Single().m_amount);
                Assert.Equal("$piece_workbench", chair.m_craftingStation.m_name);
                // The wood chest, listed with Wood 2, is still checked for a cost of 10.
                Assert.Equal(10, Prefab("piece_chest_wood").GetComponent<Piece>().m_resources.Single().m_amount);
                Assert.Contains(game.Logs, l => l.Contains("'nonsense' names no building piece"));
                Assert.Contains(chair, hammer.m_availablePieces);

                Set(HiddenPieces.NeedFinding, true);
                Engine.Run(5);
                // Once finding is needed, the chair leaves the available list while staying in the
                // hammer table.
                Assert.DoesNotContain(chair, hammer.m_availablePieces);
                // One a player built does not count; one standing out in the world within 30 m does.
                Place<Piece>("piece_chair", me.transform.position + new Vector3(5, 0, 0)).SetCreator(me.GetPlayerID());
                // The chair built by the player 5 m away leaves it hidden; the unbuilt one 20 m
                // away reveals it within the 30 m range and records it under the found key in the
                // player's custom data.
                Engine.RunSeconds(2.5f);
                Assert.DoesNotContain(chair, hammer.m_availablePieces);
                Place<Piece>("piece_chair", me.transform.position + new Vector3(-20, 0, 0));
                Engine.RunSeconds(2.5f);
                Assert.Contains(chair, hammer.m_availablePieces);
                Assert.Equal("piece_chair", me.m_customData[HiddenPieces.FoundKey]);

                HiddenPieces.PieceList.Entry.Value = "";
                Engine.Run(5);
                // Emptying the list takes the chair out of the hammer again and clears the cost it
                // was given.
                Assert.DoesNotContain(chair.gameObject, hammer.m_pieces);
                Assert.Empty(chair.m_resources);
            }
            finally { HiddenPieces.PieceList.Entry.Value = ""; Set(HiddenPieces.NeedFinding, false); Leave(); }
        }

        [Fact]
        public void FiresTakeBetterWoodNeedLightingAndBuiltCandlesRefill()
        {
            Host();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            // The creator is set by default so the player-built fire rules apply; passing false
            // gives a fire the game placed.
            Fireplace Fire(Vector3 at, bool built = true)
            {
                Fireplace fire = Place<Fireplace>("fire_pit", at);
                if (built) fire.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                return fire;
            }
            // Bag adds one item and returns that stack, found as the last one in the bag with that
            // prefab name.
            ItemDrop.ItemData Bag(string item) { bag.AddItem(Prefab(item), 1); return bag.GetAllItems().Last(i => i.m_dropPrefab.name == item); }
            try
            {
                Fireplace warm = Fire(new Vector3(20, 0, 0));
                // Without the setting a round log is refused as fuel.
                Assert.False(warm.UseItem(me, Bag("RoundLog")));
                Set(HearthFires.AnyWood, true);
                Assert.True(warm.UseItem(me, bag.GetItem("$item_roundlog")));
                Assert.True(warm.UseItem(me, Bag("Coal")));
                Assert.True(warm.UseItem(me, Bag("YggdrasilWood")));
                Assert.Equal(7f, warm.GetFuel());
                // No round logs or coal are left in the bag, so each accepted use took one.
                Assert.Equal(0, bag.CountItems("$item_roundlog") + bag.CountItems("$item_coal"));
                // Use still adds plain wood only.
                Bag("RoundLog");
                // Even with the setting on, interacting with a round log in the bag is refused, as
                // Use adds plain wood only.
                Assert.False(warm.Interact(me, false, false));
                Set(HearthFires.AnyWood, false);
                Engine.Run(2);

                // With lighting needed, a new fire takes one wood on use, reaching fuel 1, but
                // stays unlit.
                Set(HearthFires.NeedLighting, true);
                Fireplace cold = Fire(new Vector3(40, 0, 0));
                bag.AddItem(Prefab("Wood"), 10);
                Assert.True(cold.Interact(me, false, false));
                Engine.RunSeconds(2f);
                Assert.Equal(1f, cold.GetFuel());
                Assert.False(cold.IsBurning());
                Assert.True(cold.Interact(me, false, false));
                Assert.Equal("The fire is cold. Light it with a torch in your hand, a fire burning close by or a flint.", LastMessage());
                // A flint lights it and is used up: fuel rises to 2 and no flint is left.
                Bag("Flint");
                Assert.True(cold.Interact(me, false, false));
                Assert.Equal(new[] { 2f, 0f }, new[] { cold.GetFuel(), bag.CountItems("$item_flint") });
                Assert.True(cold.IsBurning());

                // Burnt out, it is cold again; a fire burning close by, or a torch in hand, lights it.
                cold.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0.001f);
                Engine.RunSeconds(1f);
                Assert.True(cold.Interact(me, false, false));
                Assert.False(cold.IsBurning());
                // Moved 3 m from the burning warm fire, the same use now lights it.
                cold.transform.position = warm.transform.position + new Vector3(3, 0, 0);
                Assert.True(cold.Interact(me, false, false));
                Assert.True(cold.IsBurning());
                Fireplace dark = Fire(new Vector3(60, 0, 0));
                Assert.True(dark.Interact(me, false, false));
                Equip(me, "Torch");
                Assert.True(dark.Interact(me, false, false));
                Assert.True(dark.IsBurning());
                // Fires in the Ashlands, and fires no player built, burn as the game has them.
                foreach (Fireplace fire in new[] { Fire(new Vector3(8000, 0, 0)), Fire(new Vector3(80, 0, 0), false) })
                {
                    // The fire at x 8000 and the one with no creator both burn on the first use,
                    // without lighting.
                    Assert.True(fire.Interact(me, false, false));
                    Assert.True(fire.IsBurning());
                }

                // The candle is built by hand with refilling turned off and wood as its fuel, then
                // activated and given a creator.
                Piece piece = Unbuilt("Candle_resin", new Vector3(0, 0, 30));
                Fireplace candle = piece.gameObject.AddComponent<Fireplace>();
                candle.m_canRefill = false;
                candle.m_fuelItem = Prefab("Wood").GetComponent<ItemDrop>();
                piece.gameObject.SetActive(true);
                piece.SetCreator(me.GetPlayerID());
                Assert.False(candle.Interact(me, false, false));
                Set(HearthFires.RefillCandles, true);
                Assert.True(candle.Interact(me, false, false));
                Assert.Equal(1f, candle.GetFuel());
                // The refill setting lets use add fuel while leaving the candle's own refill flag
                // false.
                Assert.False(candle.m_canRefill);
            }
            finally { foreach (Synced<bool> s in new[] { HearthFires.AnyWood, HearthFires.NeedLighting, HearthFires.RefillCandles }) Set(s, false); Leave(); }
        }

        [Fact]
        public void StandSwapKeyTradesWornArmourWithAnArmourStandAndTheHandWithARack()
        {
            Host();
            Player me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            Set(HearthStands.Swap, true);
            HearthStands.SwapKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.T);
            // Wear clones the prefab's item data, sets its drop prefab, puts it in a free slot and
            // equips it, asserting each step.
            ItemDrop.ItemData Wear(string name)
            {
                GameObject prefab = Prefab(name);
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                Assert.True(bag.AddItem(item, bag.FindEmptySlot(false)));
                Assert.True(me.EquipItem(item));
                return item;
            }
            // One frame before the tap and two after let the key press be read and the swap
            // finish.
            void Press() { Engine.Run(1); Input.Tap(KeyCode.T); Engine.Run(2); }
            try
            {
                // The armour stand gets four slots, each taking one kind, in the order helmet,
                // chest, legs, shoulder; it is activated only once the slots exist.
                Piece stand = Unbuilt("ArmorStand", me.transform.position + me.transform.forward * 2f);
                ArmorStand armour = stand.gameObject.AddComponent<ArmorStand>();
                foreach (ItemDrop.ItemData.ItemType kind in new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder })
                    armour.m_slots.Add(new ArmorStand.ArmorStandSlot { m_supportedTypes = { kind } });
                stand.gameObject.SetActive(true);
                ItemDrop.ItemData helmet = Wear("HelmetLeather");
                helmet.m_quality = 3;
                // Quality 3 and a rarity entry are set so the round trip can show they survive.
                helmet.m_customData["MP_Rarity"] = "Epic";
                Wear("ArmorLeatherChest");
                Press();
                // The helmet and chest go to slots 0 and 1, the other two stay empty, and no
                // armour is left in the bag.
                Assert.Equal(new[] { "HelmetLeather", "ArmorLeatherChest", "", "" }, Enumerable.Range(0, 4).Select(armour.GetAttachedItem));
                Assert.DoesNotContain(bag.GetAllItems(), i => Humanoid.IsArmour(i));

                Wear("CapeDeerHide");
                Press();
                // Wearing a cape and pressing again swaps both ways: the cape goes onto the
                // shoulder slot and the stand's helmet and chest come back.
                Assert.Equal(new[] { "", "", "", "CapeDeerHide" }, Enumerable.Range(0, 4).Select(armour.GetAttachedItem));
                ItemDrop.ItemData back = bag.GetAllItems().Single(i => i.m_dropPrefab.name == "HelmetLeather");
                // The returned helmet is equipped again and keeps quality 3 and its rarity.
                Assert.True(back.m_equipped && back.m_quality == 3 && back.m_customData["MP_Rarity"] == "Epic");
                Assert.True(bag.GetAllItems().Single(i => i.m_dropPrefab.name == "ArmorLeatherChest").m_equipped);
                // The armour stand is removed so the rack becomes the stand in front of the
                // player.
                Object.DestroyImmediate(stand.gameObject);

                Piece rackPiece = Unbuilt("itemstand", me.transform.position + me.transform.forward * 2f);
                ItemStand rack = rackPiece.gameObject.AddComponent<ItemStand>();
                rackPiece.gameObject.SetActive(true);
                Wear("SwordIron");
                Press();
                Assert.Equal("SwordIron", rack.GetAttachedItem());
                Assert.Null(me.GetRightItem());
                // No room in the bag for the sword: nothing moves.
                while (bag.FindEmptySlot(false).x >= 0) bag.AddItem(Prefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone(), bag.FindEmptySlot(false));
                // Every empty slot is filled with stone before pressing, so the sword on the rack
                // has nowhere to go in the bag.
                Press();
                Assert.Equal("No room in your bag for what the stand holds.", LastMessage());
                Assert.Equal("SwordIron", rack.GetAttachedItem());
                // Freeing one slot is enough for the sword to come back into the right hand.
                bag.RemoveItem(bag.GetAllItems().First(i => i.m_shared.m_name == "$item_stone"));
                Press();
                Assert.Equal("", rack.GetAttachedItem());
                Assert.Equal("$item_sword_iron", me.GetRightItem().m_shared.m_name);
            }
            finally { Set(HearthStands.Swap, false); HearthStands.SwapKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.T); Leave(); }
        }

        [Fact]
        public void TrophyDisplaysTakeOnlyTrophiesAndTheirNameplatesTellTheCreatureAndWhoPutThemUp()
        {
            Host();
            Player me = Player.m_localPlayer;
            CharacterDrop drops = Prefab("Greyling").GetComponent<CharacterDrop>();
            // Adding the deer trophy to the greyling's drops, at chance 0, is what makes the
            // nameplate below name a greyling; finally removes the drop again.
            CharacterDrop.Drop trophy = new CharacterDrop.Drop { m_prefab = Prefab("TrophyDeer"), m_amountMin = 1, m_amountMax = 1, m_chance = 0f };
            try
            {
                PieceTable hammer = Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                Piece[] pieces = new[] { "MP_TrophyPlaque", "MP_TrophyPedestal", "MP_TrophyRack" }.Select(n => hammer.m_pieces.Single(p => p.name == n).GetComponent<Piece>()).ToArray();
                // All three trophy pieces stay disabled in the hammer until their setting is on.
                Assert.All(pieces, p => Assert.False(p.m_enabled));
                Set(TrophyDisplays.Enabled, true);
                Engine.Run(2);
                Assert.All(pieces, p => Assert.True(p.m_enabled));

                drops.m_drops.Add(trophy);
                TrophyDisplays.Display rack = Place<TrophyDisplays.Display>("MP_TrophyRack", me.transform.position + me.transform.forward * 2f);
                me.GetInventory().AddItem(Prefab("SwordIron"), 1);
                // A sword is refused, as the display takes only trophies.
                Assert.False(rack.UseItem(me, me.GetInventory().GetItem("$item_sword_iron")));
                // The first from the hotbar while looking at the rack, the rest straight on.
                ItemDrop.ItemData trophies = Prefab("TrophyDeer").GetComponent<ItemDrop>().m_itemData.Clone();
                // Five trophies are put in slot 0,0, the first hotbar slot, so using hotbar 1
                // while facing the rack puts one up and leaves 4.
                trophies.m_dropPrefab = Prefab("TrophyDeer");
                trophies.m_stack = 5;
                Assert.True(me.GetInventory().AddItem(trophies, new Vector2i(0, 0)));
                Engine.Run(1);
                me.UseHotbarItem(1);
                Assert.Equal(4, me.GetInventory().CountItems("$item_trophy_deer"));
                // Three more go up and the fourth is refused, so the rack holds four: 1 from the
                // hotbar plus 3.
                Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(_ => rack.UseItem(me, me.GetInventory().GetItem("$item_trophy_deer"))));
                Assert.Equal(1, me.GetInventory().CountItems("$item_trophy_deer"));
                string day = EnvMan.instance.GetDay().ToString();
                // The hover text names the creature, the player who put it up and the current day.
                Assert.Contains(Localization.instance.Localize("$enemy_greyling") + ", put up by Tester on day " + day, rack.GetHoverText());
                Assert.True(rack.Interact(me, false, false));
                Assert.Equal(2, me.GetInventory().CountItems("$item_trophy_deer"));
                // Taking one down returns it to the bag, making 2; the hover text then has three
                // lines after its first, one for each trophy left.
                Assert.Equal(3, rack.GetHoverText().Split('\n').Length - 1);
            }
            finally { drops.m_drops.Remove(trophy); Set(TrophyDisplays.Enabled, false); Leave(); }
        }

        [Fact]
        public void PressurePlatesOpenTheDoorsAroundForWhoMayAndCloseThemWhenLeft()
        {
            Host();
            Player me = Player.m_localPlayer;
            Vector3 at = new Vector3(60, 0, 60);
            // A door's state in its ZDO is 0 when shut and non-zero when open.
            int State(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0);
            // Stepping on puts the player on the plate; stepping off puts them 10 m away.
            void Step(bool on, float seconds) { me.transform.position = on ? at : at + new Vector3(0, 0, -10); Engine.RunSeconds(seconds); }
            try
            {
                Set(PackDoors.Plates, true);
                Engine.Run(2);
                // The plate is given the player as builder; around it stand a door 2 m away, a
                // door needing a key at 2 m, and a door 6 m away.
                PackDoors.Plate plate = Place<PackDoors.Plate>(PackDoors.PlateName, at);
                plate.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                Door door = Place<Door>("wood_door", at + new Vector3(2, 0, 0));
                Door keyed = Place<Door>("wood_door", at + new Vector3(0, 0, 2));
                keyed.m_keyItem = Prefab("Wood").GetComponent<ItemDrop>();
                Door far = Place<Door>("wood_door", at + new Vector3(6, 0, 0));
                Step(true, 0.5f);
                // Only the near door without a key opens: the keyed one stays shut, and the far
                // one is beyond the plate's reach of 3.
                Assert.Equal(new[] { true, false, false }, new[] { door, keyed, far }.Select(d => State(d) != 0));
                Step(false, 0.5f);
                Assert.NotEqual(0, State(door));
                Engine.RunSeconds(1f);
                // Half a second after leaving, the door is still open; a second later it has shut,
                // which fits the plate's hold of 1.
                Assert.Equal(0, State(door));

                // Behind another player's ward the door stays shut, unless the builder lets strangers in and the server allows it.
                PrivateArea ward = Ward(at + new Vector3(3, 0, 0), 12345L);
                // The ward of another owner sits 1 m from the near door with a radius of 1.5, so
                // the door is inside it while the plate, 3 m away, is outside.
                ward.m_radius = 1.5f;
                Step(true, 0.5f);
                Assert.Equal(0, State(door));
                Assert.True(plate.Interact(me, false, false));
                TextInput.instance.Type("strangers on");
                // Typing one setting changes only that field, and the text shows every other field
                // at its default.
                Assert.Equal("step 1, reach 3, hold 1, delay 0, toggle off, open off, players on, companions off, tames off, strangers on", plate.GetText());
                // Stepping off for 1.5 seconds lets the hold lapse, so the next step is a fresh
                // press.
                Step(false, 1.5f);
                Step(true, 0.5f);
                Assert.Equal(0, State(door));
                Set(PackDoors.PlateStrangers, true);
                Step(false, 1.5f);
                Step(true, 0.5f);
                // Only with the server setting on as well does the builder's choice open a door
                // behind the ward.
                Assert.NotEqual(0, State(door));

                // Toggle mode: each step flips the doors; leaving keeps them as they are.
                Object.DestroyImmediate(ward.gameObject);
                // In toggle mode each new step flips the doors and stepping off leaves them as
                // they are: shut, then open, then shut again.
                Assert.True(plate.Interact(me, false, false));
                TextInput.instance.Type("toggle on");
                Step(false, 1.5f);
                Assert.Equal(0, State(door));
                Step(true, 0.5f);
                Step(false, 2f);
                Assert.NotEqual(0, State(door));
                Step(true, 0.5f);
                Assert.Equal(0, State(door));
            }
            finally { Set(PackDoors.Plates, false); Set(PackDoors.PlateStrangers, false); Leave(); }
        }
    }
}
