using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Collectors
    {
        public static Synced<int> Capacity;
        public static Synced<float> FeatherMinutes;
        public static Synced<bool> FeatherOn;
        public static Synced<bool> FillChests;
        public static Synced<float> GuckMinutes;
        public static Synced<bool> GuckOn;
        public static Synced<float> TarMinutes;
        public static Synced<bool> TarOn;

        internal enum Kind { Tar, Feather, Guck }

        /// <summary>How much a collector holds, and the game time (in milliseconds) its next piece is counted from.</summary>
        internal const string HeldKey = "MP_Held", SinceKey = "MP_Since";

        // How close a feather collector stands to a tree to be built on it.
        private const float OnTree = 2f;

        private static float _next;

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        /// <summary>The three collectors in the hammer's crafting tab, each while its setting is on.</summary>
        internal static void Register()
        {
            Add(Kind.Tar, "MP_TarCollector", "tar_collector", CraftingStations.Forge, ("Wood", 10), ("Iron", 2));
            Add(Kind.Feather, "MP_FeatherCollector", "feather_collector", CraftingStations.Workbench, ("Wood", 6), ("Feathers", 2));
            Add(Kind.Guck, "MP_GuckCollector", "guck_collector", CraftingStations.Forge, ("AncientBark", 4), ("Iron", 1));
        }

        private static void Add(Kind kind, string name, string token, string station, params (string, int)[] cost)
        {
            GameObject prefab = Features.AddBlank(name, Vector3.one, WearNTear.MaterialType.Wood, token, PieceCategories.Crafting, station, () => Switch(kind), cost);
            if (prefab != null) prefab.AddComponent<Collector>().m_kind = kind;
        }

        private static bool Switch(Kind kind) => On(kind == Kind.Tar ? TarOn : kind == Kind.Feather ? FeatherOn : GuckOn);

        /// <summary>Once a second, each collector this machine owns gathers what the game time since it last counted brings.</summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || Time.time < _next) return;
            _next = Time.time + 1f;
            long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            foreach (Collector collector in UnityEngine.Object.FindObjectsOfType<Collector>()) collector.Gather(now);
        }

        /// <summary>An object whose prefab name starts so (a tar pit, a guck sack) stands within reach.</summary>
        private static bool Near(Vector3 at, string prefix, float reach) => UnityEngine.Object.FindObjectsOfType<ZNetView>().Any(v => v.IsValid()
            && Utils.GetPrefabName(v.gameObject).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && Vector3.Distance(v.transform.position, at) <= reach);

        /// <summary>
        /// A Tar, Feather or Guck collector. While its setting is on and its source is there (a tar pit within 10 m in
        /// the Plains; a living tree it is built on in the Meadows, the Black Forest or the Plains, and no rain; a guck
        /// sack within 12 m in the Swamp), it gathers one piece each of its minutes of game time, counted from its ZDO,
        /// so the time nobody was near counts when it is loaded again. A piece goes into a chest beside it when
        /// "Collectors fill a chest beside them" is on and one takes it, else into the collector up to its capacity.
        /// </summary>
        internal sealed class Collector : MonoBehaviour, Interactable, Hoverable
        {
            public Kind m_kind;

            private string ItemName => m_kind == Kind.Tar ? "Tar" : m_kind == Kind.Feather ? "Feathers" : "Guck";

            private float Minutes => (m_kind == Kind.Tar ? TarMinutes : m_kind == Kind.Feather ? FeatherMinutes : GuckMinutes)?.Value ?? 30f;

            private bool Working()
            {
                Vector3 at = transform.position;
                Heightmap.Biome biome = Heightmap.FindBiome(at);
                if (!Switch(m_kind)) return false;
                if (m_kind == Kind.Tar) return biome == Heightmap.Biome.Plains && Near(at, "TarPit", 10f);
                if (m_kind == Kind.Guck) return biome == Heightmap.Biome.Swamp && Near(at, "GuckSack", 12f);
                return (biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Plains)
                    && (EnvMan.instance == null || !EnvMan.instance.IsWet())
                    && UnityEngine.Object.FindObjectsOfType<TreeBase>().Any(t => Vector3.Distance(t.transform.position, at) <= OnTree);
            }

            internal void Gather(long now)
            {
                ZNetView view = GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                long since = zdo.GetLong(SinceKey, 0L);
                // While it is off or its source is gone, the time passes with nothing gathered.
                if (since == 0L || !Working())
                {
                    zdo.Set(SinceKey, now);
                    return;
                }
                long step = Math.Max(1L, (long)(Minutes * 60000f));
                long due = (now - since) / step;
                if (due <= 0) return;
                since += due * step;
                int held = zdo.GetInt(HeldKey, 0), capacity = Capacity?.Value ?? 10;
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
                for (; due > 0 && item != null; due--)
                {
                    if (On(FillChests) && IntoChest(item)) continue;
                    if (held >= capacity)
                    {
                        // Full: it waits to be emptied, and the waiting time brings nothing.
                        since = now;
                        break;
                    }
                    held++;
                }
                zdo.Set(HeldKey, held);
                zdo.Set(SinceKey, since);
            }

            /// <summary>Into a chest within 2.5 m that is not private, not open and not on a cart or ship, with room.</summary>
            private bool IntoChest(GameObject item) => UnityEngine.Object.FindObjectsOfType<Container>().Any(chest =>
                Vector3.Distance(chest.transform.position, transform.position) <= 2.5f && chest.m_privacy != Container.PrivacySetting.Private
                && !SharedChests.InUseAnywhere(chest) && chest.GetComponentInParent<Ship>() == null && chest.GetComponentInParent<Vagon>() == null
                && chest.GetInventory().AddItem(item, 1) != null);

            /// <summary>Use takes what it holds into the bag, as much as fits.</summary>
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                ZNetView view = GetComponent<ZNetView>();
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
                if (hold || view == null || !view.IsValid() || item == null) return false;
                int held = view.GetZDO().GetInt(HeldKey, 0), taken = 0;
                while (taken < held && user.GetInventory().AddItem(item, 1) != null) taken++;
                if (taken == 0) return false;
                if (!view.IsOwner()) view.ClaimOwnership();
                view.GetZDO().Set(HeldKey, held - taken);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            public string GetHoverText()
            {
                ZNetView view = GetComponent<ZNetView>();
                int held = view != null && view.IsValid() ? view.GetZDO().GetInt(HeldKey, 0) : 0;
                string text = GetComponent<Piece>()?.m_name + "\n" + Loc.T("collector_hover", held, Capacity?.Value ?? 10);
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
        }
    }
}
