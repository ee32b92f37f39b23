namespace MidgardPlus.Content
{
    // The boss balance settings: how much health the mod's bosses have and how hard they hit. Their
    // defaults moved up once (Plugin's BossBalanceWas -> BossBalanceNow); a file still at an earlier
    // default is moved on at the start.
    internal static partial class Mosskin
    {
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> EarthquakeDamage;
    }

    internal static partial class Vordr
    {
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> PoisonPoolDamage;
    }

    internal static partial class Gravejarl
    {
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
    }

    internal static partial class RedOne
    {
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> SkyDamage;
        internal static Synced<float> WolfHealth;
    }
}
