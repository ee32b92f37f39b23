using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

// A companion's two jobs. A companion has none until you bind it: stand by a Garden
// sign, the plot it marks is its garden to mind, a cooking station or a cauldron is
// its kitchen to feed. The anchor is a placed piece, so it survives restarts.
// Everything no-ops while the jobs toggle or the companions toggle is off.
internal static class CompanionJobs
{
    // Read back (and faced) by CompanionView and CompanionBehaviour.
    internal const string JobKey = "MP_Job";
    internal const string AtKey = "MP_JobAt";
    // What it last did, for the board.
    internal const string LogKey = "MP_JobLog";
    // What it is short of right now, for the board and HoverLine.
    internal const string NeedKey = "MP_JobNeed";

    internal const string BindRpc = "MP_CompanionJob";
    internal const string SignPrefab = "MP_GardenSign";
    internal const string BoardPrefab = "MP_HouseholdBoard";
    private const string BaseSign = "sign";
    private static readonly List<Piece> JobPieces = new(); // the garden sign and the board

    // A hearth counts as a kitchen within this; the Cauldron is the station itself.
    internal const float KitchenRadius = 8f;

    // How near its owner a following companion has to stand to be given a job, and
    // the chest range when none is configured.
    internal const float BindReach = 20f;
    private const float AnchorSnap = 0.3f; // placed pieces sit with floats; this is enough
    private const float AnchorSearch = 3f;
    private const int LogLines = 6;

    // Its piece mask, built once (several queries a tick and every board read).
    private static int _pieceMask;

    /// <summary>
    /// Both toggles must exist and be on; a missing config entry counts as off.
    /// </summary>
    internal static bool On => Plugin.CompanionJobs != null && Plugin.CompanionJobs.Value
                               && Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;

    // Both jobs take from and store into nearby chests, all guarded by one range.
    internal static float ChestRange => Plugin.ChestSearchRange == null
        ? BindReach : Plugin.ChestSearchRange.Value;

