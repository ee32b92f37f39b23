using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches;

/// <summary>
/// Mends the damaged structures around the player, per the area-repair setting.
/// When repair-joined is set (the server is running with it — a synced flag), one press also mends
/// every piece joined to the one repaired, even out past the setting's reach.
/// </summary>
[HarmonyPatch]
internal static class AreaRepairPatches
{
    /// <summary>The most pieces one press mends, even when more lie within the setting's reach.</summary>
    private const int MostPiecesPerPress = 200;

    /// <summary>The most pieces one press walks from the joins, before answering with what it has.</summary>
    internal const int MostPiecesWalked = 2000;

    /// <summary>How near two faces may lie and still be one join — a fraction of a metre, well under any join's width.</summary>
    internal const float Touch = 0.1f;

    /// <summary>Cached layer mask of the piece layers.</summary>
    private static int _pieceMask;

    /// <summary>How many pieces the last walk passed round, for the line saying what it did.</summary>
    private static int _walked;

    /// <summary>The exact game call, reached without reflecting every try.</summary>
    private static readonly System.Func<Player, float> BuildStamina =
        SafeAccess.Call<System.Func<Player, float>>(typeof(Player), "GetBuildStamina");

    /// <summary>Pieces the last sweep found in range, near to far.</summary>
    private static readonly List<WearNTear> Found = new();
    /// <summary>The same as a set, so no piece is listed twice.</summary>
    private static readonly HashSet<WearNTear> Taken = new();

    /// <summary>One result array, reused, so the check does not drag the garbage collector about.</summary>
    private static readonly Collider[] Near = new Collider[256];

    /// <summary>
    /// Zero means not yet looked up; the mask is fetched once and then cached.
    /// </summary>
    private static int PieceMask => _pieceMask == 0
        ? _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid")
        : _pieceMask;

    /// <summary>Whether the server is running with repair-joined, from what it sent down with the level data.</summary>
    internal static Synced<bool>? RepairJoined;

    internal static bool Connected => RepairJoined is { Value: true };

    /// <summary>
    /// The configured radius, scaled by the building skill's reach; zero when the setting is
    /// missing.
    /// </summary>
    internal static float Radius =>
        Plugin.AreaRepairRadius is { } radius ? radius.Value * Content.BuildingSkill.RepairReach() : 0f;

    internal static bool On => Radius > 0f;

    /// <summary>Once, so one fault does not say the same thing on every press.</summary>
    private static bool _failed;

    /// <summary>After the player has tried a repair — the game's own per-piece cost and tool wear are already paid for one.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    static void RepairAround(Player __instance, ItemDrop.ItemData toolItem)
    {
        try
        {
            Sweep(__instance, toolItem);
        }
        catch (Exception ex)
        {
            // Only the first error is logged, and every later press still tries the sweep.
            if (_failed)
                return;
            _failed = true;
            Plugin.Log.LogError("Area structure repair hit an error: " + ex);
        }
    }

    private static void Sweep(Player player, ItemDrop.ItemData? toolItem)
    {
        var radius = Radius;
        var joined = Connected;
        // Joined repair works with a zero radius, mending only through the aimed piece.
        if (radius <= 0f && !joined)
            return;
        // Only the local player in build mode; other players' repairs would sweep this client's
        // world.
        if (toolItem == null || player == null || player != Player.m_localPlayer || !player.InPlaceMode())
            return;

        var own = player.transform.position;
        var hovering = player.GetHoveringPiece();
        Gather(player, own, radius, hovering, joined);

        var cost = toolItem.m_shared.m_attack.m_attackEitr;
        // Counted before mending, so the log line reports what was found, not what was mended.
        var inRange = Found.Count;
        var mended = 0;
        string? until = null;

        foreach (var wear in Found)
        {
            if (wear == null)
                continue;
            if (mended >= MostPiecesPerPress)
            {
                until = "the most pieces one press mends is " + MostPiecesPerPress;
                break;
            }

            // Asked on every piece, since the cost may change as stamina and skill change.
            var staminaCost = BuildStamina != null ? BuildStamina(player) : 0f;
            if (staminaCost > 0f && !player.HaveStamina(staminaCost))
            {
                until = "stamina ran out";
                break;
            }
            if (cost > 0f && !player.HaveEitr(cost))
            {
                until = "eitr ran out";
                break;
            }
            if (toolItem.m_shared.m_useDurability && toolItem.m_durability <= 0f)
            {
                until = "the tool wore out";
                break;
            }

            var piece = wear.GetComponent<Piece>();
            // A piece whose Repair fails is skipped at no cost to the player.
            if (piece == null || !wear.Repair())
                continue;

            mended++;
            if (piece.m_placeEffect != null)
                piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, player.GetZDOID());
            player.UseStamina(staminaCost);
            player.UseEitr(cost);
            if (toolItem.m_shared.m_useDurability)
                toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }

