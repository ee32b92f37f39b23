/*
 * Lets the local player spend items from a hotbar slot to shorten the remaining growth of a plant
 * or the regrowth of a picked forage object, using item-to-seconds rules loaded from YAML. A
 * Harmony prefix on Player.UseHotbarItem calls UseHotbar, which checks the slot item against the
 * rules and finds the hovered target. If this client owns the target's network object it calls
 * Apply at once; otherwise it passes the request to FertilizerOwnership.Request. Apply recomputes
 * the remaining time, removes only the items needed, then lets FarmingSkillSystem credit the time
 * before animating and spawning effects. A tooltip postfix shows each item's seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Groundwork;

internal static class FertilizerSystem
{
    // Maps fertilizer item prefabs to seconds of growth or regrowth per item.
    internal const string FileName = "fertilizer.yml";

    internal const string DefaultYaml =
        "# Seconds of growth or regrowth advanced per item from the selected hotbar stack.\n" +
        "Pukeberries: 1000\n" +
        "RottenMeat: 500\n" +
        "# Optional FineDining items\n" +
        "FineDining_RottenProduce: 500\n" +
        "FineDining_RottenFood: 1000\n";

    /// <summary>
    /// Duplicate key checking makes a repeated item name a parse error instead of letting the later
    /// value silently win.
    /// </summary>
    private static readonly IDeserializer Parser = new DeserializerBuilder()
        .WithDuplicateKeyChecking()
        .Build();

    /// <summary>
    /// TryApplyRules replaces this whole dictionary only after a successful parse, so an invalid
    /// file leaves the previous rules in force.
    /// </summary>
    private static Dictionary<string, int> rules = new(StringComparer.Ordinal);
    /// <summary>
    /// True only while Apply runs; UseHotbar and Apply both refuse to start while it is set.
    /// </summary>
    private static bool applying;
    /// <summary>
    /// These delegates and field refs are bound once to non-public game members so that calls later
    /// need no per-use reflection.
    /// </summary>
    private static readonly Action<Humanoid, GameObject> Animate =
        AccessTools.MethodDelegate<Action<Humanoid, GameObject>>(
            AccessTools.DeclaredMethod(typeof(Humanoid), "DoInteractAnimation", [typeof(GameObject)]));
    private static readonly Action<Pickable> UpdateRespawn =
        AccessTools.MethodDelegate<Action<Pickable>>(
            AccessTools.DeclaredMethod(typeof(Pickable), "UpdateRespawn", Type.EmptyTypes));
    private static readonly AccessTools.FieldRef<Pickable, long> PickedTime =
        AccessTools.FieldRefAccess<Pickable, long>("m_pickedTime");
    private static readonly AccessTools.FieldRef<Plant, float> SpawnTime =
        AccessTools.FieldRefAccess<Plant, float>("m_spawnTime");

    internal static bool Enabled => GroundworkPlugin.Settings.Farming.EnableFertilizer?.Value == GroundworkPlugin.Toggle.On;

    internal static void ClearRules() => rules.Clear();

    internal static bool TryApplyRules(string yaml)
    {
        try
        {
            // An empty document deserializes to null, hence the explicit error; "{}" yields an
            // empty map and so disables every fertilizer.
            var parsed = Parser.Deserialize<Dictionary<string, int>>(yaml) ??
                         throw new InvalidDataException("Expected a mapping. Use {} for no fertilizers.");
            foreach (var rule in parsed)
            {
                // Keys must match prefab names exactly, so " RottenMeat" or a zero or negative
                // value rejects the whole file.
                if (string.IsNullOrWhiteSpace(rule.Key) || rule.Key != rule.Key.Trim() || rule.Value <= 0)
                {
                    throw new InvalidDataException("Expected an exact item prefab and positive whole seconds at '" + rule.Key + "'.");
                }
            }
            rules = parsed;
            return true;
        }
        catch (Exception exception)
        {
            GroundworkPlugin.ModLogger.LogWarning("Invalid fertilizer.yml. " + exception.GetBaseException().Message);
            return false;
        }
    }

    internal static bool TryGetSeconds(ItemDrop.ItemData item, out int seconds)
    {
        seconds = 0;
        if (!Enabled || item == null || rules.Count == 0) return false;
        // Uses the item's drop prefab, falling back to an ObjectDB lookup by shared item data when
        // that is unset.
        var prefab = item.m_dropPrefab;
        if (!prefab && (!ObjectDB.instance || item.m_shared == null ||
                        !ObjectDB.instance.TryGetItemPrefab(item.m_shared, out prefab)))
        {
            return false;
        }
        return prefab && rules.TryGetValue(prefab.name, out seconds);
    }

    /// <summary>
    /// A Plant under the cursor wins; otherwise a picked-pickable hover proxy resolves to its
    /// pickable, which is returned only if it is a foraging target or a cultivated pickable.
    /// </summary>
    internal static Component HoverTarget(Player player)
    {
        var hover = player.GetHoverObject();
        if (!hover) return null;
        var plant = hover.GetComponentInParent<Plant>();
        if (plant) return plant;
        var proxy = hover.GetComponentInParent<PickedPickableRespawnHoverProxy>();
        var pickable = proxy?.Target ?? hover.GetComponentInParent<Pickable>();
        return FarmingSkillSystem.IsForagingTarget(pickable) || ScytheHarvestSystem.IsCultivatedPickable(pickable)
            ? pickable
            : null;
    }

    internal static bool CanReach(Player player, Component target) =>
        !player.IsDead() && !player.IsTeleporting() &&
        !player.InCutscene() &&
        Vector3.Distance(player.transform.position, target.transform.position) <= player.m_maxInteractDistance &&
        PrivateArea.CheckAccess(target.transform.position, 0f, false, false);

    /// <summary>
    /// Yields the seconds still left to grow or respawn; waitingForPlant is set only when a plant
    /// is too fresh to judge.
    /// </summary>
    private static bool TryGetRemaining(Component target, ZDO zdo, out float remaining, out bool waitingForPlant)
    {
        remaining = 0f;
        waitingForPlant = false;
        if (target is Plant plant)
        {
            if (plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0) return false;
            var plantedAge = GameAccess.TimeSincePlanted(plant);
            // The plant must be more than ten seconds past both planting and spawning before its
            // health can be read.
            if (plantedAge < 10.0 || Time.time - SpawnTime(plant) <= 10f)
            {
                waitingForPlant = true;
                return false;
            }
            // Refreshing health first makes GetStatus reflect the current planted age rather than
            // a stale value.
            plant.UpdateHealth(plantedAge);
            return plant.GetStatus() == Plant.Status.Healthy &&
                   FarmingSkillSystem.TryGetPlantRemainingGrowthSeconds(plant, out remaining);
        }
        var pickable = (Pickable)target;
        // A pickable qualifies only when it is picked and enabled, needs no cultivation, has its
        // respawn timer running, agrees with its ZDO, has no spawn check and has a known picked
        // time.
        if (!FarmingSkillSystem.IsForagingTarget(pickable) || !pickable.GetPicked() ||
            pickable.GetEnabled != 1 || SoilDepletion.NeedsCultivation(pickable) ||
            !pickable.IsInvoking("UpdateRespawn") ||
            !zdo.GetBool(ZDOVars.s_picked, pickable.m_defaultPicked) ||
            !zdo.GetBool(ZDOVars.s_enabled, true) || pickable.m_spawnCheck != null ||
            !FarmingSkillSystem.TryGetPickableRespawnTiming(pickable, out var timing) ||
            !timing.HasPickedTime) return false;
        remaining = timing.RemainingSeconds;
        return true;
    }

    internal static void Unavailable(Player player, bool waitingForPlant = false)
    {
        ((Character)player).Message(MessageHud.MessageType.Center,
            waitingForPlant
                ? GroundworkLocalization.Text("groundwork_fertilizer_wait_for_plant",
                    "Wait a moment for the plant's health check, then try fertilizing again.")
                : GroundworkLocalization.Text("groundwork_fertilizer_unavailable", "This target cannot be fertilized right now."));
    }

    /// <summary>
    /// The result is the Harmony prefix result: true lets the game use the hotbar item, false
    /// suppresses it. Anything that is not a fertilizer aimed at a valid target falls through to
    /// the game.
    /// </summary>
    internal static bool UseHotbar(Player player, int index)
    {
        // Hotbar keys 1 to 8 map to columns 0 to 7 of inventory row 0.
        if (!Enabled || player != Player.m_localPlayer || index is < 1 or > 8) return true;
        var slot = player.GetInventory().GetItemAt(index - 1, 0);
        if (!TryGetSeconds(slot, out var seconds)) return true;
        var target = HoverTarget(player);
        if (!target) return true;
        var view = target.GetComponent<ZNetView>();
        // Once a fertilizer target is aimed at, the game's own use is suppressed even while busy
        // or unavailable.
        if (applying || FertilizerOwnership.Waiting) return false;
        var waitingForPlant = false;
        // An owner applies directly; a non-owner asks for ownership only after its own reach and
        // remaining-time checks pass, so requests are not sent for targets that would fail.
        if (!view || !view.IsValid()) Unavailable(player);
        else if (view.IsOwner()) Apply(player, target, view, slot, index);
        else if (CanReach(player, target) &&
                 TryGetRemaining(target, view.GetZDO(), out var remaining, out waitingForPlant) &&
                 remaining > 0f && !float.IsInfinity(remaining))
        {
            FertilizerOwnership.Request(player, target, view, slot, index);
        }
        else Unavailable(player, waitingForPlant);
        return false;
    }

    /// <summary>
    /// Every precondition is checked again because this can run after an ownership request, when
    /// the slot, stack or target may have changed.
    /// </summary>
    internal static void Apply(Player player, Component target, ZNetView view, ItemDrop.ItemData item,
        int index)
    {
        var inventory = player.GetInventory();
        if (applying || !view.IsValid() || !view.IsOwner() || inventory.GetItemAt(index - 1, 0) != item ||
            !TryGetSeconds(item, out var seconds) || item.m_stack <= 0 || !CanReach(player, target))
        {
            Unavailable(player);
            return;
        }
        applying = true;
        try
        {
            var zdo = view.GetZDO();
            if (!TryGetRemaining(target, zdo, out var remaining, out var waitingForPlant) ||
                !(remaining > 0f) || float.IsInfinity(remaining))
            {
                Unavailable(player, waitingForPlant);
                return;
            }
            var stack = item.m_stack;
            // E.g. remaining 1500 s, 1000 s per item, stack 5: ceil(1.5) gives 2 items and 1500 s
            // credited, which is complete. With a stack of 1: 1 item and 1000 s, which is not
            // complete.
            var neededItems = (int)Math.Min(stack, Math.Ceiling(remaining / (double)seconds));
            var creditedSeconds = Math.Min(remaining, (double)seconds * neededItems);
            var creditComplete = creditedSeconds >= remaining;
            // The credit is prepared before payment, but the returned action runs only after the
            // items are removed.
            var finishFarmingCredit = FarmingSkillSystem.PrepareFertilizerCredit(target, zdo,
                creditedSeconds, creditComplete);
            try
            {
                // If removal reports failure, nothing is credited; the finally block still clears
                // the flag.
                if (!inventory.RemoveItem(item, neededItems)) return;
            }
            catch (Exception exception)
            {
                // An inventory listener may fail after the removal has already happened;
                // rethrow only when the items were not actually removed.
                var wasCommitted = neededItems == stack
                    ? !inventory.ContainsItem(item)
                    : item.m_stack == stack - neededItems;
                if (!wasCommitted) throw;
                GroundworkPlugin.ModLogger.LogWarning(
                    "Fertilizer inventory listener failed after payment. " + exception.GetBaseException().Message);
            }
            finishFarmingCredit();
            // Cheated fertilizer marks the target's ZDO as cheated unless cheat checks are
            // bypassed.
            if (item.m_cheated && !GameAccess.BypassCheatChecks) GameAccess.SetCheated(zdo, true);
            var position = target.transform.position;
            Animate(player, target.gameObject);
            if (target is Pickable pickable)
            {
                // The local picked-time field is reloaded from the ZDO after crediting so the
                // pickable's own respawn logic sees the new value.
                PickedTime(pickable) = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
                // A complete credit runs the respawn check at once instead of waiting for the next
                // scheduled invoke.
                if (creditComplete) UpdateRespawn(pickable);
            }
            else if (creditComplete && target is Plant plant &&
                     GameAccess.TimeSincePlanted(plant) > GameAccess.GrowTime(plant))
                plant.Grow();
            SpawnEffect("vfx_GuckSackHit", position);
            SpawnEffect("sfx_GuckSackHit", position);
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// A missing effect prefab is skipped without error.
    /// </summary>
    private static void SpawnEffect(string name, Vector3 position)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab) UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem), typeof(int))]
internal static class FertilizerHotbarPatch
{
    private static bool Prefix(Player __instance, int index)
        => FertilizerSystem.UseHotbar(__instance, index);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class FertilizerTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        // Appending tooltips are left unchanged, so the fertilizer line is added only to a
        // standalone tooltip.
        if (!appending && FertilizerSystem.TryGetSeconds(item, out var seconds))
        {
            __result += "\n\n" + GroundworkLocalization.Format(
                "groundwork_fertilizer_tooltip",
                "Fertilizer · {0} per item\nAim at a growing plant or regrowing forage and press this item's hotbar key. Uses only what is needed from this stack.",
                GroundworkLocalization.FormatDuration(seconds));
        }
    }
}
