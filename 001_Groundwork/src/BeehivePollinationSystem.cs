namespace Groundwork;

/// <summary>Beehive capacity: the hive's base capacity, with Path of Valheiman's hive rules when they are bound.</summary>
internal static class BeehivePollinationSystem
{
    /// <summary>The honey a hive holds at most. With checkBiome, a hive outside its biome holds none.</summary>
    internal static int GetEffectiveMaxHoney(Beehive hive, bool checkBiome)
    {
        if (!hive) return 0;
        if (checkBiome && PathOfValheimanCompatSystem.IsActive && !PathOfValheimanCompatSystem.CheckHiveBiome(hive))
            return 0;
        return PathOfValheimanCompatSystem.HiveBaseCapacity(hive);
    }
}
