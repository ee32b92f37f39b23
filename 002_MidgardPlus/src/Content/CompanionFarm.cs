using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What a gardener knows of crops: which sapling (and how many of which seed) grows each crop,
    /// taken from the build tools' pieces; which crops are field crops (grown from a sapling); and
    /// what counts as produce. The gardener role picks ripe field crops near it and sows a crop that
    /// does not grow back where it picked one, from the seeds in its bag. LastLook says why it did
    /// neither.
    /// </summary>
    internal static partial class CompanionFarm
    {
        public static string LastLook;

        private struct Sapling
        {
            public GameObject Prefab;
            public string Seed;
            public int Need;
        }

        // By the name of the crop a sapling grows into.
        private static readonly Dictionary<string, Sapling> Saplings = new Dictionary<string, Sapling>();
        private static readonly HashSet<string> ProduceNames = new HashSet<string>();

        // Picked crops that do not grow back, waiting to be sown again.
        private static readonly List<Pickable> Stubble = new List<Pickable>();

        /// <summary>Reads every build tool's saplings: the crop each grows and the seed it takes.</summary>
        public static void MapSaplings()
        {
            if (ObjectDB.instance == null)
            {
                return;
            }
            Saplings.Clear();
            ProduceNames.Clear();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null)
                {
                    continue;
                }
                foreach (GameObject piece in table.m_pieces)
                {
                    Plant plant = piece != null ? piece.GetComponent<Plant>() : null;
                    Piece cost = piece != null ? piece.GetComponent<Piece>() : null;
                    if (plant == null || plant.m_grownPrefabs == null || cost == null || cost.m_resources.Length == 0 || cost.m_resources[0].m_resItem == null)
                    {
                        continue;
                    }
                    string seed = cost.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown == null)
                        {
                            continue;
                        }
                        Saplings[grown.name] = new Sapling { Prefab = piece, Seed = seed, Need = Mathf.Max(1, cost.m_resources[0].m_amount) };
                        Pickable crop = grown.GetComponent<Pickable>();
                        ItemDrop yield = crop != null && crop.m_itemPrefab != null ? crop.m_itemPrefab.GetComponent<ItemDrop>() : null;
                        if (yield != null)
                        {
                            ProduceNames.Add(yield.m_itemData.m_shared.m_name);
                        }
                    }
                }
            }
        }

        private static void Ready()
        {
            if (Saplings.Count == 0)
            {
                MapSaplings();
            }
        }

        public static string PrefabOf(GameObject gameObject)
        {
            return gameObject == null ? string.Empty : Utils.GetPrefabName(gameObject);
        }

        public static bool SaplingFor(string grown, out GameObject sapling, out string seed, out int need)
        {
            Ready();
            if (grown != null && Saplings.TryGetValue(grown, out Sapling found))
            {
                sapling = found.Prefab;
                seed = found.Seed;
                need = found.Need;
                return true;
            }
            sapling = null;
            seed = null;
            need = 0;
            return false;
        }

        /// <summary>A crop grown from a sapling, not wild forage.</summary>
        public static bool IsFieldCrop(Pickable pickable)
        {
            return pickable != null && SaplingFor(PrefabOf(pickable.gameObject), out _, out _, out _);
        }

        /// <summary>What field crops yield (not the seeds they are sown from).</summary>
        public static bool IsProduce(ItemDrop.ItemData item)
        {
            Ready();
            return item?.m_shared != null && ProduceNames.Contains(item.m_shared.m_name);
        }

        private static long OwnerOf(Character self)
        {
            return CompanionSense.OwnerId(self != null ? self.GetComponent<ZNetView>() : null);
        }

        /// <summary>Picks the ripe field crops within range; the number picked.</summary>
        public static int TryHarvest(Character self, Container bag, float range)
        {
            Humanoid picker = self as Humanoid;
            if (picker == null)
            {
                return 0;
            }
            long owner = OwnerOf(self);
            int picked = 0;
            bool anyCrop = false;
            foreach (Pickable crop in Object.FindObjectsOfType<Pickable>())
            {
                if (!IsFieldCrop(crop) || Vector3.Distance(crop.transform.position, self.transform.position) > range)
                {
                    continue;
                }
                anyCrop = true;
                if (!crop.CanBePicked() || !CompanionSense.OwnerCanAccess(crop.transform.position, owner))
                {
                    continue;
                }
                if (crop.Interact(picker, false, false))
                {
                    picked++;
                    CompanionLevels.Earn(self, 2f);
                    if (crop.m_respawnTimeMinutes <= 0f && !Stubble.Contains(crop))
                    {
                        Stubble.Add(crop);
                    }
                }
            }
            if (picked == 0)
            {
                LastLook = anyCrop ? "nothing near it is ripe" : "no field crops within " + range.ToString("0") + " m";
            }
            return picked;
        }

        /// <summary>Sows again where it picked a crop that does not grow back, from the seeds in its bag; the number sown.</summary>
        public static int TrySow(Character self, Container bag, float range)
        {
            Stubble.RemoveAll(p => p == null);
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (self == null || inventory == null || Stubble.Count == 0)
            {
                return 0;
            }
            int sown = 0;
            string short_ = null;
            foreach (Pickable spot in Stubble.ToArray())
            {
                if (!spot.GetPicked() || Vector3.Distance(spot.transform.position, self.transform.position) > range
                    || !SaplingFor(PrefabOf(spot.gameObject), out GameObject sapling, out string seed, out int need))
                {
                    continue;
                }
                if (inventory.CountItems(seed) < need)
                {
                    short_ = "it has no " + CompanionSense.Plain(seed) + " to sow";
                    continue;
                }
                ZNetView view = spot.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                Vector3 at = spot.transform.position;
                Quaternion facing = spot.transform.rotation;
                view.ClaimOwnership();
                ZNetScene.instance?.Destroy(spot.gameObject);
                Stubble.Remove(spot);
                inventory.RemoveItem(seed, need);
                GameObject planted = Object.Instantiate(sapling, at, facing);
                ZNetView plantedView = planted.GetComponent<ZNetView>();
                if (plantedView != null && plantedView.IsValid())
                {
                    plantedView.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
                }
                sown++;
                CompanionLevels.Earn(self, 2f);
            }
            if (sown == 0)
            {
                LastLook = short_ ?? "nothing to sow";
            }
            return sown;
        }
    }
}