    internal static void Register()
    {
        // A failure here leaves the jobs without a sign or board but keeps the plugin loading.
        try
        {
            RegisterPiece(SignPrefab, "jobs_sign_name", "jobs_sign_desc", PieceCategories.Misc, 1f, 4,
                isBoard: false);
            RegisterPiece(BoardPrefab, "jobs_board_name", "jobs_board_desc", PieceCategories.Furniture, 1.5f, 8,
                isBoard: true);
            ApplyPieces();
            ConfigSync.Changed += ApplyPieces;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not make the Garden sign and the Household board, so companion jobs "
                                  + "have no garden anchor or board. " + e.Message);
        }
    }

    // One clone of the base sign. Its Sign component is swapped for the piece's own
    // behaviour (GardenSign or HouseholdBoard), and the board is scaled up.
    private static void RegisterPiece(string name, string title, string description, string category,
        float scale, int wood, bool isBoard)
    {
        if (PrefabManager.Instance.GetPrefab(BaseSign) == null)
        {
            Plugin.Log.LogWarning($"Could not find '{BaseSign}', so the {Loc.En(title)} will be unavailable.");
            return;
        }
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, BaseSign);
        if (clone == null || clone.GetComponent<Piece>() == null)
        {
            Plugin.Log.LogWarning($"Could not clone '{BaseSign}', so the {Loc.En(title)} will be unavailable.");
            return;
        }
        Sign sign = clone.GetComponent<Sign>();
        // The Sign component is removed so the clone does not act as a vanilla sign; GardenSign or
        // HouseholdBoard takes over interaction.
        if (sign != null) UnityEngine.Object.DestroyImmediate(sign);
        // Approximately avoids rescaling the sign that keeps scale 1.
        if (!Mathf.Approximately(scale, 1f)) clone.transform.localScale = Vector3.one * scale;
        if (isBoard) clone.AddComponent<HouseholdBoard>();
        else clone.AddComponent<GardenSign>();

        // fixReference is false: the clone already holds live references copied from the base
        // sign, so there is nothing to resolve.
        CustomPiece piece = new(clone, fixReference: false, new PieceConfig
        {
            Name = Loc.Token(title),
            Description = Loc.Token(description),
            PieceTable = PieceTables.Hammer,
            Category = category,
            CraftingStation = CraftingStations.Workbench,
            Requirements = new RequirementConfig[] { new() { Item = "Wood", Amount = wood, Recover = true } }
        });
        // When the piece manager turns the piece down it is never kept in JobPieces, so
        // ApplyPieces never enables or disables it.
        if (!PieceManager.Instance.AddPiece(piece)) return;

        if (piece.Piece != null)
        {
            JobPieces.Add(piece.Piece);
            Plugin.Log.LogInfo($"Registered the {Loc.En(title)}.");
        }
    }

    internal static void ApplyPieces()
    {
        bool on = On;
        // The pieces are turned off in the hammer with the toggles, not removed, so placed signs
        // and boards stay in the world.
        foreach (Piece piece in JobPieces) if (piece != null) piece.m_enabled = on;
    }

    // True when a living companion has a cook job anchored near this spot.
    internal static bool CookTends(Vector3 pos)
    {
        foreach (Character bot in Character.GetAllCharacters())
        {
            if (bot == null || bot.IsDead() || bot.IsPlayer()) continue;
            ZNetView view = bot.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            if (Read(view.GetZDO(), out Vector3 at) != JobKind.Cook) continue;
            // This is KitchenRadius squared, 64, compared against the squared distance so no root
            // is taken.
            if ((at - pos).sqrMagnitude <= KitchenRadius * KitchenRadius) return true;
        }
        return false;
    }

    internal static JobKind Read(ZDO zdo, out Vector3 at)
    {
        at = Vector3.zero;
        if (zdo == null) return JobKind.None;
        int k = zdo.GetInt(JobKey, 0);
        // Any stored kind other than Gardener or Cook, including a stale or future value, reads as
        // no job, so callers only ever see the two kinds or None.
        if (k != (int)JobKind.Gardener && k != (int)JobKind.Cook) return JobKind.None;
        at = zdo.GetVec3(AtKey, Vector3.zero);
        // A job at the world origin reads as no job, because Vector3.zero is also the "unset"
        // value for AtKey and the release path writes it.
        return at == Vector3.zero ? JobKind.None : (JobKind)k;
    }

    // What work a placed piece can anchor, and the piece itself. Kind None otherwise.
    internal static JobKind KindOf(GameObject go, out Component anchor)
    {
        anchor = null;
        if (go == null) return JobKind.None;
        // The order decides the kind: a GardenSign wins over a cooking station, and a station over
        // a fermenter, when a piece carries more than one.
        GardenSign garden = go.GetComponentInParent<GardenSign>();
        if (garden != null) { anchor = garden; return JobKind.Gardener; }
        // Any cooking station is a kitchen.
        if (go.GetComponentInParent<CookingStation>() is CookingStation station) { anchor = station; return JobKind.Cook; }
        // A fermenter is not a cooking station but is kitchen work all the same.
        if (go.GetComponentInParent<Fermenter>() is Fermenter vat) { anchor = vat; return JobKind.Cook; }
        // A cauldron is a CraftingStation, not a CookingStation, so it is told apart by its piece
        // name token; a renamed token would leave it a plain crafting station.
        if (go.GetComponentInParent<CraftingStation>() is CraftingStation cauldron && IsCauldron(cauldron))
        { anchor = cauldron; return JobKind.Cook; }
        return JobKind.None;
    }

    internal static bool IsCauldron(CraftingStation station) =>
        station != null && station.m_name == "$piece_cauldron";

    internal static Vector3 SpotOf(Component anchor)
    {
        if (anchor == null) return Vector3.zero;
        Piece piece = anchor.GetComponentInParent<Piece>();
        return piece != null ? piece.transform.position : anchor.transform.position;
    }

    // Somebody's placed build, not a plan, so a plan cannot take a job.
    internal static bool Placed(Component anchor)
    {
        if (anchor == null) return false;
        Piece piece = anchor.GetComponentInParent<Piece>();
        // Plans are turned away here, so a plan can neither take a job nor show the hover lines,
        // even though it is a Piece with a view.
        if (piece == null || !piece.IsPlacedByPlayer() || Plans.IsPlan(piece)) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        return view != null && view.IsValid();
    }

    private static readonly Collider[] Hits = new Collider[256];
    internal static int PieceMask
    {
        get
        {
            // Zero means "not built yet", so the mask is built on first use, and built again only
            // if those layers all came out missing.
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid");
            return _pieceMask;
        }
    }

    // The placed anchor of this kind on this spot, if any. A scan, cached for a
    // while on the job (RefreshAnchor) rather than run every tick.
    internal static Component FindAnchor(JobKind kind, Vector3 at)
    {
        // The hit buffer is shared and holds 256; past that, further colliders in the sphere are
        // never seen. Triggers count too, as some pieces are only trigger colliders.
        int count = Physics.OverlapSphereNonAlloc(at, AnchorSearch, Hits, PieceMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            Collider hit = Hits[i];
            if (hit == null) continue;
            if (KindOf(hit.gameObject, out Component found) != kind || found == null) continue;
            // The anchor must sit on the stored spot itself, within AnchorSnap, not just inside
            // the 3 m sphere, so a second station nearby does not take the job over.
            if (Vector3.Distance(SpotOf(found), at) >= AnchorSnap) continue;
            if (!Placed(found)) continue;
            return found;
        }
        return null;
    }

    // The build's name, for the board (the Garden sign, the Hearth).
    internal static string AnchorName(Component anchor)
    {
        if (anchor == null) return Loc.T("compb_something");
        Piece piece = anchor.GetComponentInParent<Piece>();
        string key = piece != null ? piece.m_name : anchor.gameObject.name;
        return Localization.instance == null ? key : Localization.instance.Localize(key);
    }

    // Looks again for the anchor only on a slow timer. True while a placed one is there.
    internal static bool RefreshAnchor(JobState job)
    {
        // Between looks the cached anchor stands, so a destroyed piece is only noticed on the next
        // look, up to 5 seconds later.
        if (Time.time < job.NextAnchorLook) return job.Anchor != null;
        job.NextAnchorLook = Time.time + 5f;
        Component found = FindAnchor(job.Kind, job.At);
        if (found != null) { job.Anchor = found; job.AnchorMisses = 0; return true; }
        job.Anchor = null;
        // A miss only counts when the spot's zone is loaded; an unloaded zone finds nothing, and
        // counting that would let AnchorGone drop a job that still has its anchor.
        if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(job.At)) job.AnchorMisses++;
        return false;
    }

    // Enough failed looks that the anchor has really gone. A zone that is not loaded
    // proves nothing, so the misses only count where it looked.
    internal static bool AnchorGone(JobState job) => job.Anchor == null && job.AnchorMisses >= 3;

    // Whether this player owns the companion.
    internal static bool Owns(CompanionBehaviour companion, Player player)
    {
        ZDO zdo = companion?.Zdo;
        return zdo != null && player != null && CompanionDismiss.BelongsTo(zdo, player);
    }

    // The nearest of your companions following you, if there is one within reach.
    internal static CompanionBehaviour FollowingYou(Player player)
    {
        if (player == null) return null;
        CompanionBehaviour best = null;
        // The search starts at BindReach, so a companion at 20 m or more is never chosen; a
        // strictly nearer one replaces the current best.
        float bestDist = BindReach;
        string playerName = player.GetPlayerName();
        foreach (CompanionBehaviour companion in CompanionBehaviour.All)
        {
            if (companion == null || companion.Body == null || companion.Body.IsDead()) continue;
            if (!Owns(companion, player)) continue;
            ZDO zdo = companion.Zdo;
            // Only a companion following this player by name can be given a job; one already
            // working has an empty follow value and is skipped.
            if (zdo == null || zdo.GetString(ZDOVars.s_follow, string.Empty) != playerName) continue;
            float dist = Vector3.Distance(companion.transform.position, player.transform.position);
            if (dist < bestDist) { best = companion; bestDist = dist; }
        }
        return best;
    }

    // Every companion with this job set on this spot.
    internal static List<CompanionBehaviour> WorkingAt(JobKind kind, Vector3 at)
    {
        List<CompanionBehaviour> result = new();
        foreach (CompanionBehaviour companion in CompanionBehaviour.All)
        {
            if (companion == null || companion.Body == null) continue;
            if (Read(companion.Zdo, out Vector3 job) != kind) continue;
            if (Vector3.Distance(job, at) < AnchorSnap) result.Add(companion);
        }
        return result;
    }

    // The key hint put before a job line on the hover.
    internal static string Keys() => Loc.T("jobs_keys") + " ";

    internal static string HoverLines(JobKind kind, Component anchor, Player player)
    {
        if (!On || anchor == null || player == null) return "";
        if (!Placed(anchor)) return "";
        Vector3 spot = SpotOf(anchor);
        StringBuilder sb = new();
        // Who is already working here, whose it is, and what it is short of.
        List<CompanionBehaviour> working = WorkingAt(kind, spot);
        foreach (CompanionBehaviour other in working)
        {
            string owner = CompanionDismiss.OwnerOf(other.Zdo);
            bool yours = Owns(other, player);
            string line = Loc.T(kind == JobKind.Gardener ? "jobs_here_gardener" : "jobs_here_cook",
                other.Body.m_name) + (yours || string.IsNullOrEmpty(owner) ? "" : " " + Loc.T("jobs_owned_by", owner));
            sb.Append("\n<color=#C8A24A>").Append(line).Append("</color>");
            string need = NeedText(other.Zdo);
            if (need.Length > 0) sb.Append("\n<color=#E8A060>").Append(need).Append("</color>");
        }
        // And how to set or end the job.
        CompanionBehaviour mine = FollowingYou(player);
        // Binding comes first: while a companion follows you, the hover offers a new job, never a
        // release.
        if (mine != null)
            sb.Append("\n").Append(Keys()).Append(Loc.T(
                kind == JobKind.Gardener ? "jobs_bind_garden" : "jobs_bind_cook", mine.Body.m_name));
        else
            foreach (CompanionBehaviour other in working)
                if (Owns(other, player)) { sb.Append("\n").Append(Keys()).Append(Loc.T("jobs_release", other.Body.m_name)); break; }
        return sb.ToString();
    }

    // Asks the near companion following you to tend this garden or this kitchen, or
    // sends yours working here back to following. True when the interaction was
    // handled, so the vanilla one does not also fire.
    internal static bool TryBindOrRelease(Player player, GameObject go)
    {
        if (!On || player == null || go == null) return false;
        JobKind kind = KindOf(go, out Component anchor);
        if (kind == JobKind.None || anchor == null || !Placed(anchor)) return false;
        Vector3 spot = SpotOf(anchor);
        CompanionBehaviour mine = FollowingYou(player);
        if (mine != null)
        {
            // Only where you have access.
            if (!PrivateArea.CheckAccess(spot, 0f, flash: true, wardCheck: false)) return true;
            mine.AskForJob(player, kind, spot);
            player.Message(MessageHud.MessageType.Center,
                Loc.T(kind == JobKind.Gardener ? "jobs_took_garden" : "jobs_took_cook", mine.Body.m_name));
            return true;
        }
        // None following you: send back the companion of yours already at work here.
        foreach (CompanionBehaviour other in WorkingAt(kind, spot))
            if (Owns(other, player))
            {
                // Kind None with a zero spot is the cleared job that Read reads back as None.
                other.AskForJob(player, JobKind.None, Vector3.zero);
                player.Message(MessageHud.MessageType.Center, Loc.T("jobs_released", other.Body.m_name));
                return true;
            }
        // Only one of yours is released per press, the first found.
        return false; // some other companion's: the vanilla interaction
    }

    // Adds to the tally, "key|item" -> count, written out by Flush.
    internal static void Note(JobState job, string key, string item, int count)
    {
        if (job == null || count <= 0) return;
        // Items are keyed by key and item, so the same event with two items keeps two counts, e.g.
        // "jobs_log_x|Carrot" 3 and "jobs_log_x|Turnip" 2.
        string id = key + "|" + item;
        job.Tally.TryGetValue(id, out int at);
        job.Tally[id] = at + count;
    }

    // Writes the tally into the log as "day|key|count|item" lines, keeping the last few.
    internal static void Flush(JobState job, ZDO zdo, bool now)
    {
        if (job == null || zdo == null || job.Tally.Count == 0) return;
        if (!now && Time.time < job.NextFlush) return;
        // Flushes at most every 45 seconds unless forced; an empty tally returns before the timer
        // is reset, so the next note can flush at once.
        job.NextFlush = Time.time + 45f;
        string old = zdo.GetString(LogKey, string.Empty);
        List<string> lines = new(old.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        int day = Day();
        foreach (var kv in job.Tally)
        {
            // The item is split off at the first '|', so a key must not hold a '|' itself; an item
            // name with one keeps it whole.
            int cut = kv.Key.IndexOf('|');
            string key = cut >= 0 ? kv.Key.Substring(0, cut) : kv.Key;
            string dish = cut >= 0 ? kv.Key.Substring(cut + 1) : "";
            lines.Add(day.ToString(CultureInfo.InvariantCulture) + "|" + key + "|" + kv.Value.ToString(CultureInfo.InvariantCulture) + "|" + dish);
        }
        job.Tally.Clear();
        while (lines.Count > LogLines) lines.RemoveAt(0);
        zdo.Set(LogKey, string.Join("\n", lines.ToArray()));
    }

    // An event with no item on it, written out at once.
    internal static void Event(JobState job, ZDO zdo, string key) { Note(job, key, "", 1); Flush(job, zdo, now: true); }

    private static int Day() => EnvMan.instance == null || ZNet.instance == null ? 0
        : EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());

    internal static string Local(string token) =>
        string.IsNullOrEmpty(token) ? "" : Localization.instance == null ? token : Localization.instance.Localize(token);

    internal static List<string> LogText(ZDO zdo)
    {
        List<string> lines = new();
        if (zdo == null) return lines;
        string[] old = zdo.GetString(LogKey, string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in old)
        {
            string[] p = line.Split('|');
            // Only lines of at least four fields with a jobs_log_ key are shown, so a malformed or
            // foreign line is skipped rather than formatted.
            if (p.Length < 4 || !p[1].StartsWith("jobs_log_", StringComparison.Ordinal)) continue;
            lines.Add(Loc.T("jobs_board_day", p[0],
                Loc.T(p[1], p[2], Local(p[3]))));
        }
        lines.Reverse(); // newest first
        return lines;
    }

    // What it is short of as it does the job. Null clears it.
    internal static void SetNeed(JobState job, string key, string item) =>
        job.Need = key == null ? "" : key + "|" + item;

    internal static void SaveNeed(JobState job, ZDO zdo)
    {
        // The ZDO is only written when the need changed, so an unchanged need costs no network
        // update each tick.
        if (zdo == null || job.Need == job.SavedNeed) return;
        job.SavedNeed = job.Need;
        zdo.Set(NeedKey, job.Need);
    }

    internal static string NeedText(ZDO zdo)
    {
        if (zdo == null || Read(zdo, out Vector3 _) == JobKind.None) return "";
        string raw = zdo.GetString(NeedKey, string.Empty);
        if (raw.Length == 0) return "";
        int cut = raw.IndexOf('|');
        string key = cut >= 0 ? raw.Substring(0, cut) : raw;
        string item = cut >= 0 ? raw.Substring(cut + 1) : "";
        // Only jobs_need_ keys are shown; any other stored value gives no line.
        return key.StartsWith("jobs_need_", StringComparison.Ordinal) ? Loc.T(key, Local(item)) : "";
    }

    // The job's name.
    internal static string JobTitle(JobKind kind) =>
        kind == JobKind.Gardener ? Loc.T("jobs_title_gardener") : kind == JobKind.Cook ? Loc.T("jobs_title_cook") : "";

    // The job and how far off its anchor is, for the companion's hover.
    internal static string HoverLine(ZDO zdo, Vector3 from)
    {
        JobKind kind = Read(zdo, out Vector3 anchor);
        if (kind == JobKind.None || !On) return "";
        int dist = Mathf.RoundToInt(Vector3.Distance(from, anchor));
        string line = Loc.T("jobs_hover_job", JobTitle(kind), dist);
        // And what it is short of, if anything.
        string need = NeedText(zdo);
        return need.Length > 0 ? line + "\n<color=#E8A060>" + need + "</color>" : line;
    }

    // The line for what this one is doing right now.
    internal static string Describe(JobState job)
    {
        if (job == null || !job.Bound) return null;
        string target = Local(job.TargetName);
        switch (job.Step)
        {
            case JobStep.Harvest: return Loc.T("jobs_task_harvest", target);
            case JobStep.Plant: return Loc.T("jobs_task_plant", target);
            case JobStep.Store: return Loc.T("jobs_task_store");
            case JobStep.Collect: return Loc.T("jobs_task_collect", target);
            case JobStep.Tap: return Loc.T("jobs_task_tap", target);
            case JobStep.Fuel: return Loc.T("jobs_task_fuel", target);
            case JobStep.Brew: return Loc.T("jobs_task_brew", target);
            case JobStep.Load: return Loc.T("jobs_task_load", target);
            case JobStep.Fill: return Loc.T("jobs_task_fill", target);
        }
        if (job.Anchor == null && job.AnchorMisses > 0) return Loc.T("jobs_task_lost");
        return Loc.T(job.Kind == JobKind.Gardener ? "jobs_task_garden_idle" : "jobs_task_kitchen_idle");
    }

    // How near it has to be to act: closer for a harvest or a plant, a little farther
    // for everything else.
    internal static float Reach(JobStep step) =>
        step == JobStep.Harvest || step == JobStep.Plant ? 2.2f : 2.8f;

    // Runs the job for one companion each tick; a no-op when there is no job.
    internal static void Work(JobState job, Character self, Humanoid body, Container bag, ZNetView nview)
    {
        if (job == null || !job.Bound || self == null || bag == null || nview == null || !nview.IsValid()) return;
        ZDO zdo = nview.GetZDO();

        RefreshAnchor(job);
        if (job.Anchor == null)
        {
            // No anchor in sight: drop the step and the need until it is found again.
            job.EndStep();
            SetNeed(job, null, null);
            SaveNeed(job, zdo);
            return;
        }

        if (job.Kind == JobKind.Gardener)
            CompanionWork.TryGather(self, bag, 4f, CompanionFarm.IsProduce);

        if (job.Step != JobStep.None)
        {
            // A target destroyed mid-step ends the step rather than walking to nothing.
            if (job.Target == null) job.EndStep();
            else
            {
                float dist = CompanionBuild.DistanceTo(job.Target, self.transform.position);
                if (dist <= Reach(job.Step))
                {
                    Act(job, self, body, bag, nview);
                    job.EndStep();
                }
                else
                {
                    // Progress means closing in by more than half a metre; small jitter does not
                    // reset the stall timer.
                    if (dist < job.Closest - 0.5f) { job.Closest = dist; job.ProgressAt = Time.time; }
                    // Stuck for 8 seconds without progress, or 40 seconds on one step in all, it
                    // rests that target 90 seconds so it tries another.
                    if (Time.time - job.ProgressAt > 8f || Time.time - job.StepStarted > 40f)
                    { job.Rest(job.Target, 90f); job.EndStep(); }
                }
            }

            // A step still under way ends the tick here; choosing a new one waits until it is
            // done.
            if (job.Step != JobStep.None) { Flush(job, zdo, false); return; }
        }

        // Idle: choose the next step once the rest is over.
        if (Time.time >= job.RestUntil)
        {
            if (job.Kind == JobKind.Gardener)
                CompanionGarden.Choose(job, self, body, bag, CompanionSense.OwnerId(nview));
            else if (job.Kind == JobKind.Cook)
                CompanionCook.Choose(job, self, bag, CompanionSense.OwnerId(nview));

            // What it chose may already be in reach.
            if (job.Step != JobStep.None && job.Target != null
                && CompanionBuild.DistanceTo(job.Target, self.transform.position) <= Reach(job.Step))
            { Act(job, self, body, bag, nview); job.EndStep(); }
        }
        SaveNeed(job, zdo);
        Flush(job, zdo, false);
    }

    // Does the work of the current step, once it is in reach.
    private static void Act(JobState job, Character self, Humanoid body, Container bag, ZNetView nview)
    {
        long owner = CompanionSense.OwnerId(nview);
        if (job.Kind == JobKind.Gardener) CompanionGarden.Act(job, self, body, bag, owner);
        else if (job.Kind == JobKind.Cook) CompanionCook.Act(job, self, bag, owner);
    }

    // Keeps it on its post: walking to its target when it has a step, near the post
    // and still when it has not. True when the job is steering this tick.
    internal static bool Steer(JobState job, MonsterAI ai, Character self, float dt)
    {
        if (job == null || !job.Bound || ai == null || self == null) return false;

        if (job.Step != JobStep.None && job.Target != null)
        {
            // It stops at 60% of the reach, so once arrived it is inside reach by a margin: 1.32 m
            // for a harvest, 1.68 m otherwise.
            CompanionFight.Walk(ai, dt, job.Target.transform.position, Reach(job.Step) * 0.6f, run: false);
            return true;
        }

        // At its post and nothing to do: keep near it, still.
        Vector3 post = job.At;
        float away = Utils.DistanceXZ(self.transform.position, post);
        // Within 3 m it stands still; past 12 m it runs back.
        if (away > 3f) CompanionFight.Walk(ai, dt, post, 2f, run: away > 12f);
        else
        {
            ai.StopMoving();
            CompanionFight.Face(ai, post);
        }
        return true;
    }

    // How many of a shared item the pantry holds: the companion's own bag plus what
    // sits in the chests in reach.
    internal static int PantryCount(Container bag, Vector3 at, string sharedName)
    {
        if (string.IsNullOrEmpty(sharedName)) return 0;
        Inventory self = bag != null ? bag.GetInventory() : null;
        return (self == null ? 0 : self.CountItems(sharedName)) + Nearby.MachineCount(at, ChestRange, sharedName);
    }

    // What is in the chests in reach alone, without the companion's own bag.
    internal static int ChestCount(Vector3 at, string sharedName) =>
        string.IsNullOrEmpty(sharedName) ? 0 : Nearby.MachineCount(at, ChestRange, sharedName);

    // Takes up to the wanted amount of a shared item out of the pantry and reports
    // how much it got: from its own bag first or from the chests in reach first.
    internal static int PantryTake(Container bag, Vector3 at, string sharedName, int wanted, bool bagFirst = true)
    {
        if (wanted <= 0 || string.IsNullOrEmpty(sharedName)) return 0;
        Inventory self = bag != null ? bag.GetInventory() : null;
        int got = 0;
        // With chests first, the bag only covers what the chests lacked; with the bag first, the
        // reverse.
        if (!bagFirst) got += Nearby.MachineTake(at, ChestRange, sharedName, wanted);
        if (got < wanted && self != null)
        {
            // The take is capped by what the bag holds, so got never exceeds wanted.
            int take = Mathf.Min(wanted - got, self.CountItems(sharedName));
            if (take > 0)
            {
                self.RemoveItem(sharedName, take);
                got += take;
            }
        }
        if (got < wanted && bagFirst) got += Nearby.MachineTake(at, ChestRange, sharedName, wanted - got);
        return got;
    }

    // A free-standing ItemData for a prefab, stacked up to its limit, at the world level.
    internal static ItemDrop.ItemData Make(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        ItemDrop.ItemData data = drop.m_itemData.Clone(); // value copy, not a shared instance
        data.m_dropPrefab = prefab;
        // The stack is clamped to the item's max stack, at least 1; so a count above it stores
        // only one full stack, and Store reports that as done.
        data.m_stack = Mathf.Min(stack, Mathf.Max(1, data.m_shared.m_maxStackSize));
        data.m_worldLevel = (byte)Game.m_worldLevel;
        return data;
    }

    // The chests in reach that are not in use and that this companion's owner can use.
    internal static List<Container> Chests(Vector3 at, long ownerId)
    {
        List<Container> result = new();
        foreach (Container c in Nearby.Containers(at, ChestRange))
            if (c != null && !c.IsInUse() && CompanionSense.OwnerCanUse(c, ownerId)) result.Add(c);
        return result;
    }

    // Puts so many of a prefab in a chest with room, a chest that already holds
    // some of the item first, then the companion's own bag.
    internal static bool Store(GameObject prefab, int count, Vector3 at, Container bag, long ownerId)
    {
        ItemDrop.ItemData item = Make(prefab, count);
        if (item == null) return false;
        List<Container> chests = Chests(at, ownerId);

        // A pass over the chests that already hold some, then one over every chest.
        for (int pass = 0; pass < 2; pass++)
            foreach (Container chest in chests)
            {
                Inventory inv = chest.GetInventory();
                if (inv == null) continue;
                // The first pass fills chests already holding the item to keep stacks together;
                // the second takes any chest with room.
                if (pass == 0 && inv.CountItems(item.m_shared.m_name) == 0) continue;
                // Ownership is taken before writing, and a chest that cannot be owned is passed
                // over.
                if (inv.CanAddItem(item) && Nearby.OwnForWrite(chest) && inv.AddItem(item)) return true;
            }

        Inventory self = bag != null ? bag.GetInventory() : null;
        // The bag is the last resort, after every chest; false means nothing was stored.
        return self != null && self.CanAddItem(item) && self.AddItem(item);
    }

    // Whether Store would have anywhere to put one more of the item: a chest in reach with
    // room for it, or the companion's own bag.
    internal static bool RoomFor(GameObject prefab, Vector3 at, Container bag, long ownerId)
    {
        ItemDrop.ItemData item = Make(prefab, 1);
        if (item == null) return false;
        foreach (Container chest in Chests(at, ownerId))
        {
            Inventory inv = chest.GetInventory();
            // This checks room only, not OwnForWrite, so Store can still fail where this said yes.
            if (inv != null && inv.CanAddItem(item)) return true;
        }
        Inventory self = bag != null ? bag.GetInventory() : null;
        return self != null && self.CanAddItem(item);
    }

    internal static void Claim(Component c)
    {
        ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
        if (view == null) view = c != null ? c.GetComponentInParent<ZNetView>() : null;
        // Ownership is only claimed when not already held, to avoid needless ownership changes.
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
    }

    // The ZDO under a component, on it or on a parent.
    internal static ZDO ZdoOf(Component c)
    {
        ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
        if (view == null) view = c != null ? c.GetComponentInParent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    // Turns the body to what it is working on and fires the trigger, if the body's
    // animator has such a trigger.
    internal static void Swing(Character self, Vector3 at, string trigger)
    {
        if (self == null) return;

        Vector3 dir = at - self.transform.position;
        dir.y = 0f;
        // Only a clear horizontal offset turns the body; a point almost underfoot would give an
        // unstable direction.
        if (dir.sqrMagnitude > 0.01f) self.transform.rotation = Quaternion.LookRotation(dir.normalized);

        ZSyncAnimation anim = self.GetZAnim();
        // The trigger is only set when the animator has it, so bodies without that animation do
        // nothing.
        if (anim != null && trigger != null && anim.HasParameter(trigger, AnimatorControllerParameterType.Trigger))
            anim.SetTrigger(trigger);
    }

    // Everything a Household board has to show: each companion in range, its role,
    // its job, and what it is doing.
    internal static string BoardText(Vector3 at, Player reader)
    {
        StringBuilder text = new();
        int given = 0;
        foreach (CompanionBehaviour companion in CompanionBehaviour.All)
        {
            if (companion == null || companion.Body == null || companion.Zdo == null) continue;
            // Only companions within 80 m of the board are listed.
            if (Vector3.Distance(companion.transform.position, at) > 80f) continue;
            ZDO zdo = companion.Zdo;
            if (given > 0) text.Append("\n\n");
            given++;

            string owner = CompanionDismiss.OwnerOf(zdo);
            bool yours = reader != null && CompanionDismiss.BelongsTo(zdo, reader);
            // Role beside the name, and the owner when it is not the reader.
            text.Append("<b>").Append(companion.Body.m_name).Append("</b>, ")
                .Append(Loc.T("compb_role_" + CompanionRole.Read(companion.View)));
            if (!yours && !string.IsNullOrEmpty(owner))
                text.Append(", ").Append(Loc.T("jobs_owned_by", owner));

            JobKind kind = Read(zdo, out Vector3 where);
            string fallow = zdo.GetString(ZDOVars.s_follow);
            if (kind != JobKind.None)
            {
                // The board scans for the anchor itself, as it holds no JobState; a missing one
                // shows as gone.
                Component anchor = FindAnchor(kind, where);
                text.Append("\n").Append(Loc.T("jobs_board_job", JobTitle(kind),
                    anchor != null ? AnchorName(anchor) : Loc.T("jobs_board_gone"),
                    Mathf.RoundToInt(Vector3.Distance(at, where))));
                // A companion with a job that is following someone has its job paused, shown with
                // the follow name.
                if (fallow.Length > 0) text.Append(" ").Append(Loc.T("jobs_board_paused", fallow));
            }
            else
            {
                text.Append("\n").Append(Loc.T("jobs_board_no_job"));
            }

            // What it is doing right now, what it needs, its level and feeding,
            // each on its own line, only when there is something to say.
            string doing = zdo.GetString("MP_Task");
            // "Following" is left out as it says nothing a job line does not.
            if (doing.Length > 0 && doing != "Following") text.Append("\n").Append(Loc.T("jobs_board_doing", doing));
            string need = NeedText(zdo);
            if (need.Length > 0) text.Append("\n<color=#E8A060>").Append(Loc.T("jobs_board_needs", need)).Append("</color>");
            string level = CompanionLevels.HoverLine(zdo);
            if (level.Length > 0) text.Append("\n").Append(level);
            string fed = CompanionFeeder.HoverLine(zdo, companion.transform.position);
            if (fed.Length > 0) text.Append("\n").Append(fed);
            // And what it has recently done.
            List<string> lines = LogText(zdo);
            // Only the three newest log lines show, as LogText returns newest first.
            for (int i = 0; i < lines.Count && i < 3; i++) text.Append("\n<size=85%>").Append(lines[i]).Append("</size>");
        }
        // With no companion in range the board shows its empty line.
        return given == 0 ? Loc.T("jobs_board_empty") : text.ToString();
    }
}
