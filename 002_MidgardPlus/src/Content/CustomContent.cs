/*
 * Wires up all custom content when the game's prefabs become available. Init hooks RegisterAll to
 * Jotunn's vanilla-prefabs event and ApplySnapPoints to ConfigSync.Changed, and starts several
 * systems. RegisterAll runs once: it registers every content module in a fixed order, releases the
 * listed asset bundles, marks itself ready, applies snap points and only then subscribes Relearn.
 * Relearn rebuilds the local player's known recipes and available pieces through reflected Player
 * methods, after the synced settings have finished arriving.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

internal static class CustomContent
{
    /// <summary>
    /// Reflected private Player methods. If either is not found, Relearn does nothing.
    /// </summary>
    private static readonly Action<Player> LearnPieces = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateKnownRecipesList");
    private static readonly Action<Player> ShowPieces = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateAvailablePiecesList");

    private static bool _registered;
    private static bool _ready;
    private static bool _toldRelearn;
    // The player a rebuild waits on; one that left the world, its coroutine gone with it, blocks no later rebuild.
    private static Player _relearning;

    internal static void Init()
    {
        PrefabManager.OnVanillaPrefabsAvailable += RegisterAll;
        ConfigSync.Changed += ApplySnapPoints;
        Lore.Init();
        ReplayAltars.Init();
        Village.Init();
        WorldFinds.Init();
    }

    private static void RegisterAll()
    {
        // Guards against the event firing more than once, which would register every module twice.
        if (_registered)
        {
            return;
        }
        _registered = true;
        long start = Stopwatch.GetTimestamp();
        Companion.Register();
        VillageFolk.Register();
        Structures.Register();
        CompanionFeeder.Register();
        CompanionJobs.Register();
        CompanionBarracks.Register();
        GroundTools.Register();
        TieredPortals.Register();
        TravelStone.Register();
        BuildingPieces.Register();
        FlowingWater.Register();
        Waterfall.Register();
        Recipes.Register();
        Plantables.Register();
        SeedBed.Register();
        RedCloak.Register();
        Flashbang.Register();
        CarriedMap.Register();
        Enchanting.Register();
        SiegeShrine.Register();
        FocusRunes.Register();
        LootRunes.Register();
        Whetstones.Register();
        Mosskin.Register();
        MosskinAltar.Register();
        Vordr.Register();
        Gravejarl.Register();
        RedOne.Register();
        RedOneShrine.Register();
        RedOnePrize.Register();
        SupporterLegendaries.Register();
        GravejarlAltar.Register();
        VordrAltar.Register();
        Ulfarr.Register();
        UlfarrAltar.Register();
        Bokr.Register();
        BokrAltar.Register();
        Thogn.Register();
        ThognAltar.Register();
        Vehicles.Register();
        Herbalism.Register();
        PaintTable.Register();
        Mounts.Register();
        PackDoors.Register();
        PackWorld.Register();
        PackMap.Register();
        PackWards.Register();
        PackCollectors.Register();
        PackSkills.Register();
        PackHearth.Register();
        Lanterns.Register();
        Backpack.Register();
        PetPacks.Register();
        Vetr.Register();
        JarlsBench.Register();
        // The bundles are released only after every Register call above has run.
        Bundles.Release(Vordr.BundleFile);
        Bundles.Release(Gravejarl.BundleFile);
        Bundles.Release(RedOne.BundleFile);
        Bundles.Release(Ulfarr.BundleFile);
        Bundles.Release("midgardplus_bokr.bundle");
        Bundles.Release(Thogn.BundleFile);
        Bundles.Release("midgardplus_vetr.bundle");
        Bundles.Release("midgardplus_stations.bundle");
        // Set before calling ApplySnapPoints, because that method does nothing until _ready is
        // true. Settings changes that arrive earlier apply no snap points.
        _ready = true;
        ApplySnapPoints();
        // Relearn is subscribed only now, so settings changes before registration trigger no
        // rebuild.
        ConfigSync.Changed += Relearn;
        // Stopwatch ticks converted to milliseconds: ticks × 1000 / Frequency.
        double elapsed = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        // 1048576 bytes make one MB; the integer division drops the remainder.
        Plugin.Log.LogInfo("Custom content registered in " + Math.Round(elapsed).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms. Managed memory in use: " + (GC.GetTotalMemory(false) / 1048576).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB.");
    }

    private static void ApplySnapPoints()
    {
        if (_ready)
        {
            ChestSnapPoints.Apply();
            // The result of SignSnapPoints.Apply is handed straight to ExtraSnapPoints.Apply.
            ExtraSnapPoints.Apply(SignSnapPoints.Apply());
        }
    }

    // When the synced settings change, the player's known recipes and
    // available pieces are rebuilt so newly switched-on pieces show up.
    private static void Relearn()
    {
        Player player = Player.m_localPlayer;
        // While a rebuild already waits for this same player, further changes start no second
        // coroutine.
        if (_relearning == player || player == null || LearnPieces == null || ShowPieces == null)
        {
            return;
        }
        _relearning = player;
        try
        {
            // The coroutine runs on the player, so it stops if the player leaves the world.
            player.StartCoroutine(RelearnSoon(player));
        }
        catch (Exception ex)
        {
            // Cleared on failure so that a later settings change can try again.
            _relearning = null;
            Told(ex);
        }
    }

    private static IEnumerator RelearnSoon(Player player)
    {
        // Waiting at least one frame lets ConfigSync begin pumping before the check below.
        yield return null;
        // Wait until the synced settings have been taken in.
        while (ConfigSync.Pumping)
        {
            yield return null;
        }
        // Cleared before the checks, so a rebuild skipped here still lets the next change start a
        // new one.
        _relearning = null;
        if (player == null || player != Player.m_localPlayer || ObjectDB.instance == null || Game.instance == null || ZoneSystem.instance == null)
        {
            yield break;
        }
        try
        {
            LearnPieces(player);
            ShowPieces(player);
        }
        catch (Exception ex)
        {
            Told(ex);
        }
    }

    /// <summary>
    /// Warns once per session, however many rebuilds fail.
    /// </summary>
    private static void Told(Exception ex)
    {
        if (!_toldRelearn)
        {
            _toldRelearn = true;
            Plugin.Log.LogWarning("Pieces switched on by the server could not be added to the build menu right away; they show after the next restart. " + ex.Message);
        }
    }
}
