/*
 * Runs a companion's cooking job around a work spot. Choose scans the pieces within 8 units, sorts
 * them into cooking stations, fermenters and cauldrons, and picks one step in a fixed priority:
 * collect finished food, tap a ready barrel, add fuel, brew at a cauldron, load raw food, then
 * fill an empty barrel. It records a need message for anything that blocked a piece, and Act later
 * carries out the chosen step on job.Target. Every step counts chest stock through CompanionJobs
 * and uses only what is above the StationRules keep amount. Station state is read and written
 * straight on ZDO keys and through the pieces' RPCs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
  internal static class CompanionCook
  {
    /// <summary>
    /// Pause after each brew, set in Brew through job.RestUntil.
    /// </summary>
    private const float BrewSeconds = 4f;
    /// <summary>
    /// Shared overlap buffer, so one scan sees at most 256 colliders and ignores any more.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[256];
    /// <summary>
    /// These three lists are cleared and refilled by every Scan, so they only hold the latest scan
    /// around the latest work spot.
    /// </summary>
    private static readonly List<CookingStation> Stations = new List<CookingStation>();
    private static readonly List<Fermenter> Barrels = new List<Fermenter>();
    private static readonly List<CraftingStation> Cauldrons = new List<CraftingStation>();
    /// <summary>
    /// Reflected accessors may come back null; Heated then treats the fire as unlit, Covered treats
    /// a barrel as covered, and a cauldron's fire requirement is ignored.
    /// </summary>
    private static readonly Func<CookingStation, bool> FireLit =
        SafeAccess.Call<Func<CookingStation, bool>>(typeof(CookingStation), "IsFireLit");
    private static readonly AccessTools.FieldRef<Fermenter, bool> HasRoof =
        SafeAccess.FieldRef<Fermenter, bool>("m_hasRoof");
    private static readonly AccessTools.FieldRef<Fermenter, bool> Exposed =
        SafeAccess.FieldRef<Fermenter, bool>("m_exposed");
    private static readonly AccessTools.FieldRef<CraftingStation, bool> HaveFire =
        SafeAccess.FieldRef<CraftingStation, bool>("m_haveFire");

    // The recipes made at each cauldron, by station name, rebuilt when the object
    // database changes.
    private static readonly Dictionary<string, List<Recipe>> CauldronRecipes =
        new Dictionary<string, List<Recipe>>();

    /// <summary>
    /// Caches, per station name, the recipes crafted at that station, skipping recipes that need
    /// only one of their ingredients and recipes with nothing to consume. Dish and Brew treat every
    /// requirement as needed. Empty results are cached as well.
    /// </summary>
    private static List<Recipe> RecipesFor(CraftingStation cauldron)
    {
      // Identity check: a new ObjectDB instance drops the whole cache so recipes are looked up
      // again.
      if (!ReferenceEquals(_recipesOf, ObjectDB.instance))
      {
        _recipesOf = ObjectDB.instance;
        CauldronRecipes.Clear();
      }
      if (CauldronRecipes.TryGetValue(cauldron.m_name, out List<Recipe> cached))
        return cached;
      List<Recipe> found = new List<Recipe>();
      foreach (Recipe recipe in ObjectDB.instance.m_recipes)
      {
        if (recipe == null || recipe.m_item == null || recipe.m_craftingStation == null ||
            recipe.m_craftingStation.m_name != cauldron.m_name)
          continue;
        if (recipe.m_requireOnlyOneIngredient || recipe.m_resources == null ||
            recipe.m_resources.Length == 0)
          continue;
        found.Add(recipe);
      }
      CauldronRecipes[cauldron.m_name] = found;
      return found;
    }
    private static ObjectDB _recipesOf;

    /// <summary>
    /// Fills the three piece lists from an 8 unit sphere that includes trigger colliders. Only
    /// pieces CompanionJobs classes as cooking jobs and reports as placed are kept.
    /// </summary>
    private static void Scan(Vector3 at)
    {
      Stations.Clear();
      Barrels.Clear();
      Cauldrons.Clear();
      int count = Physics.OverlapSphereNonAlloc(at, 8f, Hits,
          CompanionJobs.PieceMask, QueryTriggerInteraction.Collide);
      HashSet<int> seen = Seen;
      seen.Clear();
      for (int i = 0; i < count; i++)
      {
        Collider col = Hits[i];
        if (col == null || CompanionJobs.KindOf(col.gameObject, out Component piece) != JobKind.Cook)
          continue;
        // A piece with several colliders is hit more than once; its instance id in Seen keeps it
        // to one entry.
        if (piece == null || !seen.Add(piece.GetInstanceID()) || !CompanionJobs.Placed(piece))
          continue;
        // A piece goes into the first list whose type it matches, checked in this order.
        if (piece is CookingStation cook) Stations.Add(cook);
        else if (piece is Fermenter barrel) Barrels.Add(barrel);
        else if (piece is CraftingStation pot) Cauldrons.Add(pot);
      }
    }

    private static readonly HashSet<int> Seen = new HashSet<int>();

    /// <summary>
    /// Fuelled stations count as heated while any fuel is left; otherwise only a fire-requiring
    /// station with a lit fire counts. A station that neither uses fuel nor requires fire is never
    /// heated.
    /// </summary>
    private static bool Heated(CookingStation station, ZDO zdo)
    {
      if (station.m_useFuel && zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f) return true;
      return station.m_requireFire && FireLit != null && FireLit(station);
    }

    /// <summary>
    /// Each slot keeps its item under "slotN" and a status under "slotstatusN"; a filled slot with
    /// a nonzero status is finished, and Collect logs status 2 as burnt.
    /// </summary>
    private static bool HasDone(CookingStation station, ZDO zdo)
    {
      for (int i = 0; i < station.m_slots.Length; i++)
      {
        string item = zdo.GetString("slot" + i, "");
        if (item == "") continue;
        if (zdo.GetInt("slotstatus" + i, 0) != 0) return true;
      }
      return false;
    }

    /// <summary>
    /// An empty slot string means the slot can take another item.
    /// </summary>
    private static int FreeSlots(CookingStation station, ZDO zdo)
    {
      int free = 0;
      for (int i = 0; i < station.m_slots.Length; i++)
        if (zdo.GetString("slot" + i, "") == "") free++;
      return free;
    }

    /// <summary>
    /// Chest stock above the keep amount; for example 12 held with 5 kept leaves 7. It can be
    /// negative when less than the keep amount is held.
    /// </summary>
    private static int Spare(Vector3 at, string name)
    {
      return CompanionJobs.ChestCount(at, name) - StationRules.Keep(name, 0);
    }

    // A set limit on what its chests already hold, not on what is still wanted.
    private static bool Enough(Vector3 at, ItemDrop made, string kind)
    {
      // An output with no readable name never counts as enough, so it is not held back.
      string name = made?.m_itemData?.m_shared?.m_name;
      return name != null
          ? StationRuleMath.Reached(CompanionJobs.ChestCount(at, name),
              StationRules.MostFor(kind))
          : false;
    }

    /// <summary>
    /// Returns the first conversion, in the station's order, whose input has spare stock and whose
    /// output is below its limit. enough turns true when a conversion with spare input was skipped
    /// only because its output hit the limit.
    /// </summary>
    private static CookingStation.ItemConversion Raw(CookingStation station,
        Container bag, Vector3 at, out bool enough)
    {
      enough = false;
      if (station.m_conversion == null) return null;
      foreach (CookingStation.ItemConversion c in station.m_conversion)
      {
        string from = c?.m_from?.m_itemData?.m_shared?.m_name;
        if (from == null || Spare(at, from) <= 0) continue;
        if (Enough(at, c.m_to, "cookingstation")) enough = true;
        else return c;
      }
      return null;
    }

    // Only a barrel that is actually done. This reads only the two saved numbers it needs.
    private static bool Ready(Fermenter barrel, ZDO zdo, out Fermenter.ItemConversion swap)
    {
      swap = null;
      // The barrel's content is stored as the stable hash of the input prefab name, and the start
      // as DateTime ticks; zero in either means nothing is fermenting.
      int content = zdo.GetInt(ZDOVars.s_content, 0);
      long startTime = zdo.GetLong(ZDOVars.s_startTime, 0L);
      if (content == 0 || startTime == 0L) return false;
      if (ZNet.instance == null) return false;
      // Elapsed seconds use the network time, and the barrel is ready only once this is strictly
      // past the fermentation duration.
      double elapsed = (ZNet.instance.GetTime() - new DateTime(startTime)).TotalSeconds;
      if (elapsed <= barrel.m_fermentationDuration) return false;
      foreach (Fermenter.ItemConversion c in barrel.m_conversion)
        if (c?.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content)
          { swap = c; return true; }
      return false;
    }

    /// <summary>
    /// First conversion whose input has spare stock and whose output is still under the fermenter
    /// limit.
    /// </summary>
    private static Fermenter.ItemConversion MeadBase(Fermenter barrel, Vector3 at)
    {
      if (barrel.m_conversion == null) return null;
      foreach (Fermenter.ItemConversion c in barrel.m_conversion)
      {
        string from = c?.m_from?.m_itemData?.m_shared?.m_name;
        if (from != null && Spare(at, from) > 0 && !Enough(at, c.m_to, "fermenter"))
          return c;
      }
      return null;
    }

    private static bool Covered(Fermenter barrel)
    {
      if (HasRoof == null || Exposed == null) return true;
      return HasRoof(barrel) && !Exposed(barrel);
    }

    /// <summary>
    /// The owner counts only when the owner is the local player; for any other owner, or id 0, this
    /// is null and no cauldron dish is chosen.
    /// </summary>
    private static Player Knower(long ownerId)
    {
      Player me = Player.m_localPlayer;
      return me != null && ownerId != 0L && me.GetPlayerID() == ownerId ? me : null;
    }

    /// <summary>
    /// Candidates are enabled recipes the station level allows, known to the owner, with fewer than
    /// StockTarget already in chests, and with spare stock for every requirement. turn rotates
    /// through them: with 3 candidates and turn 7, 7 % 3 = 1 picks the second.
    /// </summary>
    private static Recipe Dish(CraftingStation cauldron, Container bag, Vector3 at,
        Player knower, int turn)
    {
      if (ObjectDB.instance?.m_recipes == null || knower == null) return null;
      int level = cauldron.GetLevel(true);
      int target = StockTarget();
      List<Recipe> chosen = new List<Recipe>();
      foreach (Recipe r in RecipesFor(cauldron))
      {
        if (r == null || !r.m_enabled || r.m_minStationLevel > level) continue;
        string item = r.m_item.m_itemData.m_shared.m_name;
        if (!knower.IsRecipeKnown(item)) continue;
        // Compares the raw chest count, not the spare amount, against the stock target.
        if (CompanionJobs.ChestCount(at, item) >= target) continue;
        bool cooking = true;
        foreach (Piece.Requirement need in r.m_resources)
        {
          if (need?.m_resItem == null || need.m_amount <= 0) continue;
          if (Spare(at, need.m_resItem.m_itemData.m_shared.m_name) < need.m_amount)
            { cooking = false; break; }
        }
        if (cooking) chosen.Add(r);
      }
      return chosen.Count == 0 ? null : chosen[turn % chosen.Count];
    }

    private static int StockTarget()
    {
      // Falls back to 10 when the config entry is missing.
      return Plugin.CookStockTarget != null ? Plugin.CookStockTarget.Value : 10;
    }

    internal static void Choose(JobState job, Character self, Container bag, long ownerId)
    {
      Vector3 at = job.At;
      Scan(at);
      // Nothing to work nearby: clear the need and look again in 3 seconds.
      if (Stations.Count + Barrels.Count + Cauldrons.Count == 0)
      {
        CompanionJobs.SetNeed(job, null, null);
        job.RestUntil = Time.time + 3f;
        return;
      }
      // Every step stores or takes through chests, so without one the job only reports the need.
      if (CompanionJobs.Chests(at, ownerId).Count == 0)
      {
        CompanionJobs.SetNeed(job, "jobs_need_chest", "");
        job.RestUntil = Time.time + 5f;
        return;
      }
      // A later "jobs_need_room" overwrites any earlier reason, while fire, owner, roof, food and
      // enough reasons are only set when no reason is recorded yet.
      string blockType = null;
      string blockName = null;
      Vector3 from = self.transform.position;

      // The closest to hand, not the ones it found first.
      JobStep step = JobStep.None;
      Component piece = null;
      string what = "";
      float bestFrom = float.MaxValue;

      foreach (CookingStation station in Stations)
      {
        ZDO zdo = CompanionJobs.ZdoOf(station);
        if (zdo == null || job.Skipped(station) || !HasDone(station, zdo)) continue;
        float d = (station.transform.position - from).sqrMagnitude;
        // The first finished station is always taken, then only a strictly nearer one replaces it.
        if (step != JobStep.Collect || d < bestFrom)
          { step = JobStep.Collect; piece = station; what = station.m_name; bestFrom = d; }
      }
      if (step == JobStep.None)
      {
       foreach (Fermenter barrel in Barrels)
      {
        ZDO zdo = CompanionJobs.ZdoOf(barrel);
        if (zdo == null || job.Skipped(barrel) || !Ready(barrel, zdo, out Fermenter.ItemConversion swap)) continue;
        // A ready barrel with no room for its product is passed over, and the room need is
        // recorded.
        if (!CompanionJobs.RoomFor(swap.m_to.gameObject, at, bag, ownerId))
          { blockType = "jobs_need_room"; blockName = ""; continue; }
        piece = barrel; step = JobStep.Tap; what = swap.m_to.m_itemData.m_shared.m_name;
      break;
      }
       }
      if (step == JobStep.None)
      {
       foreach (CookingStation station in Stations)
      {
        ZDO zdo = CompanionJobs.ZdoOf(station);
        if (zdo == null || job.Skipped(station) || !station.m_useFuel || station.m_fuelItem == null) continue;
        // Fuel only at or below half; with a max of 10, a level of 5 is fuelled and 6 is skipped.
        if (zdo.GetFloat(ZDOVars.s_fuel, 0f) > station.m_maxFuel * 0.5f) continue;
        bool enough;
        // Fuel is added only where Raw finds something to cook.
        if (Raw(station, bag, at, out enough) == null) continue;
        string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
        if (Spare(at, fuel) <= 0)
          { blockType = "jobs_need_fuel"; blockName = fuel; continue; }
        piece = station; step = JobStep.Fuel; what = station.m_name;
      break;
      }
       }
      if (step == JobStep.None)
      {
      foreach (CraftingStation pot in Cauldrons)
      {
        if (job.Skipped(pot)) continue;
        // A cauldron that requires fire and reports none is passed over.
        if (pot.m_craftRequireFire && HaveFire != null && !HaveFire(pot))
          { if (blockType == null) { blockType = "jobs_need_fire"; blockName = pot.m_name; } continue; }
        Player owner = Knower(ownerId);
        Recipe dish = Dish(pot, bag, at, owner, job.Turn);
        if (dish == null)
        {
          if (owner == null && blockType == null)
            { blockType = "jobs_need_owner"; blockName = ""; }
          continue;
        }
        if (!CompanionJobs.RoomFor(dish.m_item.gameObject, at, bag, ownerId))
          { blockType = "jobs_need_room"; blockName = ""; continue; }
        piece = pot; step = JobStep.Brew; what = dish.m_item.m_itemData.m_shared.m_name;
      break;
      }
      }
      if (step == JobStep.None)
      {
        // ingredient marks that some station had something to cook; enough marks that food was
        // held back only by the stock limit.
        bool ingredient = false;
        bool enough = false;
      foreach (CookingStation station in Stations)
      {
        ZDO zdo = CompanionJobs.ZdoOf(station);
        if (zdo == null || job.Skipped(station)) continue;
        bool stopped;
        CookingStation.ItemConversion conversion = Raw(station, bag, at, out stopped);
        if (stopped) enough = true;
        if (conversion == null) continue;
        ingredient = true;
        // A full station still counts as having an ingredient, so it does not trigger the food
        // message below.
        if (FreeSlots(station, zdo) == 0) continue;
        if (!Heated(station, zdo))
          { if (blockType == null) { blockType = "jobs_need_fire"; blockName = station.m_name; } continue; }
        if (!CompanionJobs.RoomFor(conversion.m_to.gameObject, at, bag, ownerId))
          { blockType = "jobs_need_room"; blockName = ""; continue; }
        piece = station; step = JobStep.Load; what = conversion.m_from.m_itemData.m_shared.m_name;
        break;
      }
      // Picks between "enough" and "food" only when no station had anything cookable and no other
      // reason was recorded.
      if (step == JobStep.None && !ingredient && Stations.Count > 0 && blockType == null)
      { blockType = enough ? "jobs_need_enough" : "jobs_need_food"; blockName = ""; }
      }
      if (step == JobStep.None)
      {
      foreach (Fermenter barrel in Barrels)
      {
        ZDO zdo = CompanionJobs.ZdoOf(barrel);
        if (zdo == null || job.Skipped(barrel)) continue;
        // Only empty barrels are filled.
        if (zdo.GetInt(ZDOVars.s_content, 0) != 0) continue;

        Fermenter.ItemConversion mead = MeadBase(barrel, at);
        if (mead == null) continue;
        if (!Covered(barrel))
          { if (blockType == null) { blockType = "jobs_need_roof"; blockName = barrel.m_name; } continue; }
        piece = barrel; step = JobStep.Fill; what = mead.m_from.m_itemData.m_shared.m_name;
      break;
      }
      }
      if (step != JobStep.None && piece != null)
      {
        job.Begin(step, piece, what);
        // Collect and Tap clear the shown need; the other steps keep any reason recorded for
        // pieces passed over on the way.
        if (step == JobStep.Collect || step == JobStep.Tap)
          CompanionJobs.SetNeed(job, null, null);
        else
          CompanionJobs.SetNeed(job, blockType, blockName);
        return;
      }
      CompanionJobs.SetNeed(job, blockType, blockName);
      // Nothing to do: show the last reason and retry in 3 seconds.
      job.RestUntil = Time.time + 3f;
    }

    // Go to and work the one it chose
    internal static void Act(JobState job, Character self, Container bag, long ownerId)
    {
      Vector3 at = job.At;
      Component target = job.Target;
      // Claims the target and plays the interact swing, then the cast below relies on Choose
      // having paired each step with that piece type.
      if (target == null) return;
      CompanionJobs.Claim(target);
      CompanionJobs.Swing(self, target.transform.position, "interact");
      switch (job.Step)
      {
        case JobStep.Collect:
          Collect(job, self, (CookingStation)target, bag, at, ownerId);
          break;
        case JobStep.Tap:
          Tap(job, self, (Fermenter)target, bag, at, ownerId);
          break;
        case JobStep.Fuel:
          Fuel(job, (CookingStation)target, bag, at);
          break;
        case JobStep.Brew:
          Brew(job, self, (CraftingStation)target, bag, at, ownerId);
          break;
        case JobStep.Load:
          Load(job, (CookingStation)target, bag, at);
          break;
        case JobStep.Fill:
          Fill(job, (Fermenter)target, bag, at);
          break;
      }
    }

    /// <summary>
    /// Empties every finished slot into storage one item at a time, stopping with a room need at
    /// the first item that cannot be stored.
    /// </summary>
    private static void Collect(JobState job, Character self, CookingStation station,
        Container bag, Vector3 at, long ownerId)
    {
      ZNetView nview = station.GetComponent<ZNetView>();
      ZDO zdo = CompanionJobs.ZdoOf(station);
      if (nview == null || zdo == null || ObjectDB.instance == null) return;
      int taken = 0;
      string lastMade = "";
      for (int i = 0; i < station.m_slots.Length; i++)
      {
        string item = zdo.GetString("slot" + i, "");
        int status = zdo.GetInt("slotstatus" + i, 0);
        if (item == "" || status == 0) continue;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null) continue;
        if (!CompanionJobs.Store(prefab, 1, at, bag, ownerId))
        {
          CompanionJobs.SetNeed(job, "jobs_need_room", "");
          break;
        }
        // Clears the slot string, the float stored under the same key, and the status, then
        // updates the slot visual on every client.
        zdo.Set("slot" + i, "");
        zdo.Set("slot" + i, 0f);
        zdo.Set("slotstatus" + i, 0);
        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
        lastMade = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? item;
        CompanionJobs.Note(job, status == 2 ? "jobs_log_burnt" : "jobs_log_cooked", lastMade, 1);
        taken++;
      }
      // With nothing taken the station is rested for 20 seconds. Otherwise experience equals the
      // items taken, capped at 4.
      if (taken == 0) { job.Rest(station, 20f); return; }
      CompanionLevels.Earn(self, Mathf.Min(4f, taken));
    }

    private static void Tap(JobState job, Character self, Fermenter barrel,
        Container bag, Vector3 at, long ownerId)
    {
      ZDO zdo = CompanionJobs.ZdoOf(barrel);
      // Readiness is checked again, since the barrel can change between Choose and Act.
      if (zdo == null || !Ready(barrel, zdo, out Fermenter.ItemConversion swap)) return;
      zdo.Set(ZDOVars.s_content, 0);
      zdo.Set(ZDOVars.s_startTime, 0L);
      zdo.Set(ZDOVars.s_cheatedQueued, false);
      // At least one item is produced. Items that cannot be stored drop one unit above the barrel.
      int amount = Mathf.Max(1, swap.m_producedItems);
      for (int i = 0; i < amount; i++)
      {
        if (CompanionJobs.Store(swap.m_to.gameObject, 1, at, bag, ownerId)) continue;
        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(swap.m_to.gameObject,
            barrel.transform.position + Vector3.up, Quaternion.identity));
      }
      CompanionJobs.Note(job, "jobs_log_tapped", swap.m_to.m_itemData.m_shared.m_name, amount);
      CompanionLevels.Earn(self, 2f);
    }

    private static void Fuel(JobState job, CookingStation station, Container bag, Vector3 at)
    {
      ZNetView nview = station.GetComponent<ZNetView>();
      ZDO zdo = CompanionJobs.ZdoOf(station);
      if (nview == null || zdo == null || station.m_fuelItem == null) return;
      string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
      // Fuel needed rounds down: with a max of 10 and 3.6 held this is 6, and at most the spare
      // fuel is given.
      int need = Mathf.FloorToInt(station.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0f));
      int spare = Spare(at, fuel);
      int given = 0;
      for (int i = 0; i < Mathf.Min(need, spare); i++)
      {
        // Each fuel item taken is sent as one RPC_AddFuel, and the loop stops at the first failed
        // take.
        if (CompanionJobs.PantryTake(bag, at, fuel, 1) != 1) break;
        nview.InvokeRPC("RPC_AddFuel");
        given++;
      }
      if (given == 0) job.Rest(station, 30f);
    }

    private static void Load(JobState job, CookingStation station, Container bag, Vector3 at)
    {
      ZNetView nview = station.GetComponent<ZNetView>();
      ZDO zdo = CompanionJobs.ZdoOf(station);
      if (nview == null || zdo == null) return;
      int free = FreeSlots(station, zdo);
      int loaded = 0;
      // Raw is asked again for each free slot, so every slot reconsiders spare stock and limits.
      for (int i = 0; i < free; i++)
      {
        bool stopped;
        CookingStation.ItemConversion conversion = Raw(station, bag, at, out stopped);
        if (conversion == null) break;
        string raw = conversion.m_from.m_itemData.m_shared.m_name;
        if (CompanionJobs.PantryTake(bag, at, raw, 1) != 1) break;
        // The cooking station is sent the input prefab name, while Fill sends its stable hash.
        nview.InvokeRPC("RPC_AddItem", conversion.m_from.gameObject.name, false);
        loaded++;
      }
      if (loaded == 0) job.Rest(station, 20f);
    }

    private static void Fill(JobState job, Fermenter barrel, Container bag, Vector3 at)
    {
      ZNetView nview = barrel.GetComponent<ZNetView>();
      ZDO zdo = CompanionJobs.ZdoOf(barrel);
      // Only an empty barrel is filled, one input item at a time; no base or no item rests it for
      // 30 seconds.
      if (nview == null || zdo == null || zdo.GetInt(ZDOVars.s_content, 0) != 0) return;
      Fermenter.ItemConversion mead = MeadBase(barrel, at);
      if (mead == null || CompanionJobs.PantryTake(bag, at, mead.m_from.m_itemData.m_shared.m_name, 1) != 1)
        { job.Rest(barrel, 30f); return; }

      nview.InvokeRPC("RPC_AddItem", mead.m_from.gameObject.name.GetStableHashCode(), false);
      CompanionJobs.Note(job, "jobs_log_filled", mead.m_from.m_itemData.m_shared.m_name, 1);
    }

    private static void Brew(JobState job, Character self, CraftingStation cauldron,
        Container bag, Vector3 at, long ownerId)
    {
      // The dish is chosen again with the current turn, and the turn then advances so the next
      // brew rotates to the next candidate.
      Recipe dish = Dish(cauldron, bag, at, Knower(ownerId), job.Turn);
      job.Turn++;
      if (dish == null) { job.Rest(cauldron, 20f); return; }
      foreach (Piece.Requirement need in dish.m_resources)
      {
        if (need?.m_resItem == null || need.m_amount <= 0) continue;
        CompanionJobs.PantryTake(bag, at, need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
      }
      // At least one item is made; items that cannot be stored drop one unit above the cauldron.
      int made = Mathf.Max(1, dish.m_amount);
      for (int i = 0; i < made; i++)
      {
        if (CompanionJobs.Store(dish.m_item.gameObject, 1, at, bag, ownerId)) continue;
        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(dish.m_item.gameObject,
            cauldron.transform.position + Vector3.up, Quaternion.identity));
      }
      cauldron.m_craftItemDoneEffects.Create(cauldron.transform.position,
          Quaternion.identity, null);
      CompanionLevels.Earn(self, 3f);
      CompanionJobs.Note(job, "jobs_log_brewed", dish.m_item.m_itemData.m_shared.m_name, made);
      job.RestUntil = Time.time + BrewSeconds;
    }
  }
}
