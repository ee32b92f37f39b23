using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A chest the companions eat out of. It is a copy of the wooden chest - same look, same
    /// storage - whose inventory is checked for food.
    ///
    /// A companion that wants a meal goes to the nearest feeder in range that holds food and that
    /// its owner may use, and eats the food there that heals the most.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionFeeder
    {
        internal const string PrefabName = "MP_CompanionFeeder";
        internal const string FedKey = "MP_Fed";

        // Same model as the Wooden Chest.
        private const string BaseChest = "piece_chest_wood";
        private static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);

        private const int MaxMeals = 3;

        // How close a companion has to be to a feeder to eat from it - the player's eat reach.
        internal const float EatReach = 3f;

        // The shortest time a meal lasts, in seconds.
        internal const float EatCooldown = 60f;

        // How often to re-find a feeder. Walking the nearby containers is too much to do every frame,
        // per companion.
        private static float _nextFeederScan;
        private static readonly List<Container> Feeders = new List<Container>();

        // The feeder's look, when Feeder Look is set to Table: the look of a table from the game -
        // whichever is the first one found - scaled to the chest's footprint, with the table's
        // wear models and distant copies hidden.
        private static GameObject _tableLook;
        private static bool _tableLookTried;
        private static readonly string[] TableBases = { "piece_table", "piece_tablesquare", "piece_table_oak", "piece_blackmarble_table", "piece_maptable" };

        /// <summary>
        /// Clones the chest and registers it. The wooden chest itself is never touched, so all
        /// the things keyed to its prefab hash go on untouched.
        /// </summary>
        internal static void Register()
        {
            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseChest);
            if (chest == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + BaseChest + "'; the companion feeder will be unavailable.");
                return;
            }

            Container container = chest.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = Loc.Token("compa_feeder_name");
                container.m_width = 4;
                container.m_height = 2;
            }

            CustomPiece piece = new CustomPiece(chest, false, new PieceConfig
            {
                Name = Loc.Token("compa_feeder_name"),
                Description = Loc.Token("compa_feeder_desc"),
                Icon = Art.Sprite(PrefabName),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true },
                },
            });

            chest.AddComponent<CompanionFeederLook>();

            Features.TrackFeeder(piece);

            // The refresh hook is added only when the piece registers, so a failed add leaves the
            // setting change unobserved.
            if (PieceManager.Instance.AddPiece(piece))
            {
                // A changed Feeder Look setting is applied to every feeder.
                ConfigSync.Changed += CompanionFeederLook.RefreshAll;
                Plugin.Log.LogInfo("Registered Companion feeder.");
            }
        }

        /// <summary>Whether the feeder should take the look of a table rather than its own chest.</summary>
        internal static bool WantsTable()
        {
            return Plugin.FeederLook != null && Plugin.FeederLook.Value == "Table";
        }

        private static GameObject TableSource()
        {
            for (int i = 0; i < TableBases.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(TableBases[i]);
                if (prefab == null && ZNetScene.instance != null)
                {
                    prefab = ZNetScene.instance.GetPrefab(TableBases[i]);
                }

                // A table prefab is used only if it has a mesh somewhere under it; otherwise the
                // next name is tried.
                if (prefab != null && prefab.GetComponentInChildren<MeshFilter>(true) != null)
                {
                    return prefab;
                }
            }

            return null;
        }

        // Turns off every renderer under one of the table's models, unless it is `keep` (the model
        // that stays shown).
        private static void HideParts(GameObject part, GameObject keep)
        {
            if (part == null || part == keep)
            {
                return;
            }

            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        private static void HideRenderer(Renderer renderer)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Hides the table's worn, broken and snow models and its distant copies, so only the new
        /// model is left.
        /// </summary>
        private static void TrimLook(GameObject look)
        {
            // The table's wear-and-tear models - its worn and broken bodies, and snow - would
            // show alongside the new model.
            WearNTear build = look.GetComponent<WearNTear>();
            if (build != null)
            {
                HideParts(build.m_worn, build.m_new);
                HideParts(build.m_broken, build.m_new);
                HideRenderer(build.m_snow);
                HideRenderer(build.m_snowWorn);
                HideRenderer(build.m_snowBroken);
            }

            // LOD1 and up are the distant copies of the model.
            foreach (LODGroup lodGroup in look.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lodGroup != null ? lodGroup.GetLODs() : null;
                if (lods == null || lods.Length < 2)
                {
                    continue;
                }

                // A renderer that LOD0 also uses stays on, even when a distant level lists it too.
                var keep = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers ?? new Renderer[0])
                    {
                        if (renderer != null && !keep.Contains(renderer))
                        {
                            renderer.enabled = false;
                        }
                    }
                }
            }
        }

        private static Bounds MeshBounds(GameObject root)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }

                Renderer renderer = filter.GetComponent<Renderer>();
                // Renderers that are disabled are left out, so the worn, broken and distant models
                // that TrimLook hid do not widen the bounds; TrimLook has to run first.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                Bounds local = mesh.bounds;
                // All eight corners of each mesh's box are taken into the root's space, so rotated
                // or scaled children still give a correct box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    Vector3 relative = root.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (any)
                    {
                        bounds.Encapsulate(relative);
                    }
                    else
                    {
                        // The first corner seeds the bounds; seeding with a zero box at the origin
                        // would stretch the bounds out to the origin.
                        bounds = new Bounds(relative, Vector3.zero);
                        any = true;
                    }
                }
            }

            return bounds;
        }

        private static void StripToLook(GameObject look)
        {
            foreach (Component component in look.GetComponentsInChildren<Component>(true))
            {
                // Only the transforms, mesh filters and renderers are kept, so the look adds no
                // colliders, pieces or network views to the feeder.
                if (component == null || component is Transform || component is MeshFilter
                    || component is MeshRenderer || component is SkinnedMeshRenderer)
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Left a " + component.GetType().Name + " on the feeder table look: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The table, trimmed to its new model, scaled to the chest's footprint and stood on the
        /// chest's base. Null when there is no table to build it from, or no feeder to fit it to.
        /// </summary>
        internal static GameObject TableLook(GameObject feeder)
        {
            if (_tableLookTried)
            {
                return _tableLook;
            }

            // The look is only tried once: a failure is not retried, and the first feeder's bounds
            // fix the fit for every feeder.
            _tableLookTried = true;
            GameObject source = TableSource();
            if (source == null || feeder == null)
            {
                Plugin.Log.LogWarning("Could not find a table in the game to build the feeder table look from, so the feeder keeps its chest look.");
                return null;
            }

            GameObject holder = new GameObject("MP_FeederLookHolder");
            // The holder stays inactive, so the template table never shows and its components
            // never run; the copies made of it are switched on by CompanionFeederLook.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject look = UnityEngine.Object.Instantiate(source, holder.transform, false);
            look.name = "MP_FeederTableLook";
            TrimLook(look);
            StripToLook(look);

            // The table's pivot may sit anywhere in its model - centre the table on the chest's
            // footprint and put its bottom on the chest's bottom.
            Bounds from = MeshBounds(look);
            Bounds onto = MeshBounds(feeder);
            float scale = 1f;
            // The scale comes from the smaller of the width and depth ratios, so the table fits
            // inside the chest's footprint; a footprint under 0.01 leaves the scale at 1, and the
            // result is clamped between 0.05 and 4. For example, a table 2 × 1 on a chest 1.6 ×
            // 0.8 gets a scale of 0.8.
            if (from.size.x > 0.01f && from.size.z > 0.01f && onto.size.x > 0.01f && onto.size.z > 0.01f)
            {
                scale = Mathf.Clamp(Mathf.Min(onto.size.x / from.size.x, onto.size.z / from.size.z), 0.05f, 4f);
            }

            look.transform.localScale = new Vector3(scale, scale, scale);
            // The offsets are worked out in the scaled table's frame, so its scaled centre lands
            // on the chest's centre and its scaled bottom on the chest's bottom.
            look.transform.localPosition = new Vector3(
                onto.center.x - from.center.x * scale,
                onto.min.y - from.min.y * scale,
                onto.center.z - from.center.z * scale);
            _tableLook = look;
            Plugin.Log.LogInfo("Built the feeder table look from '" + source.name + "'.");
            return _tableLook;
        }

        internal static float Range()
        {
            return Mathf.Clamp(Plugin.FeederRange != null ? Plugin.FeederRange.Value : 20f, 5f, 50f);
        }

        // What a food's burn time is multiplied by for a companion's meal.
        private static float DurationMultiplier()
        {
            return Mathf.Clamp(Plugin.CompanionFoodDurationMultiplier != null ? Plugin.CompanionFoodDurationMultiplier.Value : 1f, 0.1f, 10f);
        }

        internal static bool IsFeeder(Container container)
        {
            if (container == null)
            {
                return false;
            }

            // The feeder is known by its prefab hash.
            ZNetView view = container.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
            {
                // Once the zdo is attached its prefab hash decides, even if the object's name says
                // otherwise.
                return zdo.GetPrefab() == PrefabHash;
            }

            // Before the pooled zdo is attached.
            return container.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal);
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_food > 0f && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>How many pieces of food the feeder is holding.</summary>
        internal static int FoodCount(Container feeder)
        {
            Inventory inventory = feeder != null ? feeder.GetInventory() : null;
            if (inventory == null)
            {
                return 0;
            }

            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsFood(item))
                {
                    count += item.m_stack;
                }
            }

            return count;
        }

        private static List<Container> AllFeeders()
        {
            if (Time.time >= _nextFeederScan)
            {
                // The list is rebuilt at most once a second and shared by every caller, so a
                // feeder built or destroyed within that second may be missed or still listed;
                // callers skip null entries for that reason.
                _nextFeederScan = Time.time + 1f;
                Feeders.Clear();
                foreach (Container container in ContainerRegistry.Live())
                {
                    if (container == null || !container.isActiveAndEnabled)
                    {
                        continue;
                    }

                    // Food barrels count as feeders too, so everything that walks this list (range
                    // checks, Find, FeederWithFoodNear) treats them the same as the cloned chest.
                    if (IsFeeder(container) || FoodBarrels.KindOf(container) == FoodBarrels.Kind.Food)
                    {
                        Feeders.Add(container);
                    }
                }
            }

            return Feeders;
        }

        /// <summary>Whether there is any food in a feeder in range of the spot.</summary>
        internal static bool FeederWithFoodNear(Vector3 position)
        {
            float range = Range();
            float rangeSqr = range * range;
            foreach (Container feeder in AllFeeders())
            {
                if (feeder == null || (feeder.transform.position - position).sqrMagnitude > rangeSqr)
                {
                    continue;
                }

                if (FoodCount(feeder) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The closest feeder in range that holds food, is not in use, is not being skipped, may be
        /// used by the owner and is not near a hazard.
        /// </summary>
        internal static Container Find(Vector3 position, long ownerId, Dictionary<int, float> skip)
        {
            float range = Range();
            float rangeSqr = range * range;
            Container best = null;
            foreach (Container feeder in AllFeeders())
            {
                if (feeder == null)
                {
                    continue;
                }

                float distanceSqr = (feeder.transform.position - position).sqrMagnitude;
                if (distanceSqr > rangeSqr || feeder.IsInUse() || SharedChests.InUseAnywhere(feeder))
                {
                    continue;
                }

                // The skip map is keyed by the feeder's instance id and holds a game time; an
                // entry counts only while that time is still ahead, so stale entries need no
                // clearing here.
                if (skip != null && skip.TryGetValue(feeder.GetInstanceID(), out float until) && until > Time.time)
                {
                    continue;
                }

                if (FoodCount(feeder) <= 0 || !CompanionSense.OwnerCanUse(feeder, ownerId))
                {
                    continue;
                }

                if (CompanionSense.Hazard(feeder.transform.position))
                {
                    continue;
                }

                best = feeder;
                // Shrinking the search radius to the best distance so far means a later feeder is
                // taken only when it is strictly closer; on a tie the earlier one in the scan
                // order stays.
                rangeSqr = distanceSqr;
            }

            return best;
        }

        // ---------------------------------------------------------------- synced state

        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        }

        private static string Clean(string text)
        {
            // Semicolons split meals and bars split fields in the stored text, so both are blanked
            // out of a food name before it is written; a name holding either would otherwise shift
            // every field after it.
            return (text ?? "").Replace(";", " ").Replace("|", " ");
        }

        /// <summary>The meals stored on a companion's zdo that have not run out yet.</summary>
        internal static List<Meal> Read(ZDO zdo)
        {
            List<Meal> meals = new List<Meal>();
            string text = zdo != null ? zdo.GetString(FedKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return meals;
            }

            double now = Now();
            string[] entries = text.Split(new[] { ';' });
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(new[] { '|' });
                // An entry with fewer than five fields, an unparsable number or an end time
                // already past is dropped, so a half-written or expired meal never reaches
                // callers. Parsing uses the invariant culture to match Write.
                if (parts.Length < 5
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float health)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float regen)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float total)
                    || !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double end)
                    || end <= now)
                {
                    continue;
                }

                meals.Add(new Meal { Name = parts[0], Health = health, Regen = regen, Total = total, End = end });
            }

            return meals;
        }

        private static void Write(ZDO zdo, List<Meal> meals)
        {
            if (zdo == null)
            {
                return;
            }

            StringBuilder text = new StringBuilder();
            for (int i = 0; i < meals.Count; i++)
            {
                if (text.Length > 0)
                {
                    text.Append(';');
                }

                // Stored as name|health|regen|total|end, with meals joined by ';'. Health and
                // regen keep two decimals and the times one, so reading back may round slightly,
                // e.g. 33.333 is stored as 33.33.
                text.Append(Clean(meals[i].Name))
                    .Append('|').Append(meals[i].Health.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append('|').Append(meals[i].Regen.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append('|').Append(meals[i].Total.ToString("0.#", CultureInfo.InvariantCulture))
                    .Append('|').Append(meals[i].End.ToString("0.#", CultureInfo.InvariantCulture));
            }

            string value = text.ToString();
            // Writing only on change keeps an unchanged value from being set again on every digest
            // tick.
            if (zdo.GetString(FedKey, string.Empty) != value)
            {
                zdo.Set(FedKey, value);
            }
        }

        /// <summary>The max health the companion is eating right now - what is on top of the scaled base.</summary>
        internal static float Bonus(ZDO zdo)
        {
            float total = 0f;
            foreach (Meal meal in Read(zdo))
            {
                total += meal.Health;
            }

            return total;
        }

        internal static bool WantsFood(Character character, ZDO zdo)
        {
            if (character == null || zdo == null || character.IsDead())
            {
                return false;
            }

            List<Meal> meals = Read(zdo);
            if (meals.Count == 0)
            {
                return true;
            }

            // At full health it does not eat.
            if (character.GetHealthPercentage() >= 0.999f)
            {
                return false;
            }

            // A free seat is worth filling, and a meal is renewed once past halfway through.
            if (meals.Count < MaxMeals)
            {
                return true;
            }

            double now = Now();
            foreach (Meal meal in meals)
            {
                // With every seat full, a meal is renewed once less than half its duration is
                // left. For example, a 600 s meal qualifies when fewer than 300 s remain.
                if (meal.Total > 0f && meal.End - now < meal.Total * 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The food worth the most healing - that is the one a companion takes first.</summary>
        private static ItemDrop.ItemData BestFood(Inventory inventory)
        {
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsFood(item))
                {
                    continue;
                }

                if (best == null || item.m_shared.m_food > best.m_shared.m_food)
                {
                    best = item;
                }
            }

            return best;
        }

        /// <summary>One piece added to the meals it can. True when it happened.</summary>
        internal static bool Eat(Character character, ZNetView view, Container feeder, long ownerId)
        {
            // The meals live on the companion's zdo, so only the owner of that view may eat and
            // write them.
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || feeder == null)
            {
                return false;
            }

            if (feeder.IsInUse() || SharedChests.InUseAnywhere(feeder) || !CompanionSense.OwnerCanUse(feeder, ownerId))
            {
                return false;
            }

            Inventory inventory = feeder.GetInventory();
            // The write-ownership check comes before anything is taken, so the removal is made on
            // the side that owns the container.
            if (inventory == null || !Nearby.OwnForWrite(feeder))
            {
                return false;
            }

            ItemDrop.ItemData item = BestFood(inventory);
            if (item == null)
            {
                return false;
            }

            // Read before taking it.
            string name = item.m_shared.m_name;
            float health = item.m_shared.m_food;
            float regen = item.m_shared.m_foodRegen;
            // The duration is the burn time times the clamped multiplier, but never under
            // EatCooldown. For example, a burn time of 1200 with a multiplier of 0.5 gives 600 s,
            // and one of 40 with a multiplier of 1 gives 60 s.
            float duration = Mathf.Max(EatCooldown, item.m_shared.m_foodBurnTime * DurationMultiplier());

            // Nothing is written to the companion unless a piece really left the feeder.
            if (!inventory.RemoveItem(item, 1))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            List<Meal> meals = Read(zdo);
            Meal meal = new Meal { Name = name, Health = health, Regen = regen, Total = duration, End = Now() + duration };

            // The same food again renews itself rather than taking another seat - a companion never
            // doubles up on one thing. Otherwise a free seat, otherwise the weakest gives way.
            int sameFood = meals.FindIndex(m => m.Name == name);
            if (sameFood >= 0)
            {
                meals[sameFood] = meal;
            }
            else if (meals.Count < MaxMeals)
            {
                meals.Add(meal);
            }
            else
            {
                // With all seats full and a new kind of food, the meal with the lowest health is
                // replaced; on a tie the earliest one goes, even if the new food is weaker.
                int weakest = 0;
                for (int i = 1; i < meals.Count; i++)
                {
                    if (meals[i].Health < meals[weakest].Health)
                    {
                        weakest = i;
                    }
                }
                meals[weakest] = meal;
            }

            Write(zdo, meals);
            ApplyMaxHealth(character, view);

            // And heal for it now, by the food's regen and at least one point.
            character.Heal(Mathf.Max(1f, regen), true);

            EatAnimation(character, feeder.transform.position);
            CompanionLevels.Earn(character, 2f);
            // Dividing by EatCooldown (60) turns seconds into whole minutes for the log, e.g. 600
            // s logs as 10.
            Plugin.Log.LogInfo(character.m_name + " ate " + CompanionSense.A(CompanionSense.Plain(name)) + " from a feeder and is fed for " + Mathf.RoundToInt(duration / EatCooldown) + " min.");
            return true;
        }

        // Turns the companion to the food and plays the eating animation and effects.
        private static void EatAnimation(Character character, Vector3 at)
        {
            Vector3 toward = at - character.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                character.transform.rotation = Quaternion.LookRotation(toward.normalized);
            }

            ZSyncAnimation anim = character.GetZAnim();
            if (anim != null && anim.HasParameter("eat", AnimatorControllerParameterType.Trigger))
            {
                anim.SetTrigger("eat");
            }

            // The game's own eating effects, so it reads as eating rather than being handed something.
            Humanoid humanoid = character as Humanoid;
            if (humanoid != null && humanoid.m_consumeItemEffects != null)
            {
                humanoid.m_consumeItemEffects.Create(character.transform.position, Quaternion.identity);
            }
        }

        /// <summary>
        /// The max health from the scaled base and what is being eaten - so a companion can never
        /// be above it, and a meal raises it on the spot.
        /// </summary>
        internal static void ApplyMaxHealth(Character character, ZNetView view)
        {
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            float baseline = zdo.GetFloat("MP_MaxHealth", 0f);
            // Until the companion's base max health has been stored, max health is left as it is.
            if (baseline <= 0f)
            {
                return;
            }

            // The new max is the stored base times the level factor, plus the health of every meal
            // that is still running. For example, a base of 100, a factor of 1.2 and meals of 30
            // and 20 give 170.
            float wanted = baseline * CompanionLevels.HealthFactor(zdo) + Bonus(zdo);
            // Differences of half a point or less are ignored, so rounding in the stored text does
            // not reset max health on every tick.
            if (Mathf.Abs(character.GetMaxHealth() - wanted) > 0.5f)
            {
                character.SetMaxHealth(wanted);
            }
        }

        /// <summary>Drops the meals that ran out, and heals while the others last. Owner only.</summary>
        internal static void Digest(Character character, ZNetView view)
        {
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            List<Meal> meals = Read(zdo);
            // Writing back what Read returned is what actually drops the expired meals from the
            // zdo; Read alone only filters them in memory.
            Write(zdo, meals);

            // A meal that ran out lowers the max health again.
            ApplyMaxHealth(character, view);

            if (meals.Count == 0 || character.GetHealthPercentage() >= 0.999f)
            {
                return;
            }

            // The food's own regen, or a twentieth of its health when it has none.
            float rate = 0f;
            foreach (Meal meal in meals)
            {
                // Each meal adds its regen, or when it has none, 5% of its health with a floor of
                // 1. For example, meals with regen 2, and with no regen and health 50, give 2 +
                // 2.5 = 4.5 per call.
                rate += meal.Regen > 0f ? meal.Regen : Mathf.Max(1f, meal.Health * 0.05f);
            }

            character.Heal(rate, false);
        }

        /// <summary>What a companion's hover shows about what it is eating.</summary>
        internal static string HoverLine(ZDO zdo, Vector3 position)
        {
            List<Meal> meals = Read(zdo);
            if (meals.Count == 0)
            {
                return FeederWithFoodNear(position) ? Loc.T("compa_hungry") : string.Empty;
            }

            double now = Now();
            // The meal that lasts longest is listed first.
            meals.Sort((a, b) => b.End.CompareTo(a.End));
            var parts = new List<string>();
            foreach (Meal meal in meals)
            {
                // The remaining time is rounded up to whole minutes with a floor of 1. For
                // example, 61 s shows as 2 min and 5 s shows as 1.
                int minutes = Mathf.Max(1, Mathf.CeilToInt((float)((meal.End - now) / 60d)));
                parts.Add(Loc.T("compa_meal", CompanionSense.Plain(meal.Name), minutes));
            }

            return Loc.T("compa_fed", string.Join("; ", parts.ToArray()));
        }

        /// <summary>
        /// The feeder's chest text is stock's - this adds the food and the reach under its name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void FeederHoverText(Container __instance, ref string __result)
        {
            if (!IsFeeder(__instance) || string.IsNullOrEmpty(__result))
            {
                return;
            }

            int food = FoodCount(__instance);
            string note = "\n<color=#E8E0D0>" + (food == 0 ? Loc.T("compa_feeder_empty") : Loc.Plural("compa_feeder_food", food))
                + "</color>\n<color=#9A9187><size=14>" + Loc.T("compa_feeder_range", Mathf.RoundToInt(Range())) + "</size></color>";

            // The note goes after the first line, the chest's name, with the stock text following
            // it; a single-line result gets the note added at the end.
            int break_ = __result.IndexOf('\n');
            __result = break_ >= 0 ? __result.Substring(0, break_) + note + __result.Substring(break_) : __result + note;
        }

        internal struct Meal
        {
            internal string Name;
            internal float Health;
            internal float Regen;
            internal float Total;
            internal double End;
        }
    }

    /// <summary>
    /// Puts the table's look on a feeder when Feeder Look is set to Table - the copy of the chest
    /// keeps its colliders and everything else it is, and the chest's own look is turned
    /// off. Switching the setting back puts the chest's look back.
    /// </summary>
    internal sealed class CompanionFeederLook : MonoBehaviour
    {
        private static readonly List<CompanionFeederLook> Live = new List<CompanionFeederLook>();

        private Renderer[] _chestParts;

        // The table's look, parented on the chest - built once, the first time it is wanted.
        private GameObject _table;
        private bool _known;
        private bool _shownAsTable;

        private void Awake()
        {
            Live.Add(this);
            // The chest's renderers are captured in Awake, before the table is added under the
            // same transform, so the table's own renderers are never in this list.
            _chestParts = GetComponentsInChildren<Renderer>(true);
            Apply();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        internal static void RefreshAll()
        {
            // The list is walked backwards so that destroyed entries can be removed along the way.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }

                Live[i].Apply();
            }
        }

        private void Apply()
        {
            bool table = CompanionFeeder.WantsTable();
            // A setting that has not changed does nothing. A failed table build returns before
            // _known is set, so the next refresh tries again.
            if (_known && _shownAsTable == table)
            {
                return;
            }

            if (table && _table == null)
            {
                GameObject source = CompanionFeeder.TableLook(gameObject);
                if (source == null)
                {
                    return;
                }

                _table = Instantiate(source, transform, false);
                _table.name = "MP_FeederTable";
                _table.SetActive(true);
            }

            if (_table != null)
            {
                _table.SetActive(table);
            }

            if (_chestParts != null)
            {
                foreach (Renderer renderer in _chestParts)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = !table;
                    }
                }
            }

            _known = true;
            _shownAsTable = table;
        }
    }
}
