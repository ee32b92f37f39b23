using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Groundwork
{
    /// <summary>
    /// Holds the seed-drop rules for harvestable plants and rolls a seed drop when one of those
    /// plants is harvested.
    /// </summary>
    internal static class CultivationSeedSystem
    {
        /// <summary>
        /// One plant's seed item with separate drop chances for wild and planted plants, each from
        /// 0 to 1.
        /// </summary>
        internal sealed class SeedRule
        {
            internal readonly string Item;
            internal readonly float WildChance;
            internal readonly float PlantedChance;
            public SeedRule(string item, float wildChance, float plantedChance)
            {
                Item = item;
                WildChance = wildChance;
                PlantedChance = plantedChance;
            }
            /// <summary>
            /// Formats both chances with the round-trip "R" format and invariant culture, so 0.25
            /// and 0.5 become "0.25, 0.5" whatever the current locale.
            /// </summary>
            internal string ChancePair => FormattableString.Invariant($"{WildChance:R}, {PlantedChance:R}");
            /// <summary>
            /// Expects exactly one comma: "0.1, 0.5" gives wild 0.1 and planted 0.5. A missing
            /// comma, an extra comma or a value outside 0 to 1 throws with the plant name in the
            /// message.
            /// </summary>
            internal static SeedRule Parse(string plant, string item, string pair)
            {
                string[] parts = pair.Split(',');
                if (parts.Length != 2 || !TryChance(parts[0], out float wild) || !TryChance(parts[1], out float planted))
                    throw new InvalidDataException($"Cultivation '{plant}': seedDropChance requires two probabilities from 0 to 1 in wild, planted order.");
                return new SeedRule(item, wild, planted);
            }
            /// <summary>
            /// NumberStyles.Float allows the space after the comma. NaN fails both range
            /// comparisons, so it is rejected too.
            /// </summary>
            private static bool TryChance(string text, out float chance) =>
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out chance) && chance >= 0f && chance <= 1f;
        }

        /// <summary>
        /// A registered rule tied to the plant prefab it came from and the resolved seed prefab.
        /// </summary>
        private sealed class Drop
        {
            internal readonly Pickable Source;
            internal readonly string PlantName;
            internal readonly SeedRule Rule;
            internal readonly GameObject Item;
            internal readonly int ItemHash;
            /// <summary>
            /// When this returns true, the seed drop is switched off for the plant. A null delegate
            /// leaves the drop on.
            /// </summary>
            private readonly Func<bool> plantationsDrops;
            public Drop(Pickable source, SeedRule rule, GameObject item, Func<bool> plantationsDrops)
            {
                this.plantationsDrops = plantationsDrops;
                Source = source;
                PlantName = source.name;
                Rule = rule;
                Item = item;
                // Stored so the seed a harvester requested can be checked against this rule by its
                // hash.
                ItemHash = item.name.GetStableHashCode();
            }
            /// <summary>
            /// Item uses Unity's null check, so a destroyed seed prefab disables the drop. Targets
            /// whose produce is named RoyalJelly are refused, ignoring case.
            /// </summary>
            internal bool AvailableFor(Pickable target) =>
                Item != null && plantationsDrops?.Invoke() != true
                && (target.m_itemPrefab == null || !string.Equals(target.m_itemPrefab.name, "RoyalJelly", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keyed by the stable hash of the plant prefab name. TryGet looks it up with the prefab
        /// hash stored in the ZDO, so both must be derived from the same name.
        /// </summary>
        private static readonly Dictionary<int, Drop> ByPlant = new Dictionary<int, Drop>();
        private static readonly Action<Pickable, GameObject, int, int> DropItem = FindDropMethod();

        /// <summary>
        /// Binds an instance void Drop(GameObject, int, int) on Pickable. Any other shape, a
        /// missing method or an exception gives null, and with null, Register skips every plant.
        /// </summary>
        private static Action<Pickable, GameObject, int, int> FindDropMethod()
        {
            try
            {
                var method = AccessTools.DeclaredMethod(typeof(Pickable), "Drop", new[] { typeof(GameObject), typeof(int), typeof(int) });
                if (method?.ReturnType == typeof(void) && !method.IsStatic)
                    return AccessTools.MethodDelegate<Action<Pickable, GameObject, int, int>>(method);
            }
            catch (Exception) { }
            return null;
        }

        internal static void ClearRules() => ByPlant.Clear();
        /// <summary>
        /// Matches case-insensitively on the produce name, the exact plant name, or the plant name
        /// with a suffix.
        /// </summary>
        internal static bool IsRoyalJelly(string plant, string produce) =>
            string.Equals(produce, "RoyalJelly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(plant, "Pickable_RoyalJelly", StringComparison.OrdinalIgnoreCase)
            || plant.StartsWith("Pickable_RoyalJelly_", StringComparison.OrdinalIgnoreCase);

        internal static void Register(
            CultivationSystem.Entry entry,
            GameObject plant,
            ObjectDB db,
            ZNetScene scene)
        {
            SeedRule rule = entry.SeedDrop;
            if (DropItem == null)
            {
                GroundworkPlugin.ModLogger.LogWarning($"Skipping seed drop for {entry.Prefab}: Pickable.Drop is unavailable.");
                return;
            }

            var pickable = plant != null ? plant.GetComponent<Pickable>() : null;
            // Accepts only networked pickables that respawn after a positive time and have a
            // compatibility setting. Growing plants, buildings, characters and royal jelly sources
            // are left out.
            if (plant == null || pickable == null || IsRoyalJelly(plant.name, pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : null)
                || plant.GetComponent<Plant>() != null || plant.GetComponent<ZNetView>() == null
                || plant.GetComponent<WearNTear>() != null || plant.GetComponent<Character>() != null
                || !FarmingSkillSystem.TryGetPickableRespawnTiming(pickable, out _)
                || pickable.m_respawnTimeMinutes <= 0f
                || !PlantationsSeedCompat.TryGetVanillaSetting(plant.name, out Func<bool> plantationsDrops))
                return;

            GameObject item = GroundworkSeedItems.Resolve(rule.Item, db, scene);
            // The resolved object must be exactly the scene prefab registered under the rule's
            // item name, and it must have the components a networked item needs.
            if (item == null || item.name != rule.Item || scene.GetPrefab(rule.Item) != item
                || item.GetComponent<ZNetView>() == null || item.GetComponent<ItemDrop>() == null
                || item.GetComponent<Rigidbody>() == null)
            {
                GroundworkPlugin.ModLogger.LogWarning($"Skipping seed drop for {entry.Prefab}: '{rule.Item}' is not a registered networked item.");
                return;
            }

            // Registering the same plant name again replaces the earlier rule.
            ByPlant[plant.name.GetStableHashCode()] = new Drop(pickable, rule, item, plantationsDrops);
        }

        /// <summary>
        /// Rules apply only when cultivation YAML is in use and, if Path of Valheiman is present,
        /// when it can coordinate seed drops.
        /// </summary>
        private static bool HasActiveRules =>
            ByPlant.Count > 0 && GrowthOverrideSystem.UsesCultivationYaml
            && (!PathOfValheimanCompatSystem.IsPresent || PathOfValheimanCompatSystem.CanCoordinateSeedDrops);

        private static bool TryGet(Pickable target, out Drop drop)
        {
            drop = null;
            if (target == null || !HasActiveRules)
                return false;
            ZNetView view = GameAccess.PickableView(target);
            return view != null && view.IsValid() && ByPlant.TryGetValue(view.GetZDO().GetPrefab(), out drop) && drop.AvailableFor(target);
        }

        /// <summary>
        /// Reports each usable rule to the catalog along with the current chance multiplier and
        /// whether drops come from cuttings. Rules where both chances are zero, or whose source
        /// object is destroyed, are skipped.
        /// </summary>
        internal static void CollectHarvestSeeds(Action<string, string, float, float, float, bool> collect)
        {
            if (!HasActiveRules)
                return;
            bool cuttings = PathOfValheimanCompatSystem.IsPresent;
            if (cuttings && !PathOfValheimanCompatSystem.CuttingsRewardAvailableForCatalog())
                return;
            float multiplier = GroundworkPlugin.Settings.Farming.SeedChanceMultiplier.Value;
            foreach (Drop drop in ByPlant.Values)
            {
                SeedRule rule = drop.Rule;
                if ((rule.WildChance > 0f || rule.PlantedChance > 0f) && drop.Source && drop.AvailableFor(drop.Source))
                    collect(drop.PlantName, rule.Item, rule.WildChance, rule.PlantedChance, multiplier, cuttings);
            }
        }

        internal static bool ClaimsPickable(Pickable target) => TryGet(target, out _);

        /// <summary>
        /// Returns the seed item hash that a harvester should request for this pickable, or 0 for
        /// none. The cheap key lookup runs before the fuller TryGet checks.
        /// </summary>
        internal static int RequestedSeed(ZNetView view)
        {
            if (ByPlant.Count == 0 || !ByPlant.ContainsKey(view.GetZDO().GetPrefab()))
                return 0;
            if (!TryGet(view.GetComponent<Pickable>(), out Drop drop))
                return 0;
            if (PathOfValheimanCompatSystem.IsPresent && !PathOfValheimanCompatSystem.LocalCuttingsUnlocked)
                return 0;
            return drop.ItemHash;
        }

        /// <summary>
        /// Scales the chance linearly from the base at level 0 up to base times maxMultiplier at
        /// level 100. For example, base 0.2 at level 50 with a multiplier of 3 gives 0.2 × 2 = 0.4.
        /// Mathf.Lerp clamps its t value, so levels above 100 act like 100, and the result is
        /// capped at 1.
        /// </summary>
        internal static float Chance(float baseChance, float level, float maxMultiplier) =>
            Mathf.Clamp01(baseChance * Mathf.Lerp(1f, maxMultiplier, level / 100f));

        /// <summary>
        /// Drops only when the requested hash still matches the plant's current rule and the
        /// cuttings flag matches whether Path of Valheiman is present.
        /// </summary>
        internal static void OnHarvest(Pickable target, int requestedSeed, bool fromCuttings, float level)
        {
            if (requestedSeed == 0 || fromCuttings != PathOfValheimanCompatSystem.IsPresent
                || !TryGet(target, out Drop drop) || drop.ItemHash != requestedSeed)
                return;
            float rate = Chance(CultivationSystem.IsPlantedPickable(target) ? drop.Rule.PlantedChance : drop.Rule.WildChance, level,
                GroundworkPlugin.Settings.Farming.SeedChanceMultiplier.Value);
            // !(rate > 0f) also rejects NaN. A rate of 1 or more always drops without a random
            // roll.
            if (!(rate > 0f) || (rate < 1f && UnityEngine.Random.value >= rate))
                return;
            // A failing drop call is logged and does not stop the harvest.
            try { DropItem(target, drop.Item, target.m_amount + 1, 1); }
            catch (Exception exception) { GroundworkPlugin.ModLogger.LogWarning($"Seed drop '{drop.Rule.Item}' failed: {exception.GetBaseException().Message}"); }
        }
    }

    /// <summary>
    /// A public, read-only view of the seed-drop rules, rebuilt from CultivationSeedSystem each
    /// time it is read.
    /// </summary>
    public static class CultivationSeedCatalog
    {
        private sealed class Snapshot
        {
            internal readonly (string Plant, string Seed, float Wild, float Planted, float Multiplier, bool Cuttings)[] Rows;
            public Snapshot((string, string, float, float, float, bool)[] rows) { Rows = rows; }
        }

        /// <summary>
        /// A shared buffer that is cleared and refilled on every Read.
        /// </summary>
        private static readonly List<(string, string, float, float, float, bool)> Pending = new List<(string, string, float, float, float, bool)>();
        private static Snapshot _current = new Snapshot(Array.Empty<(string, string, float, float, float, bool)>());

        /// <summary>
        /// The snapshot's identity changes only when its rows change, so callers can compare
        /// references to detect a new revision.
        /// </summary>
        public static object GetRevision() => Read();

        public static void VisitHarvestSeeds(Action<string, string, float, float, float, bool> visit)
        {
            if (visit == null) throw new ArgumentNullException(nameof(visit));
            foreach (var row in Read().Rows) visit(row.Plant, row.Seed, row.Wild, row.Planted, row.Multiplier, row.Cuttings);
        }

        /// <summary>
        /// Keeps the previous snapshot when the new rows match it element by element, using the
        /// tuples' value equality. The count check skips the full comparison when sizes differ.
        /// </summary>
        private static Snapshot Read()
        {
            Pending.Clear();
            CultivationSeedSystem.CollectHarvestSeeds(Collect);
            if (Pending.Count != _current.Rows.Length || !Pending.SequenceEqual(_current.Rows))
                _current = new Snapshot(Pending.ToArray());
            return _current;
        }

        private static void Collect(
            string plant, string seed, float wild, float planted, float multiplier, bool cuttings) =>
            Pending.Add((plant, seed, wild, planted, multiplier, cuttings));
    }
}