        // Emptied so the list keeps no pieces between presses.
        Found.Clear();
        Plugin.Detail("Area repair swept " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " metres from the player" +
                      (joined ? " and " + _walked + " piece(s) joined to the one repaired" : "") + ", found " + inRange +
                      " damaged piece(s) in range and mended " + mended + (until != null ? ", then stopped because " + until : "") + ".");
        if (mended > 0)
            player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("rest_arearepair", mended));
    }

    /// <summary>All damaged pieces in range of the middle one, and of those joined to it however far out, nearest first.</summary>
    private static void Gather(Player player, Vector3 centre, float radius, Piece? hovering, bool joined)
    {
        Found.Clear();
        Taken.Clear();
        _walked = 0;

        var free = player.PlacementCostDisabled;
        // With this world key set, pieces mend without a workbench near them.
        var anywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        var pieces = WearNTear.GetAllInstances();

        if (radius > 0f && pieces != null)
        {
            var squared = radius * radius;
            foreach (var wear in pieces)
            {
                if (wear == null)
                    continue;
                // Squared distances, so no square root is taken for each piece.
                if ((wear.transform.position - centre).sqrMagnitude > squared)
                    continue;
                Take(wear, centre, hovering, free, anywhere);
            }
        }

        if (joined && hovering != null)
        {
            var start = hovering.GetComponent<WearNTear>();
            if (start != null)
            {
                // Joined pieces go through the same checks, so they are held to the workbench and
                // ward rules as well.
                foreach (var wear in Walk(start))
                    Take(wear, centre, hovering, free, anywhere);
            }
        }

        // Nearest first, so when a cap or resource stops the press, the nearest pieces are the
        // ones mended.
        Found.Sort((a, b) =>
        {
            var offA = a.transform.position - centre;
            var offB = b.transform.position - centre;
            return offA.sqrMagnitude.CompareTo(offB.sqrMagnitude);
        });
        Taken.Clear();
    }

    /// <summary>Puts one damaged piece on the list, if it qualifies and is not on it already.</summary>
    private static void Take(WearNTear? wear, Vector3 centre, Piece? hovering, bool free, bool anywhere)
    {
        if (wear == null || Taken.Contains(wear))
            return;
        // Pieces at 99.9% health or more count as whole.
        if (wear.GetHealthPercentage() >= 0.999f)
            return;
        var piece = wear.GetComponent<Piece>();
        // The aimed piece is left out, since the game's own repair already handled it.
        if (piece == null || piece == hovering || !piece.IsPlacedByPlayer() || Content.Plans.IsPlan(piece))
            return;
        if (!free && piece.m_craftingStation != null && !anywhere &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, centre))
            return;
        // Pieces under a ward the player cannot use are skipped.
        if (!PrivateArea.CheckAccess(wear.transform.position))
            return;
        Taken.Add(wear);
        Found.Add(wear);
    }

    /// <summary>Every placed piece joined to this one, across as many others as it takes, the one it began at first.</summary>
    internal static List<WearNTear> Walk(WearNTear start)
    {
        var done = new List<WearNTear>();
        var queued = new HashSet<WearNTear> { start };
        var waiting = new Queue<WearNTear>();
        waiting.Enqueue(start);

        var layers = PieceMask;
        // The count includes queued pieces, so the walk stops before it has queued more than
        // 2,000.
        while (waiting.Count > 0 && queued.Count < MostPiecesWalked)
        {
            var here = waiting.Dequeue();
            if (here == null)
                continue;
            done.Add(here);

            foreach (var collider in here.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                    continue;
                var bounds = collider.bounds;
                // Each face is pushed out by Touch, so pieces a few centimetres apart still count
                // as touching.
                bounds.Expand(Touch * 2f);
                // Fills the shared array of 256; any overlaps past that are not seen from this
                // collider.
                var count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Near, Quaternion.identity, layers, QueryTriggerInteraction.Ignore);
                for (var i = 0; i < count; i++)
                {
                    var hit = Near[i];
                    // Colliders on a rigidbody are not counted, so loose physics objects do not
                    // join pieces together.
                    if (hit == null || hit.attachedRigidbody != null)
                        continue;
                    var other = hit.GetComponentInParent<WearNTear>();
                    // Several colliders of one piece resolve to the same WearNTear; the set queues
                    // it only once.
                    if (other == null || !queued.Add(other))
                        continue;
                    if (queued.Count > MostPiecesWalked)
                        break;
                    waiting.Enqueue(other);
                }
            }
        }

        _walked = done.Count;
        return done;
    }
}
