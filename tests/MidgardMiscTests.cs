/*
 * Checks MidgardPlus features end to end inside a running game. Each fact starts a host through
 * Host, or a client against a separate server process through OwnServer, then switches on its
 * settings with Set and binds keys. It builds objects with Spawn, Unbuilt, Chest, BuiltPiece, Ward
 * and Place, and drives them with taps and Engine.Run frames. It then asserts on ZDO values,
 * inventories, hover text and the newest HUD message. Every object made goes into the static Made
 * list. Each finally block restores defaults, unbinds keys with NoKey and calls Leave, so the next
 * fact starts from an empty world.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using MidgardPlus;
using MidgardPlus.Content;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: chests, storage, map, labels, lanterns, ground tools, traits, run from the plugin's start.</summary>
    [Collection("game")]
    public partial class MidgardMiscTests
    {
        /// <summary>
        /// The shared fixture of the "game" collection. Its Logs hold the log lines these facts
        /// search, Root is where OwnServer makes server folders, and FreePort gives a port.
        /// </summary>
        private readonly Game game;
        public MidgardMiscTests(Game game) { this.game = game; }

        /// <summary>
        /// Starts a listening host as "Tester" on a free port. It then runs three frames so the
        /// world and the local player exist before a fact reads Player.m_localPlayer.
        /// </summary>
        private static void Host()
        {
            GameStart.Start(GameStart.Role.Host, Game.FreePort(), "Tester");
            Engine.Run(3);
        }

        /// <summary>
        /// Writes the value into the setting's config entry. Facts use it both to switch features
        /// on and, in finally, to put defaults back.
        /// </summary>
        private static void Set<T>(Synced<T> setting, T value) => setting.Entry.Value = value;

        /// <summary>
        /// Bound to KeyCode.None. Each finally puts it on the key settings the fact bound, so a key
        /// bound here does not fire a feature in a later fact.
        /// </summary>
        private static readonly BepInEx.Configuration.KeyboardShortcut NoKey = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);

        /// <summary>
        /// Static and shared by every fact in the class. Each helper that makes an object adds it
        /// here, and Leave destroys them all. Objects the game makes on its own, such as sown
        /// plants and placed pieces, are added by hand.
        /// </summary>
        private static readonly System.Collections.Generic.List<GameObject> Made = new System.Collections.Generic.List<GameObject>();

        /// <summary>Leaves the game and clears what the test put in the world.</summary>
        private static void Leave()
        {
            // The null check uses Unity's overloaded equality, so objects a fact already destroyed
            // with DestroyImmediate are skipped.
            foreach (GameObject go in Made) if (go != null) Object.DestroyImmediate(go);
            // The list is emptied before the game stops, so a failure while stopping leaves no
            // stale entries for the next fact.
            Made.Clear();
            GameStart.Stop();
        }

        /// <summary>A networked object of the host's world: a ZNetView and the component, awake at a place.</summary>
        private static T Spawn<T>(string name, Vector3 at) where T : Component
        {
            GameObject go = new GameObject(name);
            Made.Add(go);
            // The object goes inactive before any component is added. Unity then defers every
            // Awake until SetActive(true), by which time the position is set and all components
            // are present.
            go.SetActive(false);
            go.transform.position = at;
            ZNetView view = go.AddComponent<ZNetView>();
            // When T is ZNetView itself, the view just added is returned. So Spawn<ZNetView> gives
            // one view and does not add a second.
            T c = view as T ?? go.AddComponent<T>();
            go.SetActive(true);
            return c;
        }

        /// <summary>
        /// A hit of the given damage credited to an attacker. The trait fact uses the attacker to
        /// check damage sent back to the player and the wolf's scaled blows.
        /// </summary>
        private static HitData Blow(Character from, float damage)
        {
            HitData hit = new HitData(damage);
            hit.SetAttacker(from);
            return hit;
        }

        /// <summary>
        /// Chance is set to 100 and one trait's weight to 100, so every creature spawned gets
        /// exactly that trait. Each block therefore checks a single trait on its own.
        /// </summary>
        [Fact]
        public void CreatureTraitsChangeHealthHitsAndNamesButSparePlayersAndTames()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Affixes.Enabled, true);
            Set(Affixes.Chance, 100);
            try
            {
                // Gives the chosen trait weight 100 and the other three 0. Together with Chance
                // 100, every roll lands on that trait.
                void Only(Synced<int> weight) { foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.HardyWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, w == weight ? 100 : 0); }

                Only(Affixes.HardyWeight);
                Character boar = Spawn<Character>("Boar", new Vector3(3, 0, 0));
                boar.m_name = "Boar"; boar.m_health = 100f;
                // Max health is worked out with the trait already applied: Hardy turns the base
                // 100 into 160, a factor of 1.6.
                boar.SetupMaxHealth();
                Assert.Equal(160f, boar.GetMaxHealth(), 3);
                Assert.Equal(4, boar.GetComponent<ZNetView>().GetZDO().GetInt("MP_Affix"));
                // Hardy also puts the trait's name in front of the hover name.
                Assert.Equal("Hardy Boar", boar.GetHoverName());

                Only(Affixes.ShieldedWeight);
                Character troll = Spawn<Character>("Troll", new Vector3(4, 0, 0));
                // Both base and current health are set to 200, so the blow's effect shows in
                // current health alone.
                troll.m_health = 200f; troll.SetHealth(200f);
                troll.Damage(Blow(me, 100f));
                // Shielded: a 100 blow costs the troll 65 health, so 35 of it is absorbed.
                Assert.Equal(200f - 65f, troll.GetHealth(), 3);

                Only(Affixes.ReflectiveWeight);
                Character greydwarf = Spawn<Character>("Greydwarf", new Vector3(5, 0, 0));
                // With 500 health the greydwarf survives the blow, so only the part returned to
                // the player is measured.
                greydwarf.m_health = 500f; greydwarf.SetHealth(500f);
                float mine = me.GetHealth();
                greydwarf.Damage(Blow(me, 100f));
                // A quarter of 100 back, held to a tenth of the player's 25 max health.
                Assert.Equal(mine - 2.5f, me.GetHealth(), 3);
                // The log line records both the unheld return (25) and the held value (2.5).
                Assert.Contains(game.Logs, l => l.Contains("Reflective would have returned 25 of a 100 blow") && l.Contains("held to 2.5"));

                Only(Affixes.EnragedWeight);
                Character wolf = Spawn<Character>("Wolf", new Vector3(6, 0, 0));
                wolf.m_health = 100f; wolf.SetHealth(100f);
                Character dummy = Spawn<Character>("Dummy", new Vector3(7, 0, 0));
                dummy.m_health = 100f; dummy.SetHealth(100f);
                // At full health the wolf hits for the plain 10, taking the dummy from 100 to 90.
                dummy.Damage(Blow(wolf, 10f));
                Assert.Equal(90f, dummy.GetHealth(), 3);
                // At 50 of its 100 health the same 10 blow takes 15, from 90 to 75: Enraged
                // multiplies the wolf's damage by 1.5.
                wolf.SetHealth(50f);
                dummy.Damage(Blow(wolf, 10f));
                Assert.Equal(75f, dummy.GetHealth(), 3);

                Only(Affixes.HardyWeight);
                Character tame = Spawn<Character>("Lox", new Vector3(8, 0, 0));
                tame.m_tamed = true; tame.m_health = 100f;
                // Hardy is weighted 100, yet the tamed lox keeps its 100 max health. The local
                // player also carries no trait, so both are left out of traits.
                tame.SetupMaxHealth();
                Assert.Equal(100f, tame.GetMaxHealth(), 3);
                Assert.Equal(Affix.None, Affixes.Of(me));
            }
            finally { Set(Affixes.Enabled, false); Set(Affixes.Chance, 10); foreach (var w in new[] { Affixes.ShieldedWeight, Affixes.HardyWeight, Affixes.EnragedWeight, Affixes.ReflectiveWeight }) Set(w, 25); Leave(); }
        }

        /// <summary>A built piece's object at a place, not yet awake: its ZNetView, Piece and collider; the caller adds its part and wakes it.</summary>
        private static Piece Unbuilt(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            Made.Add(go);
            // Returned still inactive. The caller adds its Container, WearNTear or PrivateArea and
            // sets its fields first, and only then wakes the object, so those parts see their
            // settings when they wake.
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            // The collider gives the object a physical shape that the player's aim can land on.
            go.AddComponent<BoxCollider>();
            return piece;
        }

        /// <summary>A built chest (5 x 2) with a collider, at a place, by a builder (0: not built by a player).</summary>
        private static Container Chest(Vector3 at, long builder, string name = "piece_chest_wood")
        {
            Piece piece = Unbuilt(name, at);
            GameObject go = piece.gameObject;
            Container chest = go.AddComponent<Container>();
            // GetHoverName falls back to this token when no name is stored, as the naming fact
            // checks after clearing.
            chest.m_name = "$piece_chestwood";
            chest.m_width = 5;
            // A 5 x 2 grid: rows are y 0 and 1, which the fill fact reads.
            chest.m_height = 2;
            chest.m_privacy = Container.PrivacySetting.Public;
            // On the piece layer the chest becomes what the player hovers, which the key facts
            // assert with GetHoverObject.
            go.layer = LayerMask.NameToLayer("piece");
            go.SetActive(true);
            // The creator is written after waking, since it goes into the ZDO that exists only
            // once the ZNetView wakes. A builder of 0 leaves the chest without a creator.
            if (builder != 0) piece.SetCreator(builder);
            return chest;
        }

        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        /// <summary>
        /// Reads the newest of the HUD's shown messages, or null when there are none. Facts read it
        /// right after a key press, so it reflects that press.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.m_shown.Count > 0 ? MessageHud.instance.m_shown[^1].text : null;

        private static void Equip(Player me, string tool)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(tool);
            // The prefab's item data is cloned, so equipping changes this copy and not the
            // prefab's. m_dropPrefab ties the copy back to its prefab.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Slot (0,0) must be free. The asserts end the fact at once if adding or equipping
            // fails.
            Assert.True(me.GetInventory().AddItem(item, new Vector2i(0, 0)));
            Assert.True(me.EquipItem(item));
        }

        /// <summary>
        /// Without the setting, new wood lands on row 1, the bottom row. With FillFromTop, stone
        /// goes to (0,0). The player's bag still puts resin on row 1, so only chests change.
        /// </summary>
        [Fact]
        public void ChestsFillFromTheTopRowWhileTheSettingIsOnButTheBagDoesNot()
        {
            Host();
            try
            {
                // Builder 0: a chest no player built.
                Container chest = Chest(new Vector3(20, 0, 0), 0);
                chest.GetInventory().AddItem(Prefab("Wood"), 10);
                Assert.Equal(1, chest.GetInventory().GetAllItems()[0].m_gridPos.y);

                Set(ChestFill.FillFromTop, true);
                chest.GetInventory().AddItem(Prefab("Stone"), 10);
                Assert.Equal(new Vector2i(0, 0), chest.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_stone").m_gridPos);
                Player.m_localPlayer.GetInventory().AddItem(Prefab("Resin"), 5);
                Assert.Equal(1, Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_resin").m_gridPos.y);
            }
            finally { Set(ChestFill.FillFromTop, false); Leave(); }
        }

        /// <summary>
        /// Only a closed chest you built can be locked. The hover offers the key, and a locked
        /// chest drops out of what machines find nearby.
        /// </summary>
        [Fact]
        public void ChestLockKeyLocksOnlyYourOwnClosedChestAndMachinesSkipIt()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(ChestLock.Enabled, true);
            ChestLock.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.L);
            try
            {
                Container mine = Chest(new Vector3(0, 0, 2), me.GetPlayerID());
                Engine.Run(1);
                // The chest 2 m straight ahead must be the hovered object, otherwise the key
                // presses below would reach nothing.
                Assert.Same(mine.gameObject, me.GetHoverObject());
                Assert.Contains("[L] Lock", mine.GetHoverText());
                Input.Tap(KeyCode.L); Engine.Run(2);
                // The lock is the MP_ChestLocked bool in the chest's ZDO. ForMachines then leaves
                // the chest out of its results for that area.
                Assert.True(mine.GetComponent<ZNetView>().GetZDO().GetBool("MP_ChestLocked", false));
                Assert.Equal("Chest locked", LastMessage());
                Assert.Contains("Locked: machines and helpers leave it alone", mine.GetHoverText());
                Assert.DoesNotContain(mine, Nearby.ForMachines(Vector3.zero, 10f));

                Input.Tap(KeyCode.L); Engine.Run(2);
                Assert.Equal("Chest unlocked", LastMessage());
                Assert.False(ChestLock.Locked(mine));

                // With the chest's inventory open the lock key does nothing, so the chest stays
                // unlocked.
                InventoryGui.instance.Show(mine);
                Input.Tap(KeyCode.L); Engine.Run(2);
                InventoryGui.instance.Hide();
                Assert.False(ChestLock.Locked(mine));

                Object.DestroyImmediate(mine.gameObject);
                // Creator 12345 is not the local player, so the key refuses with a message and the
                // chest stays unlocked.
                Container theirs = Chest(new Vector3(0, 0, 2), 12345);
                Engine.Run(1);
                Input.Tap(KeyCode.L); Engine.Run(2);
                Assert.Equal("Only the one who built this chest can lock it.", LastMessage());
                Assert.False(ChestLock.Locked(theirs));
            }
            finally { Set(ChestLock.Enabled, false); ChestLock.Key.Value = NoKey; Leave(); }
        }

        /// <summary>
        /// The rename key opens a text prompt. The cleaned name is stored in the ZDO and replaces
        /// the hover name; blank input clears it.
        /// </summary>
        [Fact]
        public void ChestNameKeyAsksForANameThatReplacesTheHoverName()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(ChestNames.Enabled, true);
            ChestNames.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.N);
            try
            {
                Container chest = Chest(new Vector3(0, 0, 2), me.GetPlayerID());
                Engine.Run(1);
                Input.Tap(KeyCode.N); Engine.Run(2);
                Assert.True(TextInput.IsVisible());
                Assert.Equal("Name this chest", TextInput.instance.Topic);
                // Input with markup brackets, a line break and surrounding spaces.
                TextInput.instance.Type(" <b>Ore</b> bars\nand ingots ");
                // Trace: the angle brackets are dropped, so "<b>Ore</b>" becomes "bOre/b". The
                // newline becomes a space and both ends are trimmed, giving the value stored under
                // MP_ChestName.
                Assert.Equal("bOre/b bars and ingots", chest.GetComponent<ZNetView>().GetZDO().GetString("MP_ChestName", ""));
                Assert.Equal("Chest named bOre/b bars and ingots", LastMessage());
                Assert.Equal("bOre/b bars and ingots", chest.GetHoverName());
                // The name takes the first hover line, the rest of the hover follows after a
                // newline, and the rename hint ends it.
                Assert.StartsWith("bOre/b bars and ingots\n", chest.GetHoverText());
                Assert.EndsWith("[N] Rename", chest.GetHoverText());

                Input.Tap(KeyCode.N); Engine.Run(2);
                // Spaces alone clear the name, and the hover falls back to the chest's own
                // $piece_chestwood.
                TextInput.instance.Type("   ");
                Assert.Equal("Chest name cleared", LastMessage());
                Assert.Equal("$piece_chestwood", chest.GetHoverName());
            }
            finally { Set(ChestNames.Enabled, false); ChestNames.Key.Value = NoKey; Leave(); }
        }

        [Fact]
        public void StationRuleListsGiveReachCapsAndKeptStockAndLogWhatTheyCannotRead()
        {
            Host();
            try
            {
                // Five entries, one unreadable. The readable ones set ranges for single stations,
                // and "all" sets the range for any station not listed.
                Set(StationRules.Ranges, "kilns:15, smelter:150, all:5, tar:30, oops");
                // The plural "kilns" still matches kiln.
                Assert.Equal(15f, StationRules.Range("kiln", 10f));
                // 150 is held to 100.
                Assert.Equal(100f, StationRules.Range("smelter", 10f));
                // The "tar" entry sets the collector's range.
                Assert.Equal(30f, StationRules.Range("collector", 10f));
                // The windmill is not listed, so "all:5" applies instead of the caller's 10.
                Assert.Equal(5f, StationRules.Range("windmill", 10f));
                // "oops" has no number, so it is logged and skipped, while the other entries still
                // apply.
                Assert.Contains(game.Logs, l => l.Contains("Station chest range: couldn't read \"oops\""));

                Set(StationRules.MostMade, "Blast Furnace:40, kiln:-3");
                // Spaces and case in the station name are ignored, so "Blast Furnace" matches
                // "blastfurnace".
                Assert.Equal(40, StationRules.MostFor("blastfurnace"));
                // A negative cap reads as 0, the same as an unlisted station.
                Assert.Equal(0, StationRules.MostFor("kiln"));
                Assert.Equal(0, StationRules.MostFor("smelter"));

                Set(StationRules.Keeps, "Wood:50, Stone:0");
                // "Wood" matches "$item_wood". An entry of 0 keeps nothing, and unlisted resin
                // gets the caller's fallback of 7.
                Assert.Equal(50, StationRules.Keep("$item_wood", 7));
                Assert.Equal(0, StationRules.Keep("$item_stone", 7));
                Assert.Equal(7, StationRules.Keep("$item_resin", 7));

                // The kept stock stays in the chests when anything draws on them.
                Container chest = Chest(new Vector3(1, 0, 1), Player.m_localPlayer.GetPlayerID());
                chest.GetInventory().AddItem(Prefab("Wood"), 80);
                Engine.Run(1);
                // 80 wood in reach, minus the 50 kept, leaves 30 to count.
                Assert.Equal(30, CraftReserve.Count(Vector3.zero, 10f, "$item_wood"));
                // A request for 45 yields only the 30 above the kept stock, so the chest ends with
                // 50.
                Assert.Equal(30, CraftReserve.Take(Vector3.zero, 10f, "$item_wood", 45));
                Assert.Equal(50, chest.GetInventory().CountItems("$item_wood"));
            }
            finally { Set(StationRules.Ranges, ""); Set(StationRules.MostMade, ""); Set(StationRules.Keeps, ""); Leave(); }
        }

        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            // A real game prefab, awake at once, unlike the objects Spawn builds.
            GameObject go = Object.Instantiate(Prefab(prefab), at, Quaternion.identity);
            Made.Add(go);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Plain use picks one plant. Alternate use picks same-kind plants within 5 m of it, or
        /// with Everything all ripe plants in reach.
        /// </summary>
        [Fact]
        public void AlternateUseOnARipePlantPicksItsKindAroundItOrEverythingRipe()
        {
            Host();
            Set(Harvest.Bulk, true);
            try
            {
                Pickable hit = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 2));
                Pickable left = Place<Pickable>("Pickable_Carrot", new Vector3(-1.5f, 0, 3));
                Pickable right = Place<Pickable>("Pickable_Carrot", new Vector3(2, 0, 4));
                Pickable berries = Place<Pickable>("Pickable_Raspberry", new Vector3(1, 0, 5));
                Pickable far = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 9));
                Engine.Run(1);

                // The plain use key picks only what it hits.
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(hit.GetPicked());
                Assert.False(left.GetPicked());

                // A new carrot at 1.5 m, nearer than the rest, becomes the plant the alternate use
                // lands on.
                Pickable next = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 1.5f));
                Engine.Run(1);
                // Shift is held across the tap and its frames, so the use counts as the alternate
                // one.
                Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.E); Engine.Run(2); Input.Release(KeyCode.LeftShift); Engine.Run(1);
                Assert.True(next.GetPicked());
                // Trace from the carrot at (0,0,1.5): left is about 2.1 m away and right about 3.2
                // m, so both are picked. The raspberry is another kind. Far is 7.5 m off, beyond 5
                // m.
                Assert.True(left.GetPicked() && right.GetPicked());
                Assert.False(berries.GetPicked());
                Assert.False(far.GetPicked());
                Assert.Contains(game.Logs, l => l.Contains("Bulk harvest picked 2 more around Pickable_Carrot within 5 m."));

                HarvestPicks(Harvest.Everything);
                Pickable last = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 1));
                Engine.Run(1);
                Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.E); Engine.Run(2); Input.Release(KeyCode.LeftShift); Engine.Run(1);
                // From the carrot at (0,0,1), the raspberry at about 4.1 m is now picked too. Far,
                // 8 m away, still is not.
                Assert.True(last.GetPicked() && berries.GetPicked());
                Assert.False(far.GetPicked());
            }
            finally { Set(Harvest.Bulk, false); HarvestPicks(Harvest.SameKind); Leave(); }
        }

        /// <summary>
        /// Takes the string values Harvest.SameKind or Harvest.Everything. The finally block puts
        /// SameKind back.
        /// </summary>
        private static void HarvestPicks(string value) => Harvest.Picks.Value = value;

        /// <summary>
        /// Picking a carrot, which does not grow back, sows its sapling on the same spot from a
        /// seed in the bag. A missing seed is reported, and the replant key pauses and resumes
        /// this.
        /// </summary>
        [Fact]
        public void PickingACropThatDoesNotRegrowSowsItsSaplingFromTheBagUntilPaused()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Harvest.Replant, true);
            Harvest.ReplantKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.P);
            try
            {
                me.GetInventory().AddItem(Prefab("CarrotSeeds"), 1);
                Pickable carrot = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 2));
                Engine.Run(1);
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(carrot.GetPicked());
                // The sapling must stand where the carrot was, within a centimetre.
                Plant sown = Object.FindObjectsOfType<Plant>().Single(p => Vector3.Distance(p.transform.position, new Vector3(0, 0, 2)) < 0.01f);
                Assert.Equal("sapling_carrot", Utils.GetPrefabName(sown.gameObject));
                // The one seed carried paid for it.
                Assert.Equal(0, me.GetInventory().CountItems("$item_carrotseeds"));
                Made.Add(sown.gameObject);

                // No seed left: nothing is sown, and the bag says why.
                Object.DestroyImmediate(sown.gameObject);
                // Placed on a new spot, so the check below looks only where this carrot stood.
                Pickable second = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 1.5f));
                Engine.Run(1);
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(second.GetPicked());
                Assert.DoesNotContain(Object.FindObjectsOfType<Plant>(), p => Vector3.Distance(p.transform.position, new Vector3(0, 0, 1.5f)) < 0.01f);
                Assert.Equal("No seed left to sow $piece_sapling_carrot", LastMessage());

                // The key pauses it; berries that grow back are never resown.
                me.GetInventory().AddItem(Prefab("CarrotSeeds"), 5);
                // Five seeds are in the bag, but the key has paused replanting, so picking the
                // third carrot spends none.
                Input.Tap(KeyCode.P); Engine.Run(2);
                Assert.Equal("Replanting paused", LastMessage());
                Pickable third = Place<Pickable>("Pickable_Carrot", new Vector3(0, 0, 1f));
                Engine.Run(1);
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(third.GetPicked());
                Assert.Equal(5, me.GetInventory().CountItems("$item_carrotseeds"));
                // A second press turns replanting back on.
                Input.Tap(KeyCode.P); Engine.Run(2);
                Assert.Equal("Replanting again", LastMessage());
            }
            finally { Set(Harvest.Replant, false); Harvest.ReplantKey.Value = NoKey; foreach (Plant p in Object.FindObjectsOfType<Plant>()) Made.Add(p.gameObject); Leave(); }
        }

        /// <summary>A built piece with its health, at a place.</summary>
        private static WearNTear BuiltPiece(string name, Vector3 at)
        {
            Piece piece = Unbuilt(name, at);
            // This name is what the waterproof messages show.
            piece.m_name = "$piece_woodwall";
            WearNTear wear = piece.gameObject.AddComponent<WearNTear>();
            piece.gameObject.SetActive(true);
            piece.SetCreator(Player.m_localPlayer.GetPlayerID());
            return wear;
        }

        /// <summary>
        /// The waterproof key needs a building tool in hand and the cost in resin. It takes from
        /// the bag first, then from chests in reach, and marks the wall in its ZDO.
        /// </summary>
        [Fact]
        public void WaterproofKeyMarksTheHoveredPiecePaidFromTheBagThenTheChests()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Plugin.WaterproofEnabled, true);
            Set(Plugin.WaterproofCost, 2);
            Set(Plugin.CraftFromNearbyChests, true);
            Plugin.WaterproofKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.K);
            try
            {
                WearNTear wall = BuiltPiece("wood_wall", new Vector3(0, 0, 2));
                Engine.Run(1);
                // Nothing is equipped yet, so the key asks for the hammer.
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("Take out the hammer to waterproof a piece.", LastMessage());

                // Sets the water level far below the player before taking out a tool. The
                // reinforced chest, ammo and hoe facts do the same.
                me.m_waterLevel = -100f;
                Equip(me, "Hoe");
                // The hoe also counts as place mode, so the key goes on to the cost check.
                Assert.True(me.InPlaceMode());
                Engine.Run(150);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("Waterproofing takes 2 tar or resin.", LastMessage());
                // With nothing to pay with, the wall stays as it was.
                Assert.False(Waterproofing.IsWaterproof(wall.GetComponent<ZNetView>()));

                // The cost is 2, against 1 resin in the bag and 5 in a chest 3 m away.
                me.GetInventory().AddItem(Prefab("Resin"), 1);
                Container chest = Chest(new Vector3(-3, 0, 0), me.GetPlayerID());
                chest.GetInventory().AddItem(Prefab("Resin"), 5);
                // The chests in reach are looked up again after half a second.
                Engine.Run(60);
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("$piece_woodwall is waterproof now.", LastMessage());
                Assert.True(wall.GetComponent<ZNetView>().GetZDO().GetBool("MP_Waterproof", false));
                // Trace: the bag's 1 resin goes first, then 1 from the chest, leaving 0 and 4.
                Assert.Equal(0, me.GetInventory().CountItems("$item_resin"));
                Assert.Equal(4, chest.GetInventory().CountItems("$item_resin"));

                // A second press takes nothing and only reports the state.
                Input.Tap(KeyCode.K); Engine.Run(2);
                Assert.Equal("$piece_woodwall is already waterproof.", LastMessage());
            }
            finally { Set(Plugin.WaterproofEnabled, false); Set(Plugin.CraftFromNearbyChests, false); Set(Plugin.WaterproofCost, 1); Plugin.WaterproofKey.Value = NoKey; Leave(); }
        }

        /// <summary>A dedicated server of this test's own, from the host program, with MidgardPlus settings of its own.</summary>
        private Process OwnServer(int port, string settings, System.Collections.Concurrent.ConcurrentQueue<string> lines)
        {
            // Each server gets its own folder under the fixture's root, named by port. The
            // MidgardPlus settings are written before start, so the server reads them at launch.
            string root = Path.Combine(game.Root, "server-" + port);
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "midgardplus.cfg"), settings);
            // Input is redirected so StopServer can send "quit". Output and error lines go into
            // the shared queue.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            // Runs the host program beside the test build as a dedicated server on this port and
            // root.
            foreach (string a in new[] { Path.Combine(System.AppContext.BaseDirectory, "host.dll"), "--role", "server", "--port", port.ToString(), "--root", root })
                start.ArgumentList.Add(a);
            Process server = Process.Start(start);
            server.OutputDataReceived += (o, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            server.ErrorDataReceived += (o, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Polls every 20 ms, for up to 40 s, for the start line. The assert then fails with
            // everything the server printed.
            System.DateTime end = System.DateTime.UtcNow.AddSeconds(40);
            while (!lines.Any(l => l.StartsWith("Started as server")) && System.DateTime.UtcNow < end) System.Threading.Thread.Sleep(20);
            Assert.True(lines.Any(l => l.StartsWith("Started as server")), "server did not start:\n" + string.Join("\n", lines));
            return server;
        }

        private static void StopServer(Process server)
        {
            // Does nothing when no server came up or it already ended.
            if (server == null || server.HasExited) return;
            server.StandardInput.WriteLine("quit");
            // Gives the server five seconds to quit on its own before killing it.
            if (!server.WaitForExit(5000)) server.Kill();
        }

        /// <summary>
        /// A separate server with the map setting on sends it to a connecting client. While the
        /// client's large map is open, the server reports ships and portals, and the client pins
        /// them and replaces the pins with each answer.
        /// </summary>
        [Fact]
        public void TheServerSweepsShipsAndPortalsAndTheClientPinsThemOnTheOpenMap()
        {
            var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            int port = Game.FreePort();
            // Only the server's config turns the setting on; the client never sets it.
            Process server = OwnServer(port, "[1 - Quality of Life]\nShips and portals on the map = true\n", lines);
            try
            {
                GameStart.Start(GameStart.Role.Client, port, "Sailor");
                Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null, 20), "client did not connect");
                // The value turning true on the client shows it came from the server.
                Assert.True(Engine.RunUntil(() => Plugin.MapShipsAndPortals.Value, 20), "the server's setting did not arrive");

                // A portal and a karve the client builds: their ZDOs go to the server.
                ZNetView portal = Spawn<ZNetView>("portal_wood", new Vector3(100, 0, 50));
                portal.GetZDO().Set(ZDOVars.s_tag, "Home");
                Spawn<ZNetView>("Karve", new Vector3(-40, 0, 10));
                // Frames for the new ZDOs to reach the server.
                Engine.Run(30);

                // Closed map: nothing is asked.
                Engine.Run(30);
                // MapMarkers.Shown stays empty while the map is closed.
                Assert.Empty(MapMarkers.Shown);

                Minimap.instance.m_mode = Minimap.MapMode.Large;
                // On failure, the message gathers the server's MidgardPlus lines and the client's
                // error lines.
                Assert.True(Engine.RunUntil(() => MapMarkers.Shown.Count == 2, 20), "no pins: " + string.Join("\n", lines.Where(l => l.Contains("Midgard") && !l.Contains("Loading"))) + "\nCLIENT\n" + string.Join("\n", game.Logs.Where(l => l.Contains("stopped") || l.Contains("Exception") || l.Contains("map marker"))));
                Minimap.PinData portalPin = MapMarkers.Shown.Single(p => p.m_type == Minimap.PinType.Icon2);
                // A portal is an Icon2 pin named "Portal: " plus its tag, at the portal's spot. A
                // ship is an Icon4 pin, double size, named by its kind.
                Assert.Equal("Portal: Home", portalPin.m_name);
                Assert.Equal(new Vector3(100, 0, 50), portalPin.m_pos);
                Minimap.PinData shipPin = MapMarkers.Shown.Single(p => p.m_type == Minimap.PinType.Icon4);
                Assert.Equal("Karve", shipPin.m_name);
                Assert.True(shipPin.m_doubleSize);
                // Exactly these two pins of those types are on the map.
                Assert.Equal(2, Minimap.instance.GetAllPins().Count(p => p.m_type == Minimap.PinType.Icon2 || p.m_type == Minimap.PinType.Icon4));

                // The portal goes; the next answer, five seconds on, replaces the old pins.
                ZNetScene.instance.Destroy(portal.gameObject);
                ZNetView longship = Spawn<ZNetView>("VikingShip", new Vector3(7, 0, 7));
                // The portal's pin is gone, and both pins are now ships: the Karve and the new
                // Longship.
                Assert.True(Engine.RunUntil(() => MapMarkers.Shown.Count == 2 && MapMarkers.Shown.All(p => p.m_type == Minimap.PinType.Icon4), 30));
                Assert.Contains(MapMarkers.Shown, p => p.m_name == "Longship" && p.m_pos == new Vector3(7, 0, 7));
                // Old pins are removed, not kept beside the new ones, so the map holds only two.
                Assert.Equal(2, Minimap.instance.GetAllPins().Count);
            }
            finally { Leave(); StopServer(server); }
        }

        [Fact]
        public void TidyKeyPutsWhatLiesInLabelledChestsWhereTheirSignsAndNamesSay()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Plugin.HouseChests, true);
            Set(ChestNames.Enabled, true);
            Plugin.TidyHouseChestsKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.T);
            try
            {
                Container woodChest = Chest(new Vector3(3, 0, 0), me.GetPlayerID());
                // A sign 1 m from the wood chest labels it. Its markup is ignored, so
                // "<b>Wood</b>" reads as wood.
                Sign sign = Spawn<Sign>("sign", new Vector3(3, 0.5f, 1f));
                sign.gameObject.AddComponent<BoxCollider>();
                sign.SetText("<b>Wood</b>");
                Container stoneChest = Chest(new Vector3(-3, 0, 0), me.GetPlayerID());
                // A stored chest name lists items separated by commas, so this chest takes stone
                // and flint.
                stoneChest.GetComponent<ZNetView>().GetZDO().Set("MP_ChestName", "stone, flint");
                // A chest with no label.
                Container plain = Chest(new Vector3(0, 0, -3), me.GetPlayerID());
                woodChest.GetInventory().AddItem(Prefab("Stone"), 20);
                woodChest.GetInventory().AddItem(Prefab("Wood"), 10);
                stoneChest.GetInventory().AddItem(Prefab("Wood"), 15);
                stoneChest.GetInventory().AddItem(Prefab("Resin"), 3);
                plain.GetInventory().AddItem(Prefab("Stone"), 7);
                Engine.Run(1);

                Input.Tap(KeyCode.T); Engine.Run(2);
                // Two stacks move: 20 stone from the wood chest to the stone chest, and 15 wood
                // the other way (10 + 15 = 25). Resin matches no label and stays put. The
                // unlabelled chest's stone is left alone.
                Assert.Equal("Put 2 stacks back where their labels say", LastMessage());
                Assert.Equal(25, woodChest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(0, woodChest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(20, stoneChest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(3, stoneChest.GetInventory().CountItems("$item_resin"));
                Assert.Equal(7, plain.GetInventory().CountItems("$item_stone"));
                Assert.True(ChestNames.Matches(stoneChest, "$item_stone"));
                Assert.False(ChestNames.Matches(stoneChest, "$item_wood"));

                Engine.Run(60);
                Input.Tap(KeyCode.T); Engine.Run(2);
                // After the first tidy nothing is out of place, and the second press says so.
                Assert.Equal("Everything is where its label says", LastMessage());
            }
            finally { Set(Plugin.HouseChests, false); Set(ChestNames.Enabled, false); Plugin.TidyHouseChestsKey.Value = NoKey; Leave(); }
        }

        [Fact]
        public void DropsThatLieLongEnoughGoIntoTheNearestChestThatTakesTheWholeStack()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Plugin.GroundCollectEnabled, true);
            // Range is 5 m and the wait 2 s. The near chest is 1 m from the drop and the far one 2
            // m.
            Set(Plugin.GroundCollectRange, 5f);
            Set(Plugin.GroundCollectDelay, 2f);
            try
            {
                Container near = Chest(new Vector3(20, 0, 20), me.GetPlayerID());
                Container far = Chest(new Vector3(23, 0, 20), me.GetPlayerID());
                far.GetInventory().AddItem(Prefab("Stone"), 5);
                ItemDrop wood = Place<ItemDrop>("Wood", new Vector3(21, 0, 20));
                // A stack of 30, which the near chest takes whole.
                wood.m_itemData.m_stack = 30;
                Engine.Run(5);
                // After five frames the 2 s have not passed, so the drop is still there.
                Assert.NotNull(wood);
                // This uses Unity's equality, which turns true once the drop is destroyed on going
                // into a chest.
                Assert.True(Engine.RunUntil(() => wood == null, 15), "the wood stayed on the ground");
                Assert.Equal(30, near.GetInventory().CountItems("$item_wood"));

                // Only chests already holding it: the stone goes past the nearer chest.
                Set(Plugin.GroundCollectOnlyHeld, true);
                ItemDrop stone = Place<ItemDrop>("Stone", new Vector3(21, 0, 20));
                Assert.True(Engine.RunUntil(() => stone == null, 15), "the stone stayed on the ground");
                Assert.Equal(6, far.GetInventory().CountItems("$item_stone"));
                Assert.Equal(0, near.GetInventory().CountItems("$item_stone"));

                // Nothing near holds resin yet, so it stays where it lies.
                ItemDrop resin = Place<ItemDrop>("Resin", new Vector3(21, 0, 20));
                Engine.Run(5);
                // No chest in range holds resin, so it stays on the ground.
                Assert.False(Engine.RunUntil(() => resin == null, 5));
            }
            finally { Set(Plugin.GroundCollectEnabled, false); Set(Plugin.GroundCollectOnlyHeld, false); Set(Plugin.GroundCollectRange, 10f); Set(Plugin.GroundCollectDelay, 1f); Leave(); }
        }

        [Fact]
        public void ReinforcedChestIsOfferedWhileItsSettingIsOnAndPlacesAsAnEightByFourChest()
        {
            Host();
            Player me = Player.m_localPlayer;
            try
            {
                GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
                PieceTable table = hammerPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                GameObject chestPiece = table.m_pieces.Single(p => p.name == "MP_ChestReinforced");
                // The piece is in the hammer's table from the start, but disabled until the
                // setting is on.
                Assert.False(chestPiece.GetComponent<Piece>().m_enabled);
                Set(Features.ReinforcedChest, true);
                Engine.Run(2);
                Assert.True(chestPiece.GetComponent<Piece>().m_enabled);
                // Iron is its only cost.
                Assert.Equal(new[] { "$item_iron" }, chestPiece.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name));

                me.m_waterLevel = -100f;
                Equip(me, "Hammer");
                // Selects the reinforced chest by its index in the hammer's table.
                me.SetSelectedPiece(table.m_pieces.IndexOf(chestPiece));
                me.GetInventory().AddItem(Prefab("Iron"), 6);
                Input.Tap(KeyCode.Mouse0); Engine.Run(2);
                // A valid ZNetView singles out the placed instance among all reinforced chest
                // Containers.
                Container placed = Object.FindObjectsOfType<Container>().Single(c => Utils.GetPrefabName(c.gameObject) == "MP_ChestReinforced" && c.GetComponent<ZNetView>().IsValid());
                Made.Add(placed.gameObject);
                Assert.Equal(8, placed.GetInventory().GetWidth());
                Assert.Equal(4, placed.GetInventory().GetHeight());
                // 6 iron with 2 left means placing cost 4.
                Assert.Equal(2, me.GetInventory().CountItems("$item_iron"));

                Set(Features.ReinforcedChest, false);
                Engine.Run(2);
                // Turning the setting off disables the piece again.
                Assert.False(chestPiece.GetComponent<Piece>().m_enabled);
            }
            finally { Set(Features.ReinforcedChest, false); Leave(); }
        }

        /// <summary>A player's ward, switched on, by a builder.</summary>
        private static PrivateArea Ward(Vector3 at, long builder)
        {
            Piece piece = Unbuilt("guard_stone", at);
            piece.m_name = "$piece_guardstone";
            PrivateArea ward = piece.gameObject.AddComponent<PrivateArea>();
            // The Players faction marks it as a player's ward.
            ward.m_ownerFaction = Character.Faction.Players;
            piece.gameObject.SetActive(true);
            // The creator goes into the ZDO, so it is set after waking.
            piece.SetCreator(builder);
            return ward;
        }

        /// <summary>
        /// Shift+E on your own ward binds it to your guild and binds it back to just you, changing
        /// who it permits. A ward of another builder bound to the guild is switched with plain use,
        /// at most once a second.
        /// </summary>
        [Fact]
        public void WardCreatorsBindTheirWardToTheirGuildAndOfficersSwitchGuildWards()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(Guilds.Enabled, true);
            Set(GuildWards.Enabled, true);
            try
            {
                // Guilds.Run takes command words as a list. The guild ID does not appear at once,
                // so the fact waits for it.
                Guilds.Run(new[] { "create", "Ravens" });
                Assert.True(Engine.RunUntil(() => Guilds.MyGuildId != 0L, 5), "no guild");
                long guild = Guilds.MyGuildId;

                PrivateArea mine = Ward(new Vector3(0, 0, 2), me.GetPlayerID());
                ZDO zdo = mine.GetComponent<ZNetView>().GetZDO();
                Engine.Run(1);
                // A new ward lets in only its builder.
                Assert.Contains("] Lets in: just you", mine.GetHoverText());

                // The alternate use stores the guild's ID under GuildWards.GuildKey and its name
                // under MP_WardGuildName.
                Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.E); Engine.Run(2); Input.Release(KeyCode.LeftShift); Engine.Run(1);
                Assert.Equal("This ward now lets in the guild Ravens", LastMessage());
                Assert.Equal(guild, zdo.GetLong(GuildWards.GuildKey, 0L));
                Assert.Equal("Ravens", zdo.GetString("MP_WardGuildName", ""));
                Assert.Contains("] Lets in: the guild Ravens", mine.GetHoverText());
                Assert.True(mine.IsPermitted(me.GetPlayerID()));
                // A player ID outside the guild is not permitted.
                Assert.False(mine.IsPermitted(4242L));

                // A second alternate use unbinds the ward, putting the guild ID back to 0.
                Input.Press(KeyCode.LeftShift); Input.Tap(KeyCode.E); Engine.Run(2); Input.Release(KeyCode.LeftShift); Engine.Run(1);
                Assert.Equal("This ward now lets in just you", LastMessage());
                Assert.Equal(0L, zdo.GetLong(GuildWards.GuildKey, 0L));
                Object.DestroyImmediate(mine.gameObject);

                // Someone else's ward given to the guild: the leader switches it with the plain use key, once a second.
                PrivateArea theirs = Ward(new Vector3(0, 0, 2), 4242L);
                ZDO their = theirs.GetComponent<ZNetView>().GetZDO();
                // Writes the guild binding straight into the ZDO, as if its builder had made it,
                // and switches the ward off.
                their.Set(GuildWards.GuildKey, guild);
                their.Set("MP_WardGuildName", "Ravens");
                their.Set(ZDOVars.s_enabled, false);
                Engine.Run(1);
                Assert.Contains("Belongs to the guild Ravens", theirs.GetHoverText());
                Assert.Contains("Switch the guild's ward on", theirs.GetHoverText());
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(their.GetBool(ZDOVars.s_enabled, false));
                // A second tap at once is ignored, so the ward stays on.
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.True(their.GetBool(ZDOVars.s_enabled, false));
                // After 90 frames the next tap switches it off.
                Engine.Run(90);
                Input.Tap(KeyCode.E); Engine.Run(2);
                Assert.False(their.GetBool(ZDOVars.s_enabled, false));
            }
            finally { Set(GuildWards.Enabled, false); Set(Guilds.Enabled, false); Leave(); }
        }

        private static ItemDrop.ItemData Give(Player player, string prefab, int amount)
        {
            player.GetInventory().AddItem(Prefab(prefab), amount);
            string name = Prefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Returns the first stack in the bag whose name matches the prefab's item, not
            // necessarily the one just added.
            return player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
        }

        private static string Readout() =>
            Hud.instance.m_rootObject.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text).FirstOrDefault(t => t.Contains("arrow") || t.Contains("ammo") || t.Contains("left"));

        /// <summary>
        /// With a bow equipped, the readout shows the ammo in use and its count, and the switch key
        /// cycles through the arrow kinds. Without arrows both say "No ammo"; a melee weapon shows
        /// swings left.
        /// </summary>
        [Fact]
        public void AmmoReadoutCountsWhatTheBowWillShootAndTheSwitchKeyStepsThroughTheKinds()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            Set(Plugin.WeaponReadoutEnabled, true);
            Plugin.AmmoSwitchKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Q);
            try
            {
                Assert.True(me.EquipItem(Give(me, "BowFineWood", 1)));
                ItemDrop.ItemData carapace = Give(me, "ArrowCarapace", 20);
                ItemDrop.ItemData wood = Give(me, "ArrowWood", 30);
                Engine.Run(30);
                // With both arrow kinds in the bag, the readout starts on carapace arrows and
                // counts 20.
                Assert.Equal("$item_arrow_carapace 20", Readout());

                // The switch key steps to the next kind, and the player's ammo item follows it.
                Input.Tap(KeyCode.Q); Engine.Run(30);
                Assert.Equal("Now shooting $item_arrow_wood", LastMessage());
                Assert.Same(wood, me.GetAmmoItem());
                Assert.Equal("$item_arrow_wood 30", Readout());
                // Pressing again wraps round to carapace.
                Input.Tap(KeyCode.Q); Engine.Run(30);
                Assert.Same(carapace, me.GetAmmoItem());

                me.GetInventory().RemoveItem(carapace);
                me.GetInventory().RemoveItem(wood);
                Engine.Run(30);
                // With no arrows left, both the readout and the key say "No ammo".
                Assert.Contains("No ammo", Readout());
                Input.Tap(KeyCode.Q); Engine.Run(2);
                Assert.Equal("No ammo", LastMessage());

                Assert.True(me.EquipItem(Give(me, "SwordIron", 1)));
                Engine.Run(30);
                // A melee weapon shows swings left instead of ammo.
                Assert.EndsWith("swings left", Readout());
            }
            finally { Set(Plugin.WeaponReadoutEnabled, false); Plugin.AmmoSwitchKey.Value = NoKey; Leave(); }
        }

        [Fact]
        public void HoeStrokesGoSquareWithTheSettingAndItsKeysLiftTheNextOperation()
        {
            Host();
            Player me = Player.m_localPlayer;
            me.m_waterLevel = -100f;
            PieceTable hoeTable = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The hoe's raise piece, whose TerrainOp settings the square setting changes.
            TerrainOp raise = hoeTable.m_pieces.Single(p => p.name == "raise").GetComponent<TerrainOp>();
            Plugin.GroundHigherKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.PageUp);
            Plugin.GroundLowerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.PageDown);
            try
            {
                // Strokes start round.
                Assert.False(raise.m_settings.m_square);
                Set(Plugin.SquareGroundTools, true);
                Engine.Run(2);
                Assert.True(raise.m_settings.m_square);
                // Turning the setting on sets m_square and logs it; turning it off makes strokes
                // round again.
                Assert.Contains(game.Logs, l => l.Contains("Hoe and cultivator tools work in squares"));
                Set(Plugin.SquareGroundTools, false);
                Engine.Run(2);
                Assert.False(raise.m_settings.m_square);

                Equip(me, "Hoe");
                me.SetSelectedPiece(hoeTable.m_pieces.FindIndex(p => p.name == "raise"));
                // Each press moves the working height 0.25 m, so three up give 0.75.
                for (int i = 0; i < 3; i++) { Input.Tap(KeyCode.PageUp); Engine.Run(2); }
                Assert.Equal("Ground tools work 0.75 m higher", LastMessage());
                Assert.Equal(0.75f, GroundTools.Offset, 3);
                // Four down from 0.75 end at -0.25, reported as 0.25 m lower.
                for (int i = 0; i < 4; i++) { Input.Tap(KeyCode.PageDown); Engine.Run(2); }
                Assert.Equal("Ground tools work 0.25 m lower", LastMessage());

                // The next raise the hoe places works a quarter metre under the ground it aims at.
                me.GetInventory().AddItem(Prefab("Stone"), 2);
                // The stone pays for the raise, and one click places it where the player aims.
                Input.Tap(KeyCode.Mouse0); Engine.Run(2);
                // The aimed point is the player's position plus the place distance along its
                // facing.
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(me.transform.position + me.transform.forward * me.m_placeDistance);
                Assert.NotNull(compiler);
                // m_lastOpPoint is private, so reflection reads where the terrain op was applied.
                Vector3 at = (Vector3)typeof(TerrainComp).GetField("m_lastOpPoint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(compiler);
                // The op sits 0.25 m below the aimed point, matching the offset.
                Assert.Equal(-0.25f, at.y - (me.transform.position + me.transform.forward * me.m_placeDistance).y, 3);

                // One step up from -0.25 reaches 0, which is reported as ground level.
                Input.Tap(KeyCode.PageUp); Engine.Run(2);
                Assert.Equal("Ground tools work at ground level again", LastMessage());
            }
            finally { Set(Plugin.SquareGroundTools, false); GroundTools.Offset = 0f; Plugin.GroundHigherKey.Value = NoKey; Plugin.GroundLowerKey.Value = NoKey; Leave(); }
        }

        /// <summary>Clicks the station queue page's button with this caption (the last one, when rows share it).</summary>
        private static void Click(string caption)
        {
            // Finds buttons under Jotunn's front canvas by the text of their child. Last takes the
            // final match when rows share a caption such as "Up", and throws when nothing matches.
            UnityEngine.UI.Button button = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Button>().Last(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == caption);
            button.onClick.Invoke();
            // One frame lets the page redraw before the caller asserts.
            Engine.Run(1);
        }

        /// <summary>
        /// The queue key opens the page for the smelter in sight, and each button rewrites the plan
        /// stored in its ZDO. Another builder's ward blocks changes, and walking away closes the
        /// page.
        /// </summary>
        [Fact]
        public void StationQueueKeyOpensTheQueueOfTheStationInSightAndItsButtonsWriteThePlan()
        {
            Host();
            Player me = Player.m_localPlayer;
            Set(StationQueue.Queues, true);
            StationQueue.Key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.J);
            try
            {
                // A real smelter prefab, so the page offers its ores.
                GameObject smelter = Object.Instantiate(Prefab("smelter"), new Vector3(0, 0, 2), Quaternion.identity);
                Made.Add(smelter);
                ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();
                Engine.Run(1);
                Input.Tap(KeyCode.J); Engine.Run(2);
                Assert.True(StationQueuePanel.IsOpen);

                Click("Add");
                // Add appends the current ore with an amount of 10, and the first ore offered is
                // copper.
                Assert.Contains(Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "Now: $item_copperore, 0 of 10");
                Click(">");
                // ">" steps to the next ore, tin. With Shift held, "+" raises the amount from 10
                // to 20.
                Input.Press(KeyCode.LeftShift); Engine.Run(1); Click("+"); Input.Release(KeyCode.LeftShift);
                Click("Add");
                // The plan is stored as a digit, a bar, then name:amount entries joined by commas.
                Assert.Equal("0|CopperOre:10,TinOre:20", zdo.GetString("MP_StationQueue", ""));
                Click("Up");
                Click("Repeat: off");
                Click("Paused: off");
                // Up moved tin above copper, and the leading digit went from 0 to 1 as Repeat was
                // switched on. Paused is a separate ZDO bool.
                Assert.Equal("1|TinOre:20,CopperOre:10", zdo.GetString("MP_StationQueue", ""));
                Assert.True(zdo.GetBool("MP_StationPaused", false));
                for (int i = 0; i < 7; i++) Click("Add");
                // Two lines plus seven adds would make nine: the sixth add fills the eighth line
                // and the seventh is refused.
                Assert.Equal("A queue holds 8 lines at most.", LastMessage());
                Click("Clear");
                Assert.Equal("", zdo.GetString("MP_StationQueue", ""));
                Assert.Equal("Queue cleared", LastMessage());

                // Inside someone else's ward the queue stays as it is; a step away shuts the page.
                Ward(new Vector3(0, 0, 4), 4242L);
                // Another builder's ward 2 m from the smelter covers it, so Add is refused with
                // $msg_privatezone and the plan stays empty.
                Click("Add");
                Assert.Equal("$msg_privatezone", LastMessage());
                Assert.Equal("", zdo.GetString("MP_StationQueue", ""));
                // At z = -6 the player stands 8 m from the smelter, and the page closes.
                me.transform.position = new Vector3(0, 0, -6);
                Engine.Run(2);
                Assert.False(StationQueuePanel.IsOpen);
            }
            finally { Set(StationQueue.Queues, false); StationQueue.Key.Value = NoKey; Leave(); }
        }
    }
}
