using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Where the farm is worked: ripe field crops in reach are picked, crops
    /// that don't regrow on their own are replanted from their sapling (or
    /// marked with a plan when that's allowed), planned plots are tilled and
    /// planted, and the produce is carried to a chest that has room for it.
    /// </summary>
    internal static class CompanionGarden
    {
        internal static float Radius => 16f;


        private static int _mask;
        /// <summary>
        /// The mask is resolved once and cached; zero doubles as "not yet looked up".
        /// </summary>
        private static int Mask => _mask != 0 ? _mask : (_mask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item"));

        private static readonly Collider[] Hits = new Collider[2048];
        private static readonly List<Pickable> Ripe = new List<Pickable>();
        private static readonly List<Piece> Planned = new List<Piece>();
        private static readonly Dictionary<string, TerrainOp> Tillers = new Dictionary<string, TerrainOp>();
        private static readonly HashSet<int> Seen = new HashSet<int>();

        /// <summary>
        /// Ripe and Planned are shared static lists rebuilt on every call, so a caller must use
        /// them before the next Scan.
        /// </summary>
        private static void Scan(Vector3 at)
        {
            Ripe.Clear();
            Planned.Clear();
            CompanionFarm.MapSaplings();
            // Hits holds at most 2048 colliders; beyond that the overlap result is cut off and the
            // farthest crops or plots may go unseen.
            int n = Physics.OverlapSphereNonAlloc(at, Radius, Hits, Mask, QueryTriggerInteraction.Ignore);
            HashSet<int> seen = Seen;
            seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i];
                if (c == null)
                {
                    continue;
                }

                // A plot is a Piece carrying the crop's own Plant.
                Pickable pickable = c.GetComponentInParent<Pickable>();
                if (pickable != null)
                {
                    // Seen is keyed by instance ID so a crop or plot with several colliders is
                    // listed once. A pickable collider never falls through to the Piece check,
                    // even when it is already in the set.
                    if (seen.Add(pickable.GetInstanceID()) && CompanionFarm.IsFieldCrop(pickable)
                            && !pickable.GetPicked() && pickable.CanBePicked() && !Plans.IsPlan(pickable))
                    {
                        Ripe.Add(pickable);
                    }
                    continue;
                }

                Piece piece = c.GetComponentInParent<Piece>();
                if (piece != null && seen.Add(piece.GetInstanceID()) && piece.GetComponent<Plant>() != null
                        && Plans.IsPlan(piece))
                {
                    Planned.Add(piece);
                }
            }
        }

        /// <summary>The two facts the sign carries: plots waiting and who's tending them.</summary>
        internal static string Summary(Vector3 at)
        {
            Scan(at);
            int minding = CompanionJobs.WorkingAt(JobKind.Gardener, at).Count;
            string line = Loc.T("jobs_sign_status", Planned.Count, Ripe.Count);
            if (minding == 0)
            {
                line += "\n" + Loc.T("jobs_sign_nobody");
            }
            if (!Plans.Allowed)
            {
                line += "\n" + Loc.T("jobs_sign_no_plans");
            }
            return line;
        }

        /// <summary>
        /// Anything in their bag that plants this sapling, preferring one that
        /// isn't broken; a worn one is returned only when nothing better is there.
        /// </summary>
        internal static ItemDrop.ItemData Tool(Container bag, string saplingName)
        {
            Inventory inv = bag != null ? bag.GetInventory() : null;
            if (inv == null || string.IsNullOrEmpty(saplingName))
            {
                return null;
            }

            ItemDrop.ItemData worn = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Only items with a build piece table can plant; the sapling must be one of that
                // table's pieces.
                PieceTable table = item?.m_shared?.m_buildPieces;
                if (table?.m_pieces == null || !Plants(table, saplingName))
                {
                    continue;
                }
                // A tool without durability, or with some left, wins at once; a worn match is kept
                // only as a fallback, and it is the last worn match found.
                if (!item.m_shared.m_useDurability || item.m_durability > 0f)
                {
                    return item;
                }
                worn = item;
            }
            return worn;
        }

        private static bool Plants(PieceTable table, string saplingName)
        {
            foreach (GameObject piece in table.m_pieces)
            {
                if (piece != null && piece.name == saplingName)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Usable(ItemDrop.ItemData tool)
        {
            return tool != null && (!tool.m_shared.m_useDurability || tool.m_durability > 0f);
        }

        private static void Wear(Character self, ItemDrop.ItemData tool)
        {
            if (tool == null || !tool.m_shared.m_useDurability)
            {
                return;
            }
            // Each use drains at least 0.5 before the game's rate is applied; for example a drain
            // of 0.2 at rate 1 still costs 0.5. Durability is clamped at zero and never goes
            // negative.
            float drain = Mathf.Max(tool.m_shared.m_useDurabilityDrain, 0.5f);
            tool.m_durability = Mathf.Max(0f, tool.m_durability - drain * Game.m_durabilityRate);
            if (tool.m_durability <= 0f)
            {
                CompanionVoice.Remark(self, Loc.T("jobs_say_tool_worn"));
            }
        }

        /// <summary>
        /// The plot maker from the tool's own piece table: the terrain op that
        /// cultivates without raising the ground. Cached per table.
        /// </summary>
        private static TerrainOp Tiller(ItemDrop.ItemData tool)
        {
            PieceTable table = tool?.m_shared?.m_buildPieces;
            if (table?.m_pieces == null)
            {
                return null;
            }

            // Cached by piece table name, including a null result, so a table with no tilling op
            // is not searched again.
            string tillingKey = table.name;
            if (Tillers.TryGetValue(tillingKey, out TerrainOp cached))
            {
                return cached;
            }

            TerrainOp found = null;
            foreach (GameObject piece in table.m_pieces)
            {
                TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                // Only a cultivate op that doesn't raise the ground counts, so tilling never
                // builds up the terrain under a plot.
                if (op?.m_settings != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate
                        && !op.m_settings.m_raise)
                {
                    found = op;
                    break;
                }
            }

            Tillers[tillingKey] = found;
            return found;
        }

        /// <summary>
        /// Whether the point still asks for cultivated ground: only for plants
        /// that need it, and not where a seed bed already lies underneath.
        /// </summary>
        private static bool NeedsTilling(Piece piece, Plant plant, Vector3 spot)
        {
            if (!piece.m_cultivatedGroundOnly && (plant == null || !plant.m_needCultivatedGround))
            {
                return false;
            }

            // A seed bed beneath the spot counts as ready ground even when the heightmap isn't
            // cultivated there.
            if (SeedBed.Under(spot, out _, out _))
            {
                return false;
            }

            Heightmap hmap = Heightmap.FindHeightmap(spot);
            // With no heightmap at the spot, the ground is taken as not needing tilling.
            return hmap != null && !hmap.IsCultivated(spot);
        }

        /// <summary>
        /// Can this crop be put back? One that respawns on its own needs nothing.
        /// Otherwise it needs its sapling and a tool to plant it, or plans being
        /// allowed; failing both, the seed (or, with no tool, nothing) is named.
        /// </summary>
        private static bool Replantable(Pickable pickable, Container bag, Vector3 at, out string seedNeeded)
        {
            seedNeeded = null;
            if (pickable.m_respawnTimeMinutes > 0f)
            {
                return true;
            }

            // A crop with no known sapling is treated as replantable, so it is still picked even
            // though nothing is put back.
            if (!CompanionFarm.SaplingFor(CompanionFarm.PrefabOf(pickable.gameObject),
                    out GameObject raw, out string sapling, out int need))
            {
                return true;
            }

            // Tool is looked up by the sapling prefab's name, while the pantry is counted by the
            // seed's item name; the two names differ.
            if (Usable(Tool(bag, raw.name)) && CompanionJobs.PantryCount(bag, at, sapling) >= need)
            {
                return true;
            }

            if (Plans.Allowed)
            {
                return true;
            }

            // With a usable tool the seed was missing; otherwise the tool was.
            seedNeeded = Usable(Tool(bag, raw.name)) ? sapling : "";
            return false;
        }

        /// <summary>
        /// Picks the next step: store the carried produce when the bag is full,
        /// heavy or there's nothing left to pick; else the nearest ripe crop that
        /// can be replanted; else the nearest plot they have the tool and seed
        /// for. When nothing can be done, the first thing missing is reported.
        /// </summary>
        internal static void Choose(JobState job, Character self, Humanoid body, Container bag, long ownerId)
        {
            Vector3 at = job.At;
            Inventory inv = bag.GetInventory();
            if (inv == null)
            {
                return;
            }

            Scan(at);

            string short_ = null;
            string shortTool = null;
            int carrying = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && !item.m_equipped && CompanionFarm.IsProduce(item))
                {
                    carrying++;
                }
            }

            bool full = !inv.HaveEmptySlot();
            Vector3 here = self.transform.position;
            Pickable ripeChosen = null;
            float ripeBest = float.MaxValue;
            foreach (Pickable pickable in Ripe)
            {
                if (pickable == null || job.Skipped(pickable)
                        || !CompanionSense.OwnerCanAccess(pickable.transform.position, ownerId))
                {
                    continue;
                }
                // Only the first crop that can't be put back sets the reported need; later ones
                // are skipped without overwriting it, so the notice names the first lack found.
                if (!Replantable(pickable, bag, at, out string seedNeeded))
                {
                    if (short_ == null)
                    {
                        short_ = string.IsNullOrEmpty(seedNeeded) ? "jobs_need_tool" : "jobs_need_seed";
                        shortTool = seedNeeded;
                    }
                    continue;
                }
                float d = (pickable.transform.position - here).sqrMagnitude;
                if (d < ripeBest)
                {
                    ripeChosen = pickable;
                    ripeBest = d;
                }
            }

            // Produce goes to a chest once four or more stacks are carried, when the bag has no
            // empty slot, or when no ripe crop can be picked; with nothing carried this branch is
            // skipped.
            if (carrying > 0 && (full || carrying >= 4 || ripeChosen == null))
            {
                Container home = RoomyChest(bag, at, ownerId);
                if (home != null)
                {
                    job.Begin(JobStep.Store, home, "");
                    CompanionJobs.SetNeed(job, null, null);
                    return;
                }
                // Carrying and no roomy chest: a full bag waits; otherwise the
                // work goes on.
                if (full)
                {
                    CompanionJobs.SetNeed(job, "jobs_need_room", "");
                    return;
                }
            }

            // A full bag with no chest to empty into never harvests, since a pick would have
            // nowhere to put its drops; it falls through to planting, which spends seed rather
            // than filling slots.
            if (ripeChosen != null && !full)
            {
                job.Begin(JobStep.Harvest, ripeChosen, CropName(ripeChosen));
                CompanionJobs.SetNeed(job, null, null);
                return;
            }

            Piece planned = null;
            float plantedBest = float.MaxValue;
            foreach (Piece plan in Planned)
            {
                if (plan == null || job.Skipped(plan)
                        || !CompanionSense.OwnerCanAccess(plan.transform.position, ownerId))
                {
                    continue;
                }
                string cropPrefab = CompanionFarm.PrefabOf(plan.gameObject);
                ItemDrop.ItemData tool = Tool(bag, cropPrefab);
                if (!Usable(tool))
                {
                    if (short_ == null)
                    {
                        short_ = tool == null ? "jobs_need_tool" : "jobs_need_tool_worn";
                        shortTool = "";
                    }
                    continue;
                }
                if (!Affordable(plan, bag, at, out string missing))
                {
                    if (short_ == null)
                    {
                        short_ = "jobs_need_seed";
                        shortTool = missing;
                    }
                    continue;
                }
                float d = (plan.transform.position - here).sqrMagnitude;
                if (d < plantedBest)
                {
                    planned = plan;
                    plantedBest = d;
                }
            }

            if (planned != null)
            {
                job.Begin(JobStep.Plant, planned, SeedOf(planned));
                CompanionJobs.SetNeed(job, null, null);
                return;
            }

            // Produce that couldn't be stored — the notice must name what's
            // actually in the way, not that nothing wants doing.
            if (short_ == null && carrying > 0 && RoomyChest(bag, at, ownerId) == null)
            {
                // No chest at all and chests that are all full get different notices.
                short_ = CompanionJobs.Chests(at, ownerId).Count == 0 ? "jobs_need_chest" : "jobs_need_room";
                shortTool = "";
            }

            CompanionJobs.SetNeed(job, short_, shortTool);
            // After an idle decision the helper waits three seconds before choosing again.
            job.RestUntil = Time.time + 3f;
        }

        private static string CropName(Pickable crop)
        {
            ItemDrop drop = crop.m_itemPrefab != null ? crop.m_itemPrefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared?.m_name
                ?? crop.GetHoverName();
        }

        private static string SeedOf(Piece plan)
        {
            Piece.Requirement need = plan.m_resources != null && plan.m_resources.Length > 0
                ? plan.m_resources[0] : null;
            // The first resource of the plan names the seed for the log; a plan with none falls
            // back to the piece name.
            return need?.m_resItem?.m_itemData?.m_shared?.m_name ?? plan.m_name;
        }

        private static bool Affordable(Piece plan, Container bag, Vector3 at, out string missing)
        {
            missing = "";
            if (plan.m_resources == null)
            {
                return true;
            }

            foreach (Piece.Requirement need in plan.m_resources)
            {
                // Requirements that are null or ask for zero or fewer items are ignored by both
                // the check and the payment.
                if (need?.m_resItem == null || need.m_amount <= 0)
                {
                    continue;
                }
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                if (CompanionJobs.PantryCount(bag, at, name) < need.m_amount)
                {
                    missing = name;
                    return false;
                }
            }

            return true;
        }

        private static bool Pay(Piece plan, Container bag, Vector3 at)
        {
            if (plan.m_resources == null)
            {
                return true;
            }

            foreach (Piece.Requirement need in plan.m_resources)
            {
                if (need?.m_resItem == null || need.m_amount <= 0)
                {
                    continue;
                }
                // Pay assumes Affordable just passed; PantryTake's result isn't checked and Pay
                // always reports success.
                CompanionJobs.PantryTake(bag, at, need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
            }

            return true;
        }

        private static Container RoomyChest(Container bag, Vector3 at, long ownerId)
        {
            Inventory inv = bag.GetInventory();
            List<ItemDrop.ItemData> take = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && !item.m_equipped && CompanionFarm.IsProduce(item))
                {
                    take.Add(item);
                }
            }
            if (take.Count == 0)
            {
                return null;
            }

            List<Container> chests = CompanionJobs.Chests(at, ownerId);
            foreach (ItemDrop.ItemData item in take)
            {
                // A labelled home for any carried item wins outright, even if the chest can take
                // nothing else from the bag.
                Container home = StorageRoutes.HomeFor(item, chests);
                if (home != null)
                {
                    return home;
                }
            }

            // Routed goods wait for their home: the catch-all is any unlabelled
            // chest, preferring one that already holds the same kind.
            Container candidate = null;
            int bestRoom = -1;
            foreach (Container chest in chests)
            {
                Inventory chestInventory = chest.GetInventory();
                if (chestInventory == null || StorageRoutes.Labelled(chest))
                {
                    continue;
                }
                int room = 0;
                foreach (ItemDrop.ItemData item in take)
                {
                    if (!chestInventory.CanAddItem(item))
                    {
                        continue;
                    }
                    // A chest already holding the same item scores 3 for it, otherwise 1; for
                    // example two acceptable items, one matched, score 4 against 2 for an empty
                    // chest.
                    room += chestInventory.CountItems(item.m_shared.m_name) > 0 ? 3 : 1;
                }
                if (room > bestRoom && room > 0)
                {
                    candidate = chest;
                    bestRoom = room;
                }
            }
            return candidate;
        }

        private static bool BelongsIn(ItemDrop.ItemData item, Container chest, List<Container> chests)
        {
            // The target chest is added to the list so routing can name it even when it lies
            // outside the job's search.
            if (!chests.Contains(chest))
            {
                chests.Add(chest);
            }
            Container home = StorageRoutes.HomeFor(item, chests);
            if (home != null)
            {
                return home == chest;
            }
            // Routed goods live where their label says; anything nothing else
            // claims goes to an unlabelled chest.
            return !StorageRoutes.Labelled(chest);
        }

        internal static void Act(JobState job, Character self, Humanoid body, Container bag, long ownerId)
        {
            switch (job.Step)
            {
                case JobStep.Harvest:
                    Harvest(job, self, body, bag, (Pickable)job.Target, ownerId);
                    break;
                case JobStep.Plant:
                    Plant(job, self, bag, (Piece)job.Target, ownerId);
                    break;
                case JobStep.Store:
                    Container chest = (Container)job.Target;
                    List<Container> chests = CompanionJobs.Chests(job.At, ownerId);
                    int stored = CompanionWork.StockWhere(bag, chest, ownerId,
                        item => CompanionFarm.IsProduce(item)
                            && CompanionGarden.BelongsIn(item, chest, chests));
                    if (stored == 0)
                    {
                        // Nothing stored means this chest is rested for a minute, so Choose picks
                        // another.
                        job.Rest(chest, 60f);
                    }
                    else
                    {
                        CompanionJobs.Swing(self, chest.transform.position, "interact");
                        CompanionJobs.Note(job, "jobs_log_stored", "", stored);
                    }
                    break;
            }
        }

        /// <summary>
        /// The pick goes through Pickable.Interact, so the drops and effects are
        /// the ones the game makes. A crop that doesn't respawn on its own is
        /// replanted afterwards.
        /// </summary>
        private static void Harvest(JobState job, Character self, Humanoid body, Container bag, Pickable crop, long ownerId)
        {
            if (crop == null || body == null || crop.GetPicked() || !crop.CanBePicked())
            {
                return;
            }

            ZNetView nview = crop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            string raw = CompanionFarm.PrefabOf(crop.gameObject);
            Vector3 spot = crop.transform.position;
            Quaternion facing = crop.transform.rotation;
            // Read before the pick, because picking can change or remove the crop.
            bool fixedRegrow = crop.m_respawnTimeMinutes <= 0f;
            string name = CropName(crop);

            // Ownership is claimed first so the interaction is applied by this client.
            nview.ClaimOwnership();
            CompanionJobs.Swing(self, spot, "interact");

            // Interact(repeat, false, false) — the ordinary press.
            bool picked = crop.Interact(body, false, false);
            // A false return with the crop already picked still counts as a pick.
            if (!picked && !crop.GetPicked())
            {
                // Refused; pick another crop rather than hammer the one that said no.
                job.Rest(crop, 30f);
                return;
            }
            CompanionLevels.Earn(self, 2f);
            CompanionJobs.Note(job, "jobs_log_picked", name, 1);

            if (fixedRegrow)
            {
                Replant(job, self, bag, raw, spot, facing, ownerId);
            }
        }

        /// <summary>
        /// Put a fixed-growth crop back: its own sapling if the bag holds one,
        /// else a plant plan if that's allowed, else nothing — and the tool
        /// wears for the sapling, not for the plan.
        /// </summary>
        private static void Replant(JobState job, Character self, Container bag,
            string grown, Vector3 spot, Quaternion facing, long ownerId)
        {
            if (!CompanionFarm.SaplingFor(grown, out GameObject sapling, out string seed, out int need))
            {
                return;
            }

            ItemDrop.ItemData tool = Tool(bag, sapling.name);
            // A real planting needs a usable tool and enough seed; otherwise it only goes ahead as
            // a plan, and only when plans are allowed.
            bool plant = Usable(tool) && CompanionJobs.PantryCount(bag, job.At, seed) >= need;
            if (!plant && !Plans.Allowed)
            {
                return;
            }

            GameObject piece = UnityEngine.Object.Instantiate(sapling, spot, facing);
            if (piece == null)
            {
                return;
            }

            Piece made = piece.GetComponent<Piece>();
            ZDO zdo = CompanionJobs.ZdoOf(made);
            // Creator is set only when empty and an owner is known, so an existing creator is
            // never overwritten.
            if (zdo != null && ownerId != 0 && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
            {
                zdo.Set(ZDOVars.s_creator, ownerId);
            }

            if (plant)
            {
                CompanionJobs.PantryTake(bag, job.At, seed, need);
                Wear(self, tool);
                CompanionJobs.Note(job, "jobs_log_planted", seed, 1);
            }
            else if (made != null)
            {
                // Without seed or tool, the new piece is left as a plan.
                Plans.Mark(made);
                CompanionJobs.Note(job, "jobs_log_marked", seed, 1);
            }
        }

        /// <summary>
        /// Plant where Choose walked them to — or, with the ground not yet
        /// cultivated, till it first: the plant comes on a later pass, once
        /// there's ground to plant in.
        /// </summary>
        private static void Plant(JobState job, Character self, Container bag, Piece plan, long ownerId)
        {
            if (plan == null || !Plans.IsPlan(plan))
            {
                return;
            }

            string raw = CompanionFarm.PrefabOf(plan.gameObject);
            ItemDrop.ItemData tool = Tool(bag, raw);
            if (!Usable(tool))
            {
                return;
            }

            Plant crop = plan.GetComponent<Plant>();
            Vector3 spot = plan.transform.position;
            // Tilling ends this pass; the plot is rested two seconds, and planting happens on a
            // later visit once the ground is cultivated.
            if (NeedsTilling(plan, crop, spot))
            {
                TerrainOp tilling = Tiller(tool);
                if (tilling == null)
                {
                    // With no tilling op in the tool's table, the plot is rested two minutes and
                    // the need is reported.
                    job.Rest(plan, 120f);
                    CompanionJobs.SetNeed(job, "jobs_need_tilled", "");
                    return;
                }

                UnityEngine.Object.Instantiate(tilling.gameObject, spot, Quaternion.identity);
                Wear(self, tool);
                CompanionJobs.Swing(self, spot, "swing_hoe");
                job.Rest(plan, 2f);
                return;
            }

            if (!Affordable(plan, bag, job.At, out string missing))
            {
                job.Rest(plan, 30f);
                return;
            }

            // Read before paying and completing, while the plan's resource list is still what it
            // was.
            string seedName = SeedOf(plan);
            Pay(plan, bag, job.At);
            Plans.Complete(plan);
            // The finished plan dates the plant now, so its growth counts from here.
            ZDO zdo = CompanionJobs.ZdoOf(plan);
            if (zdo != null && ZNet.instance != null)
            {
                // Plant time is stored as game-time ticks.
                zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
            }
            Wear(self, tool);
            CompanionJobs.Swing(self, spot, "interact");
            CompanionLevels.Earn(self, 2f);
            CompanionJobs.Note(job, "jobs_log_planted", seedName, 1);
        }
    }
}
