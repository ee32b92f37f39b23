/*
 * Walks the world manager's per-sector object lists, read through a field reference, in slices, so
 * one search over the whole world spreads across many calls. Callers keep an index between calls
 * and call again until true comes back. Each slice stops on an object count, a sector count or a
 * half-millisecond stopwatch budget. When the sector array can't be read, the prefab searches fall
 * back on the game's own GetAllZDOsWithPrefabIterative. Near answers a square of sectors in one
 * call, with no budget, using a shared scratch list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;

namespace MidgardPlus;

/// <summary>
/// A budgeted sweep of the world's sector lists, a slice per call.
/// </summary>
internal static class ZdoSweep
{
    private const int ObjectsPerFrame = 4000;
    private const int SectorsPerFrame = 65536;
    private const double BudgetMs = 0.5;

    /// <summary>
    /// With a stopwatch frequency of 10,000,000 ticks per second, the budget is 10,000,000 × 0.5 /
    /// 1000 = 5000 ticks.
    /// </summary>
    private static readonly long BudgetTicks = (long)(Stopwatch.Frequency * BudgetMs / 1000.0);
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = SafeAccess.FieldRef<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly List<ZDO> NearSector = new();

    /// <summary>The moment this call's time budget runs out, in stopwatch ticks.</summary>
    internal static long Deadline() => Stopwatch.GetTimestamp() + BudgetTicks;

    /// <summary>Whether the deadline has passed.</summary>
    internal static bool Past(long deadline) => Stopwatch.GetTimestamp() >= deadline;

    /// <summary>
    /// The valid objects in the sectors within span of the centre; returns how many sectors were asked.
    /// </summary>
    internal static int Near(ZDOMan world, Vector2s centre, int span, List<ZDO> found)
    {
        found.Clear();
        if (world is null)
            return 0;
        var anyPrefab = new SimulationDistance(0, 0, false);
        var asked = 0;
        // A span of 1 asks a 3×3 square, nine sectors; a span of 0 asks only the centre; a
        // negative span asks none and returns 0.
        for (var dx = -span; dx <= span; dx++)
            for (var dy = -span; dy <= span; dy++)
            {
                NearSector.Clear();
                world.FindSectorObjects(new Vector2s(centre.x + dx, centre.y + dy), anyPrefab, NearSector, null);
                for (var j = 0; j < NearSector.Count; j++)
                {
                    if (NearSector[j] is { } obj && obj.IsValid())
                        found.Add(obj);
                }
                asked++;
            }
        NearSector.Clear();
        return asked;
    }

    /// <summary>Every object of this prefab, a budgeted slice per call.</summary>
    internal static bool Step(ZDOMan world, string prefab, int hash, List<ZDO> found, ref int index)
    {
        // Without the sector array, the game's iterative search does the whole job and its result
        // is passed straight back.
        var sectors = Sectors is not null ? Sectors(world) : null;
        if (sectors is null)
            return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);

        var looked = 0;
        var sectorsLooked = 0;
        var deadline = Deadline();
        // Here the index counts sectors, not objects.
        while (index < sectors.Length)
        {
            var sector = sectors[index];
            if (sector is not null)
            {
                var count = sector.Count;
                for (var i = 0; i < count; i++)
                {
                    if (sector[i] is { } obj && obj.GetPrefab() == hash)
                        found.Add(obj);
                }
                looked += count;
                // The clock is read only after a sector that held objects, and the index is moved
                // past it first, so the next call does not scan it again.
                if (count > 0 && Past(deadline))
                {
                    index++;
                    return false;
                }
            }
            index++;
            sectorsLooked++;
            // With 1500 objects in each sector, the third sector brings the count to 4500, at
            // least 4000, and the slice ends.
            if (looked >= ObjectsPerFrame || sectorsLooked >= SectorsPerFrame)
                return false;
        }
        // Once every sector is done, the index, now equal to the array's length, goes to the
        // game's iterative search, and its answer is returned.
        return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
    }

    /// <summary>
    /// Every object a test accepts, whichever sector it is in — for the searches whose match
    /// is a condition rather than a name.
    /// </summary>
    internal static bool StepWhere(ZDOMan world, Func<ZDO, bool>? match, List<ZDO> found, ref int index)
    {
        var sectors = Sectors is not null && world is not null ? Sectors(world) : null;
        if (sectors is null || match is null)
        {
            // With no sector array or no test, nothing is found and the search reports itself
            // finished.
            index = int.MaxValue;
            return true;
        }

        var looked = 0;
        var deadline = Deadline();

        while (index < sectors.Length)
        {
            var sector = sectors[index];
            // The index moves on before the scan, so any return below resumes at the next sector.
            index++;
            if (sector is null)
                continue;
            var count = sector.Count;
            for (var i = 0; i < count; i++)
            {
                if (sector[i] is { } obj && match(obj))
                    found.Add(obj);
            }
            looked += count;
            if (count <= 0)
                continue;
            if (looked >= ObjectsPerFrame || Past(deadline))
                return index >= sectors.Length;
        }
        return true;
    }

    /// <summary>Every object of any of these prefabs, a budgeted slice per call.</summary>
    internal static bool StepAny(ZDOMan world, string[] prefabs, int[] hashes, List<ZDO> found, ref int index)
    {
        var sectors = Sectors is not null ? Sectors(world) : null;
        if (sectors is null)
        {
            // In the fallback, each prefab is searched to the end in this one call, with at most
            // 100000 tries for each.
            for (var i = 0; i < prefabs.Length; i++)
            {
                var from = 0;
                for (var tries = 0; tries < 100000 && !world.GetAllZDOsWithPrefabIterative(prefabs[i], found, ref from); tries++) { }
            }
            index = int.MaxValue;
            return true;
        }

        var wanted = hashes.Length;
        var deadline = Deadline();
        while (index < sectors.Length)
        {
            var sector = sectors[index];
            index++;
            if (sector is null)
                continue;
            var count = sector.Count;
            for (var i = 0; i < count; i++)
            {
                if (sector[i] is not { } obj)
                    continue;
                var hash = obj.GetPrefab();
                for (var j = 0; j < wanted; j++)
                {
                    if (hash == hashes[j])
                    {
                        found.Add(obj);
                        break;
                    }
                }
            }
            // Only the clock ends a slice here, with no object cap; the portal list is added only
            // once the last sector is done.
            if (count > 0 && Past(deadline))
                return index >= sectors.Length && Outside(world, hashes, found);
        }
        return Outside(world, hashes, found);
    }

    /// <summary>Adds the matching entries of the manager's portal list, then drops invalid ones.</summary>
    private static bool Outside(ZDOMan world, int[] hashes, List<ZDO> found)
    {
        // The Contains check keeps portals already found in the sectors from being listed twice.
        foreach (var obj in world.GetPortalList())
        {
            if (obj is null)
                continue;
            var hash = obj.GetPrefab();
            for (var j = 0; j < hashes.Length; j++)
            {
                if (hash == hashes[j] && !found.Contains(obj))
                {
                    found.Add(obj);
                    break;
                }
            }
        }
        // This drops invalid entries from the whole list, including those gathered by earlier
        // slices.
        found.RemoveAll(zdo => zdo is null || !zdo.IsValid());
        return true;
    }

    /// <summary>Every object of this prefab, collecting those of a second prefab in the same pass.</summary>
    internal static bool Step(ZDOMan world, string prefab, int hash, List<ZDO> found,
        string other, int otherHash, List<ZDO> otherFound, ref int index)
    {
        var sectors = Sectors is not null ? Sectors(world) : null;
        if (sectors is null)
        {
            if (!world.GetAllZDOsWithPrefabIterative(prefab, found, ref index))
                return false;
            // The second prefab is collected in one go, only after the first prefab's search has
            // finished.
            otherFound.Clear();
            var o = 0;
            while (!world.GetAllZDOsWithPrefabIterative(other, otherFound, ref o)) { }
            return true;
        }

        var looked = 0;
        var sectorsLooked = 0;
        var deadline = Deadline();
        while (index < sectors.Length)
        {
            var sector = sectors[index];
            if (sector is not null)
            {
                var count = sector.Count;
                for (var i = 0; i < count; i++)
                {
                    if (sector[i] is not { } obj)
                        continue;
                    var objectHash = obj.GetPrefab();
                    // An object is filed under the first prefab before the second, so it never
                    // goes into both lists.
                    if (objectHash == hash)
                        found.Add(obj);
                    else if (objectHash == otherHash)
                        otherFound.Add(obj);
                }
                looked += count;
                if (count > 0 && Past(deadline))
                {
                    index++;
                    return false;
                }
            }
            index++;
            sectorsLooked++;
            if (looked >= ObjectsPerFrame || sectorsLooked >= SectorsPerFrame)
                return false;
        }

        // The second prefab's iterative search runs once from a copy of the index; only the first
        // prefab's result decides whether the search is finished.
        var otherIndex = index;
        world.GetAllZDOsWithPrefabIterative(other, otherFound, ref otherIndex);
        return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
    }
}
