/*
 * Runs one companion creature on the machine that owns its ZDO, where the creature is simulated.
 * Update ticks combat every 0.1 s. On a half-second cadence it reloads name, role and job from the
 * ZDO, handles retreat, getting unstuck, sensing threats, gear upkeep and role-specific work, and
 * may bring a stranded companion back beside its leader. Each errand (fetch, labour, build task,
 * deposit, mend, feeder) points the MonsterAI's follow target at the errand's object, keeps the
 * previous target in _followBeforeFetch, and its End method puts it back; Commanded notices when
 * something else replaced that target. Persistent choices (name, role, job, home, task sentence,
 * follow name) go through ZDO keys, and RPCs registered in Awake carry job requests, barracks
 * orders, assists and experience.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content;

/// <summary>
/// Expects its GameObject to carry the Character, MonsterAI, ZNetView, Humanoid, Tameable and
/// Container that Awake fetches; every method copes with a missing one by bailing out or skipping
/// that step.
/// </summary>
internal class CompanionBehaviour : MonoBehaviour
{
    /// <summary>
    /// ZDO key for the display name: read by ApplyStoredName and RefreshFromZdo, written by the
    /// barracks Rename order, so a rename made on any machine reaches the simulating one within a
    /// tick.
    /// </summary>
    internal const string NameKey = "MP_CompanionName";
    /// <summary>
    /// ZDO key for the strength factor; when read it is clamped to 0.05..1 and later multiplied by
    /// CombatFactor before it reaches CompanionCombat.EnsureUsable.
    /// </summary>
    internal const string StrengthKey = "MP_CompanionStrength";
    /// <summary>
    /// ZDO key under which UpdateTaskText publishes the sentence from DescribeTask, so other
    /// machines can show what the companion is doing.
    /// </summary>
    internal const string TaskKey = "MP_Task";
    /// <summary>
    /// Returned as is by DescribeTask when the companion only follows its leader; unlike the other
    /// sentences it is not passed through Loc.T.
    /// </summary>
    internal const string FollowingTask = "Following";

    /// <summary>
    /// The slow cadence of Update: everything after the fight tick and the ten-second watch runs at
    /// most twice a second.
    /// </summary>
    private const float CheckIntervalSeconds = 0.5f;

    /// <summary>
    /// The Update time for every companion in the world together.
    /// </summary>
    private static readonly int UpdateTiming = Timing.Part("CompanionBehaviour.Update, every one of them");

    /// <summary>
    /// Angles tried in order by ClearWay when backing off: straight away from the target, then 40
    /// degrees to either side, then 80 degrees to either side.
    /// </summary>
    private static readonly float[] BackAngles = new float[] { 0f, 40f, -40f, 80f, -80f };

    private Character _character;
    private MonsterAI _ai;
    private ZNetView _nview;
    private Humanoid _humanoid;
    private Tameable _tameable;
    private Container _bag;
    /// <summary>
    /// Each _next* field holds the Time.time at which its step may run again; they start at zero,
    /// so the first owned tick runs every step once.
    /// </summary>
    private float _nextCheck;
    private float _nextKeep;
    private float _nextGearCheck;
    private float _nextWorkCheck;
    private float _strength = 1f;
    private Role _role;
    /// <summary>
    /// Maps a Unity instance ID (chest, feeder or dropped item) to the Time.time until which it is
    /// passed over; it is handed to the finders in CompanionFeeder, CompanionWork and
    /// CompanionLabour, and is only pruned in UpdateFetch once it holds more than 512 entries.
    /// </summary>
    private readonly Dictionary<int, float> _skipUntil = new();
    /// <summary>
    /// Set on the first owned tick with a ready bag and cleared whenever this machine stops owning
    /// the ZDO, so the keep-and-restore step runs again after ownership comes back.
    /// </summary>
    private bool _tookCharge;
    private ItemDrop _fetchTarget;
    /// <summary>
    /// The follow target held before any errand began (fetch, labour, build, deposit, mend or
    /// feeder); the End methods hand it back to the AI and Leader reads it while the errand lasts.
    /// </summary>
    private GameObject _followBeforeFetch;
    /// <summary>
    /// The object the AI was pointed at for the current errand; Commanded compares it with the live
    /// follow target to tell whether someone else took over.
    /// </summary>
    private GameObject _errandFollow;
    private float _fetchStarted;
    private const float FetchGiveUpSeconds = 25f;
    /// <summary>
    /// Closest distance reached on the current errand, reset to MaxValue by StartErrand so the
    /// first reading always counts as progress in StoppedGettingCloser.
    /// </summary>
    private float _errandClosest = float.MaxValue;
    /// <summary>
    /// Closest distance to the followed leader seen by the recall check in Update; MaxValue again
    /// after every teleport or unstuck step.
    /// </summary>
    private float _recallClosest = float.MaxValue;

    private CompanionBuild.Task _task;
    private float _taskStarted;
    private CompanionLabour.Job _labour;
    private float _labourStarted;
    private float _nextSwing;
    /// <summary>
    /// Alternates the gatherer's order of work in DoWork: EndFetch sets it so labour is tried first
    /// next, EndLabour clears it so a fetch is tried first.
    /// </summary>
    private bool _labourNext;
    /// <summary>
    /// Shared by the recall check in Update and by StoppedGettingCloser: six seconds without moving
    /// or without coming closer counts as stuck.
    /// </summary>
    private const float StuckSeconds = 6f;

    /// <summary>
    /// How long a job is set aside after the companion gave up on it.
    /// </summary>
    private const float UnreachableSeconds = 600f;

    private readonly CompanionFight.State _fight = new();
    private readonly CompanionUnstuck _unstuck = new();
    /// <summary>
    /// Stays at 30 only if Awake finds no MonsterAI; otherwise it is the AI's own alert range,
    /// which Sentinel puts back once guarding ends.
    /// </summary>
    private float _baseAlertRange = 30f;
    private float _errandProgressAt;
    private UnityEngine.Vector3 _lastSpot;
    private float _lastMovedAt;
    /// <summary>
    /// The way a guard looks while idle at its post, set by StartGuard and used by Idle to pick a
    /// point six metres ahead.
    /// </summary>
    private UnityEngine.Vector3 _guardFacing = UnityEngine.Vector3.forward;
    private float _returnClosest = float.MaxValue;
    private float _nextIdleNote;
    private float _nextGardenNote;
    private float _nextBuildNote;
    private float _nextHealNote;
    private float _nextGardenWorked;
    private int _gardenPicked;
    private int _gardenSown;
    /// <summary>
    /// Shared by every instance: maps each companion's MonsterAI to its behaviour so For and All
    /// can reach companions from AI-side code; OnDestroy removes an entry only if it still points
    /// at the same instance.
    /// </summary>
    private static readonly Dictionary<BaseAI, CompanionBehaviour> ByAi = new();
    private float _recallProgressAt;
    internal const string HomeKey = "MP_Home";
    private Vector3 _home;
    private bool _hasHome;
    private GameObject _homeMarker;
    private bool _roleAnnounced;
    /// <summary>
    /// Item names collected by CompanionWork.WantedNames around SafeSpot every ten seconds and
    /// passed to the fetch and labour finders.
    /// </summary>
    private readonly HashSet<string> _wanted = new();
    private float _nextFight;
    private float _nextSense;
    /// <summary>
    /// Starts far in the past so the 60-second gap between meals in UpdateFeed and RetreatEat has
    /// already elapsed when the companion spawns.
    /// </summary>
    private float _lastAte = -1000f;
    private Character _threat;
    private bool _fleeing;
    private float _fleeStarted;
    private Character _guardApproved;
    private bool _guarding;
    private bool _returning;
    private float _returnProgressAt;
    private Container _depositChest;
    private float _depositStarted;
    private CraftingStation _mendBench;
    private float _mendBenchStarted;
    private float _nextMend;
    private bool _bagFullNoChest;
    /// <summary>
    /// Whether the deposit in progress tops up a chest that already holds the same items (true) or
    /// empties the bag into any chest with room (false).
    /// </summary>
    private bool _depositMatching;
    private bool _stackMore;
    /// <summary>
    /// Counts consecutive stacking trips; UpdateDeposit stops looking for matching chests once it
    /// reaches four and goes back to chests with room.
    /// </summary>
    private int _stackTrips;
    private float _nextWanted;
    private string _labourRefusal;
    private bool _mending;

    // What this companion is on about at the moment, as last written to its ZDO.
    private string _lastTask;

    /// <summary>
    /// What the owner last struck, as reported by RPC_Assist; OwnersFight trusts it for ten seconds
    /// after _ownerStruckAt.
    /// </summary>
    private Character _ownerStruck;
    private float _ownerStruckAt;
    /// <summary>
    /// Backing state for KeepRange: whether it is stepping back, when it began, the cooldown before
    /// it may start again, when the way was last checked, the result of that check and the
    /// direction chosen.
    /// </summary>
    private bool _backing;
    private float _backStarted;
    private float _nextBacking;
    private float _nextBackCheck;
    private bool _backClear;
    private Vector3 _backDir;

    /// <summary>
    /// True while this companion is running from a threat or falling back to heal.
    /// </summary>
    internal bool Fleeing
    {
        // A companion falling back to heal counts as fleeing, which also makes Idle run while
        // walking home.
        get { return _fleeing || _retreating; }
    }

    /// <summary>
    /// A live view of the shared map's values, so it reflects companions added or removed since it
    /// was fetched.
    /// </summary>
    internal static IEnumerable<CompanionBehaviour> All
    {
        get { return ByAi.Values; }
    }

    internal Character Body
    {
        get { return _character; }
    }

    internal ZNetView View
    {
        get { return _nview; }
    }

    /// <summary>
    /// True once this companion has taken charge on the machine that owns it and is alive.
    /// </summary>
    internal bool InCharge
    {
        // Needs every condition at once: the first owned tick has run, the view is valid and owned
        // here, and the body is alive.
        get { return _tookCharge && _nview != null && _nview.IsValid() && _nview.IsOwner() && _character != null && !_character.IsDead(); }
    }

    internal ZDO Zdo
    {
        get
        {
            // Null whenever the view is missing or no longer valid, so callers must check the
            // result before reading keys.
            if (_nview == null || !_nview.IsValid())
            {
                return null;
            }
            return _nview.GetZDO();
        }
    }

    // At a job, and not following anyone.
    private bool Working
    {
        // A bound job only counts while no follow target is set, so sending the companion on an
        // errand or after a player suspends the job without releasing it.
        get { return _job.Bound && CompanionJobs.On && _ai != null && _ai.GetFollowTarget() == null; }
    }

    private bool _retreating;
    private float _retreatStarted;
    private float _nextRetreatEat;
    private Character _retreatThreat;
    private Container _retreatFeeder;
    private Container _feeder;
    private float _feedStarted;
    private float _nextFeedCheck;
    private float _nextDigest;
    private readonly JobState _job = new();

    /// <summary>
    /// The handler, RPC_Job, only acts where the companion's ZDO is owned, so the request is routed
    /// through the view instead of being applied on the caller's machine.
    /// </summary>
    internal void AskForJob(Player player, JobKind kind, Vector3 at)
    {
        if (player != null && _nview != null && _nview.IsValid())
        {
            _nview.InvokeRPC("MP_CompanionJob", player.GetPlayerID(), (int)kind, at);
        }
    }

    /// <summary>
    /// Handles a player's request to set or clear this companion's job; a kind of None means follow
    /// the requester again.
    /// </summary>
    private void RPC_Job(long sender, long playerId, int kind, Vector3 at)
    {
        // The companion's instance must live where its ZDO lives: AI calls on a copy
        // that is not simulating do nothing.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null || _character.IsDead() || _ai == null)
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        Player player = null;
        // The player is found by ID among the loaded players, so a requester who is not loaded
        // here is refused below.
        foreach (Player holder in Player.GetAllPlayers())
        {
            if (holder != null && holder.GetPlayerID() == playerId)
            {
                player = holder;
                break;
            }
        }

        ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;

        // The sender must own the player's ZDO, the companion must belong to that player, and jobs
        // must be turned on; otherwise the request is only logged.
        if (player == null || playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender
            || !CompanionDismiss.BelongsTo(zdo, player) || !CompanionJobs.On)
        {
            Plugin.Log.LogInfo(_character.m_name + " was asked to change its work by someone it does not answer to, so it carries on.");
            return;
        }

        // DroppedErrand is set around DropErrands so dropping the errand here does not log the
        // fight message, then put back as it was.
        bool prev = _fight.DroppedErrand;
        _fight.DroppedErrand = true;
        DropErrands();
        _fight.DroppedErrand = prev;

        // Reset runs before either branch, so any stored progress toward a job is cleared whether
        // the job changes or ends.
        _job.Reset();
        if (kind == (int)JobKind.None)
        {
            // "Follow me" is also how a companion gets down from a job: clear the ZDO, or it
            // resumes the job on the next load.
            bool had = _job.Bound;
            _job.Kind = JobKind.None;
            zdo.Set("MP_Job", 0);
            zdo.Set("MP_JobAt", Vector3.zero);
            zdo.Set("MP_JobNeed", string.Empty);
            _ai.SetFollowTarget(player.gameObject);
            zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
            Plugin.Log.LogInfo(_character.m_name + " put its work down and follows " + player.GetPlayerName() + " again.");
            if (had)
            {
                CompanionJobs.Event(_job, zdo, "jobs_log_released");
            }
            return;
        }

        // Only Gardener is kept as sent; any other non-None value, for example 5, becomes Cook.
        JobKind jobKind = kind == (int)JobKind.Gardener ? JobKind.Gardener : JobKind.Cook;
        _job.Kind = jobKind;
        _job.At = at;
        zdo.Set("MP_Job", (int)jobKind);
        zdo.Set("MP_JobAt", at);
        zdo.Set("MP_JobNeed", string.Empty);
        // With no follow target the Working property becomes true, and the job spot also becomes
        // the home so Idle and UpdateHome anchor on it.
        _ai.SetFollowTarget(null);
        zdo.Set(ZDOVars.s_follow, string.Empty);
        _home = at;
        _hasHome = true;
        zdo.Set(HomeKey, at);
        CompanionJobs.Event(_job, zdo, jobKind == JobKind.Gardener ? "jobs_log_took_garden" : "jobs_log_took_cook");
        CompanionVoice.Remark(_character, Loc.T(jobKind == JobKind.Gardener ? "jobs_say_garden" : "jobs_say_cook"));
        Plugin.Log.LogInfo(_character.m_name + " took the "
            + (jobKind == JobKind.Gardener ? "garden" : "kitchen") + " work at " + at.ToString("F0") + " for " + player.GetPlayerName() + ".");
    }

    /// <summary>
    /// Orders from the barracks panel; the kind values come from Ui.Barracks.Kind and are only
    /// obeyed on the owning machine when the sender is the server.
    /// </summary>
    private void RPC_Order(long sender, int order, string arg, Vector3 at)
    {
        // The companion is simulated only where its ZDO lives, so the order is carried out there,
        // and only when it came from the server.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null || _character.IsDead() || _ai == null
            || !ConfigSync.FromServer(sender))
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();

        switch (order)
        {
            case (int)Ui.Barracks.Kind.Follow:
                // Follow: the job is released and the home forgotten, so UpdateHome does not put
                // the companion back at its old spot.
                LeaveWork(zdo);

                _hasHome = false;
                zdo.Set(HomeKey, Vector3.zero);

                Player target = null;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player != null && player.GetPlayerName() == arg)
                    {
                        target = player;
                        break;
                    }
                }

                // A named player within 40 m is followed directly; otherwise, including an unknown
                // name, the companion follows no one and is moved to safe ground near the given
                // point.
                if (target != null && Vector3.Distance(target.transform.position, transform.position) < 40f)
                {
                    _ai.SetFollowTarget(target.gameObject);
                }
                else
                {
                    _ai.SetFollowTarget(null);
                    Vector3 spot = Companion.SafeGround(at);
                    CreatureMover.Move(_character, spot, transform.rotation);
                }

                // The follow record gets the given name in both cases; a null name is stored as an
                // empty string.
                zdo.Set(ZDOVars.s_follow, arg ?? string.Empty);
                Plugin.Log.LogInfo(_character.m_name + " was told at the barracks to follow " + arg + ".");
                break;

            // BarracksSpot: errands are dropped and it stops following; a companion bound to a job
            // keeps the job spot as its home, any other makes the spot where it stands its home.
            case (int)Ui.Barracks.Kind.BarracksSpot:
                LeaveErrands();

                _ai.SetFollowTarget(null);
                zdo.Set(ZDOVars.s_follow, string.Empty);

                if (!_job.Bound)
                {
                    _home = transform.position;
                    _hasHome = true;
                    zdo.Set(HomeKey, _home);
                }

                Plugin.Log.LogInfo(_character.m_name + " was told at the barracks to stay at " + transform.position.ToString("F0") + ".");
                break;

            // Recall: the job is released, the companion is placed at a barracks spot near the
            // given point facing the way named in arg, and that spot becomes its home.
            case (int)Ui.Barracks.Kind.Recall:
                LeaveWork(zdo);

                _ai.SetFollowTarget(null);
                zdo.Set(ZDOVars.s_follow, string.Empty);
                Vector3 placeSpot = CompanionBarracks.SpotNear(at, CompanionBarracks.Facing(arg));
                CreatureMover.Move(_character, placeSpot, transform.rotation);
                _home = placeSpot;
                _hasHome = true;
                zdo.Set(HomeKey, placeSpot);
                // The movement trackers restart at the new spot, so the jump is not read as
                // movement and the stuck timer starts fresh.
                _lastSpot = placeSpot;
                _lastMovedAt = Time.time;

                Plugin.Log.LogInfo(_character.m_name + " was called back to the barracks at " + placeSpot.ToString("F0") + " and holds it.");
                break;

            case (int)Ui.Barracks.Kind.Rename:
                // An empty name is ignored, so a rename cannot blank the name.
                if (!string.IsNullOrEmpty(arg))
                {
                    zdo.Set(NameKey, arg);
                    _character.m_name = arg;
                }
                break;

            case (int)Ui.Barracks.Kind.Role:
                // Only whole numbers 0 to 4 are taken; anything else leaves the role as it was.
                if (int.TryParse(arg, out int wantedRole) && wantedRole >= 0 && wantedRole <= 4)
                {
                    LeaveErrands();

                    zdo.Set("MP_CompanionRole", wantedRole);
                    _role = (Role)wantedRole;
                    // Clearing the flag makes AnnounceRole log the new role on the next work tick.
                    _roleAnnounced = false;

                    Plugin.Log.LogInfo(_character.m_name + " took on a new role at the barracks: " + _role.ToString().ToLowerInvariant() + ".");
                }
                break;

            case (int)Ui.Barracks.Kind.HereWork:
                // HereWork has an effect only for a companion bound to a job: the job is released
                // and the current position becomes its home.
                if (_job.Bound)
                {
                    LeaveWork(zdo);
                    _home = transform.position;
                    _hasHome = true;
                    zdo.Set(HomeKey, _home);
                }
                break;

            case (int)Ui.Barracks.Kind.Dismiss:
                // Marker only: the dismissal itself runs from the next Update.
                zdo.Set("MP_Dismissed", true);
                break;
        }
    }

    /// <summary>
    /// Drops every errand in hand without the fight log line and forgets the errand follow state;
    /// each End method has already handed the earlier follow target back to the AI before the two
    /// fields are cleared.
    /// </summary>
    private void LeaveErrands()
    {
        bool prev = _fight.DroppedErrand;
        _fight.DroppedErrand = true;
        DropErrands();
        _fight.DroppedErrand = prev;
        _followBeforeFetch = null;
        _errandFollow = null;
    }

    /// <summary>
    /// Errands are dropped first; the release event is logged while _job still holds the job's
    /// data, then the job and its three ZDO keys are cleared.
    /// </summary>
    private void LeaveWork(ZDO zdo)
    {
        LeaveErrands();
        if (!_job.Bound)
        {
            return;
        }

        CompanionJobs.Event(_job, zdo, "jobs_log_released");
        _job.Reset();
        _job.Kind = JobKind.None;
        zdo.Set("MP_Job", 0);
        zdo.Set("MP_JobAt", Vector3.zero);
        zdo.Set("MP_JobNeed", string.Empty);
    }

    /// <summary>
    /// Reloads the job from the ZDO but resets the in-memory state only when the kind changes or
    /// the spot moves more than 0.1 m, so the per-tick refresh keeps progress; a spot read back
    /// 0.05 m off keeps it.
    /// </summary>
    private void ReadJob(ZDO zdo)
    {
        JobKind kind = CompanionJobs.Read(zdo, out Vector3 at);
        if (kind != _job.Kind || (kind != JobKind.None && Vector3.Distance(at, _job.At) > 0.1f))
        {
            _job.Reset();
            _job.Kind = kind;
            _job.At = at;
        }
    }

    /// <summary>
    /// Ends a job whose work place is gone: the companion says so, the event is logged, and the ZDO
    /// keys are cleared so the job is not resumed after a reload.
    /// </summary>
    private void EndLostJob()
    {
        ZDO zdo = Zdo;
        if (zdo == null || !_job.Bound)
        {
            return;
        }
        Plugin.Log.LogInfo(_character.m_name + " lost its work place at " + _job.At.ToString("F0") + ", so it stays where it is.");
        CompanionVoice.Remark(_character, Loc.T("jobs_say_lost"));
        CompanionJobs.Event(_job, zdo, "jobs_log_lost");
        _job.Reset();
        _job.Kind = JobKind.None;
        zdo.Set("MP_Job", 0);
        zdo.Set("MP_JobAt", Vector3.zero);
        zdo.Set("MP_JobNeed", string.Empty);
    }

    internal static CompanionBehaviour For(BaseAI ai)
    {
        // Returns null for a null AI or for an AI that no companion registered.
        return ai != null && ByAi.TryGetValue(ai, out CompanionBehaviour companion) ? companion : null;
    }

    /// <summary>
    /// Caches the sibling components once; the other methods rely on these fields rather than
    /// looking the components up again.
    /// </summary>
    private void Awake()
    {
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _nview = GetComponent<ZNetView>();
        _humanoid = GetComponent<Humanoid>();
        _tameable = GetComponent<Tameable>();
        _bag = GetComponent<Container>();

        if (_ai != null)
        {
            // A later companion registering the same AI replaces the earlier entry.
            ByAi[_ai] = this;
            _baseAlertRange = _ai.m_alertRange;
        }

        // RPCs are registered only when the view is valid, so a companion whose view is invalid at
        // Awake never answers them.
        if (_nview != null && _nview.IsValid())
        {
            _nview.Register<ZDOID, string>("MP_CompanionAssist", RPC_Assist);
            _nview.Register<float>("MP_CompanionXp", RPC_Xp);
            _nview.Register<int>("MP_CompanionLevelUp", RPC_LevelUp);
            _nview.Register<long, int, Vector3>("MP_CompanionJob", RPC_Job);
            _nview.Register<int, string, Vector3>("MP_CompanionOrder", RPC_Order);
        }

        // The bag's grid is checked before anything else reads it, and again on every gear check
        // in Update.
        CompanionGear.ValidateGrid(_bag);

        if (_character != null)
        {
            // DropBag is subscribed here and unsubscribed by Detach when a caller passes the
            // character.
            _character.m_onDeath += DropBag;
        }

        ApplyStoredName();
    }

    /// <summary>
    /// A request to help against a creature by ZDOID; only the owning machine acts, and only when
    /// the creature is loaded here.
    /// </summary>
    private void RPC_Assist(long sender, ZDOID id, string why)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNetScene.instance == null || _character == null || _character.IsDead())
        {
            return;
        }

        GameObject go = ZNetScene.instance.FindInstance(id);
        Character enemy = go != null ? go.GetComponent<Character>() : null;
        if (enemy == null)
        {
            return;
        }

        // Marks the next twelve seconds as the owner's fight on the shared fight state.
        _fight.OwnerFightUntil = Time.time + 12f;

        // The owner struck it: remembered, so a smart fighter can join the owner's fight.
        bool consented = why == "you struck it";
        if (consented)
        {
            _ownerStruck = enemy;
            _ownerStruckAt = Time.time;
        }

        // The smart joining mode needs all four: the owner struck it, smart fighting is on, the
        // companion is a warrior and it has a leader.
        bool smart = consented && SmartFight() && _role == Role.Warrior && Leader() != null;
        CompanionFight.Assist(_character, _ai, enemy, why, smart);
    }

    /// <summary>Experience the companion earned.</summary>
    private void RPC_Xp(long sender, float amount)
    {
        // The amount is handed straight to CompanionLevels; no ownership check happens here.
        CompanionLevels.Receive(_character, _nview, amount);
    }

    /// <summary>The companion reached a new level.</summary>
    private void RPC_LevelUp(long sender, int level)
    {
        CompanionLevels.Celebrate(_character, level);
    }

    internal void Detach(Character character)
    {
        if (character != null)
        {
            character.m_onDeath -= DropBag;
        }
    }

    /// <summary>
    /// On death the machine that owns the companion reports it gone and keeps or drops its gear.
    /// </summary>
    private void DropBag()
    {
        // Unity's overloaded equality makes this true for a destroyed component, so a callback
        // arriving after destruction does nothing.
        if (this == null)
        {
            return;
        }

        if (_nview != null && _nview.IsValid() && _nview.IsOwner())
        {
            CompanionLevels.Tell(_nview.GetZDO(), true);
            CompanionBarracks.ReportGone(_nview.GetZDO(), _character, true);

            if (CompanionLevels.GearKeep)
            {
                CompanionLevels.SaveGear(_nview, _bag, _humanoid);
            }
            else
            {
                CompanionGear.DropAll(_bag, _humanoid, transform.position);
            }

            // Release is the last step, after the gear has been kept or dropped.
            CompanionKeep.Release(_nview.GetZDO());
        }
    }

    /// <summary>
    /// Called once from Awake to apply the stored name, strength, role and job before the first
    /// Update.
    /// </summary>
    private void ApplyStoredName()
    {
        if (_character == null || _nview == null || !_nview.IsValid())
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        if (zdo == null)
        {
            return;
        }

        string stored = zdo.GetString(NameKey, string.Empty);
        if (!string.IsNullOrEmpty(stored))
        {
            _character.m_name = stored;
        }

        // Clamped to 0.05..1: a stored 3 reads as 1, a stored 0 as 0.05, and a missing key as 1.
        _strength = Mathf.Clamp(zdo.GetFloat(StrengthKey, 1f), 0.05f, 1f);
        _role = CompanionRole.Read(_nview);
        ReadJob(zdo);
    }

    /// <summary>
    /// Runs on every owned slow tick so barracks orders, role changes and renames written to the
    /// ZDO elsewhere take effect here.
    /// </summary>
    private void RefreshFromZdo()
    {
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        if (zdo == null)
        {
            return;
        }

        _strength = Mathf.Clamp(zdo.GetFloat(StrengthKey, 1f), 0.05f, 1f);
        _role = CompanionRole.Read(_nview);
        ReadJob(zdo);

        // A companion with no stored owner takes the local player it follows as its owner.
        if (string.IsNullOrEmpty(zdo.GetString("MP_Owner", string.Empty)))
        {
            string followName = zdo.GetString(ZDOVars.s_follow, string.Empty);
            Player self = Player.m_localPlayer;
            if (!string.IsNullOrEmpty(followName) && self != null && followName == self.GetPlayerName())
            {
                zdo.Set("MP_Owner", followName);
                zdo.Set("MP_OwnerId", self.GetPlayerID());
            }
        }

        // Pick up a rename made elsewhere.
        if (_character != null)
        {
            string stored = zdo.GetString(NameKey, string.Empty);
            if (!string.IsNullOrEmpty(stored) && _character.m_name != stored)
            {
                _character.m_name = stored;
            }
        }
    }

    // Whether this companion has an errand in hand.
    private bool Busy()
    {
        // Uses reference checks rather than Unity's null, so a destroyed errand object still
        // counts as busy until its Update method notices it and ends the errand.
        return _fetchTarget is not null || _labour.Target is not null
            || _task.Job != CompanionBuild.Job.None || _depositChest is not null
            || _mendBench is not null || _feeder is not null;
    }

    private void Update()
    {
        // The elapsed time is added in the finally block, so every early return is still counted
        // in the shared timing.
        long stamp = Timing.Begin();
        try
        {
            // Fighting runs on a short cadence so a blow is not throttled; everything else
            // keeps the slower cadence below.
            if (Time.time >= _nextFight && _character != null && _nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                _nextFight = Time.time + 0.1f;
                CompanionFight.Tick(_fight, _character, _humanoid, _ai);
                Sentinel();
            }

            // Runs every ten seconds on any machine, before the ownership check.
            if (Time.time >= _nextKeep)
            {
                _nextKeep = Time.time + 10f;
                CompanionLevels.Watch(_character, _nview);
            }

            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckIntervalSeconds;

            // Losing ownership clears _tookCharge so the keep-and-restore step repeats if this
            // machine owns the companion again.
            if (_character == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                _tookCharge = false;
                return;
            }

            // The first owned tick with a ready bag: keep the companion and restore its worn gear and health.
            if (!_tookCharge && CompanionGear.BagReady(_bag))
            {
                _tookCharge = true;
                CompanionKeep.Keep(_nview, _character);
                CompanionGear.RestoreWorn(_nview, _bag, _humanoid, transform.position);
                CompanionFeeder.ApplyMaxHealth(_character, _nview);
            }

            // A dismissed companion does nothing else in this tick, including the work and recall
            // steps below.
            if (CompanionDismiss.WasDismissed(_nview.GetZDO()))
            {
                CompanionDismiss.LeaveBehind(_character, _bag, _humanoid);
                return;
            }

            RefreshFromZdo();

            if (Time.time >= _nextDigest)
            {
                _nextDigest = Time.time + 10f;
                CompanionFeeder.Digest(_character, _nview);
            }

            // Doors, retreat and unstuck handling run on every slow tick before sensing, so a
            // retreat decided here already shapes the sense and work steps that follow.
            CompanionFight.MindDoors(_fight, _character, _ai);
            UpdateRetreat();
            UpdateUnstuck();

            // Looking around is done once a second.
            if (Time.time >= _nextSense)
            {
                _nextSense = Time.time + 1f;
                Sense();
            }

            // Gear upkeep and health regeneration run every four seconds.
            if (Time.time >= _nextGearCheck)
            {
                _nextGearCheck = Time.time + 4f;
                CompanionLevels.Regen(_character);

                // The bag is only sorted, dressed from and eaten from while no one has it open.
                if (_bag != null && !_bag.IsInUse())
                {
                    CompanionGear.ValidateGrid(_bag);
                    CompanionCombat.ClearUnshowable(_bag, _humanoid);
                    CompanionLevels.Dress(_character, _humanoid, _bag, _role);
                    CompanionGear.SyncGear(_bag, _humanoid);
                    CompanionCombat.KeepSidearm(_bag, _humanoid);
                    CompanionCombat.StockQuiver(_bag, _humanoid);
                    CompanionCombat.RestoreNativeWeapons(_humanoid);
                    CompanionGear.SaveWorn(_nview, _humanoid);

                    CompanionGear.TryEat(_character, _bag, _tameable);
                }

                // The usable-gear check gets strength times the role factor: a gatherer at
                // strength 0.5 with a combat setting of 0.3 passes 0.15, a warrior at full
                // strength passes 1.
                CompanionCombat.EnsureUsable(_character, _humanoid, _strength * CombatFactor());

                if (_bag != null && !_bag.IsInUse())
                {
                    CompanionCombat.StashNativeWeapons(_bag, _humanoid);
                }
            }

            // A warrior works once a second; other roles at the pace of their level.
            if (Time.time >= _nextWorkCheck)
            {
                // A warrior's work tick is every second; other roles use
                // CompanionLevels.WorkSeconds with a one-second base.
                _nextWorkCheck = Time.time + (_role == Role.Warrior ? 1f : CompanionLevels.WorkSeconds(_character, 1f));
                DoWork();
            }

            UpdateTaskText();

            // Any move of more than a metre counts as moving and restarts the stuck timer used
            // below and in the recall test.
            if (Vector3.Distance(transform.position, _lastSpot) > 1f)
            {
                _lastSpot = transform.position;
                _lastMovedAt = Time.time;
            }

            // A companion on an errand is never recalled, because its follow target is the
            // errand's object.
            if (Busy())
            {
                return;
            }

            // A companion that fell far behind the one it follows, or got stuck on the way,
            // is brought to its side.
            GameObject follow = _ai != null ? _ai.GetFollowTarget() : null;
            if (follow == null)
            {
                return;
            }

            float limit = Plugin.CompanionRecallDistance.Value;
            // A limit of zero or less turns the recall off.
            if (limit <= 0f)
            {
                return; // turned off on purpose
            }

            float gap = Vector3.Distance(transform.position, follow.transform.position);

            // Progress means being within 6 m, or at least 0.5 m closer than the best so far; e.g.
            // best 20 m, now 19.4 m counts, now 19.6 m does not.
            if (gap < 6f || gap < _recallClosest - 0.5f)
            {
                _recallClosest = gap;
                _recallProgressAt = Time.time;
            }

            if (gap < 6f)
            {
                return; // close enough, so there is nothing to do
            }

            bool buried = Buried(follow.transform.position);
            // Far means beyond twice the limit but at least 80 m: a limit of 30 gives 80 m, a
            // limit of 50 gives 100 m.
            bool far = gap > Mathf.Max(limit * 2f, 80f);
            // True while the companion is alerted or has a target; a stuck companion is not moved
            // out of a fight.
            bool fighting = _ai.IsAlerted() || _ai.GetTargetCreature() != null;

            // Besides being buried or far away: no closer for a while and not moving, outside a fight.
            bool giveUp = Time.time - _recallProgressAt > (gap >= limit ? 3f : 8f);
            bool stuck = Time.time - _lastMovedAt > StuckSeconds;

            // Buried or far companions are moved at once; otherwise only past 8 m, after giving
            // up, when not moving and not in a fight.
            if (buried || far || (gap > 8f && giveUp && stuck && !fighting))
            {
                Vector3 side = Companion.SpotBeside(follow.transform, 0);
                // A far companion is moved without a log line; the trackers below reset either way
                // so the next check starts fresh.
                if (CreatureMover.Move(_character, side, Companion.FacingFrom(side, follow.transform)) && !far)
                {
                    Plugin.Log.LogInfo(_character.m_name + " was " + (buried ? "stuck in the ground" : "stuck") + " " + Mathf.RoundToInt(gap).ToString() + " m away and was brought to your side.");
                }

                _recallClosest = float.MaxValue;
                _recallProgressAt = Time.time;
                _lastSpot = transform.position;
                _lastMovedAt = Time.time;
            }
        }
        finally
        {
            Timing.Add(UpdateTiming, stamp);
        }
    }

    /// <summary>
    /// True when the companion stands more than 1.5 m below the ground under it while the leader
    /// does not; e.g. companion at y 8 over ground at 10, leader at y 20 over ground at 20, gives
    /// true.
    /// </summary>
    private bool Buried(Vector3 leader)
    {
        if (ZoneSystem.instance == null)
        {
            return false;
        }

        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        // The same 1.5 m allowance applies to both, so a leader down in the same hole does not
        // make the companion count as buried.
        if (position.y >= ground - 1.5f)
        {
            return false; // standing on the ground
        }

        return leader.y >= ZoneSystem.instance.GetGroundHeight(leader) - 1.5f;
    }

    /// <summary>
    /// Who owns this companion, read from the ZDO instead of cached.
    /// </summary>
    private Player Owner()
    {
        ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        if (zdo == null || !CompanionDismiss.Recorded(zdo))
        {
            return null; // no stored owner; do not guess
        }
        List<Player> players = Player.GetAllPlayers();
        if (players == null)
        {
            return null;
        }
        foreach (Player player in players)
        {
            if (player != null && CompanionDismiss.BelongsTo(zdo, player))
            {
                return player;
            }
        }
        return null;
    }

    // The player it follows, also while it is off on an errand for them.
    private Player Leader()
    {
        GameObject follow = _ai != null ? _ai.GetFollowTarget() : null;
        Player player = follow != null ? follow.GetComponent<Player>() : null;

        if (player == null && _followBeforeFetch != null)
        {
            player = _followBeforeFetch.GetComponent<Player>();
        }

        return player;
    }

    // Where it runs to: its leader, else its spot at home, else where it stands.
    private Vector3 SafeSpot()
    {
        Player leader = Leader();
        if (leader != null)
        {
            return leader.transform.position;
        }
        if (_hasHome)
        {
            return _home;
        }
        return transform.position;
    }

    /// <summary>
    /// True while a warrior with a home and no one to follow is guarding its post.
    /// </summary>
    private bool Guarding()
    {
        if (_role != Role.Warrior || Working || !_hasHome || _ai == null || _ai.GetFollowTarget() != null || _nview == null || !_nview.IsValid())
        {
            return false;
        }

        return string.IsNullOrEmpty(_nview.GetZDO().GetString(ZDOVars.s_follow, string.Empty));
    }

    /// <summary>True when the threat has cornered the companion rather than letting it go.</summary>
    private bool Cornered()
    {
        if (_threat == null)
        {
            return true;
        }

        // Already back at its spot: it is not being chased.
        if (Vector3.Distance(transform.position, SafeSpot()) < 4f)
        {
            return true;
        }

        // Or it has been running long enough and is still this close.
        return Vector3.Distance(transform.position, _threat.transform.position) < 2.5f
            && Time.time - _fleeStarted > 3f;
    }

    /// <summary>
    /// Combines the retreat, weaponless, fleeing and guard-radius rules; the first rule that
    /// refuses decides, and true is returned only if none refuses.
    /// </summary>
    internal bool WillFight(Character target)
    {
        // Falling back to heal: only fights when cornered.
        if (_retreating && !RetreatCornered(target))
        {
            return false;
        }

        // Without weapons it only fights back against something right on top of it that is after it.
        if (_role != Role.Warrior || _humanoid == null || _humanoid.m_unarmedWeapon == null)
        {
            if (CompanionLoadout.NoWeapons(_character) && target != null)
            {
                bool next = Vector3.Distance(transform.position, target.transform.position) <= 3f
                    && CompanionSense.IsAfter(target, _character, null);
                if (!next)
                {
                    return false;
                }
            }
        }
        // Gatherers, gardeners and healers that are fleeing only fight once Cornered says so.
        if ((_role == Role.Gatherer || _role == Role.Gardener || _role == Role.Healer)
            && _fleeing && !Cornered())
        {
            return false;
        }

        // A guard turns down targets farther than the guard radius from home, measured on the
        // ground plane.
        if (Guarding() && target != null
            && Utils.DistanceXZ(target.transform.position, _home) > GuardRadius())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing setting gives 0, and 0 turns retreating off in UpdateRetreat; values are clamped
    /// into 0..1.
    /// </summary>
    private static float RetreatHealth()
    {
        return Plugin.CompanionRetreatHealth == null
            ? 0f
            : Mathf.Clamp01(Plugin.CompanionRetreatHealth.Value);
    }

    private static bool SmartFight()
    {
        return Plugin.CompanionSmartFight != null && Plugin.CompanionSmartFight.Value;
    }

    /// <summary>
    /// With no target, or no leader and no home to run to, the companion is cornered at once.
    /// </summary>
    private bool RetreatCornered(Character target)
    {
        // Cornered means fighting back beats running: a target on top of it that is after it,
        // or nowhere to go, no leader and no spot.
        if (target == null)
        {
            return true;
        }

        if (Leader() == null && !_hasHome)
        {
            return true;
        }

        // Give the retreat a moment to open some distance first.
        if (Time.time - _retreatStarted < 3f)
        {
            return false;
        }

        return Vector3.Distance(transform.position, target.transform.position) < 3f
            && CompanionSense.IsAfter(target, _character, null);
    }

    /// <summary>
    /// Decides whether the companion is falling back to heal, with a small band so it does not flip
    /// each tick, then finds the nearest threat and tries to eat.
    /// </summary>
    private void UpdateRetreat()
    {
        if (_ai == null || _character == null)
        {
            return;
        }

        float threshold = RetreatHealth();

        bool was = _retreating;

        if (threshold <= 0f || _character.IsDead())
        {
            _retreating = false;
        }
        else
        {
            // Hysteresis: with a threshold of 0.3 the retreat starts below 30% health and lasts
            // until health reaches 35%; the hold value never exceeds 99%.
            float hold = Mathf.Min(threshold + 0.05f, 0.99f);
            _retreating = _character.GetHealthPercentage() < (was ? hold : threshold);
        }

        if (!_retreating)
        {
            _retreatThreat = null;
            _retreatFeeder = null;

            if (was)
            {
                Plugin.Log.LogInfo(_character.m_name + " has healed up and is ready to fight again.");
            }

            return;
        }

        Player leader = Leader();
        // The threat is taken within 15 m of the companion; it feeds Fleeing, DescribeTask,
        // FightingOrChasing and the errand-dropping rule in DoWork.
        _retreatThreat = CompanionSense.NearestThreat(_character, transform.position, 15f, leader, true);

        if (!was)
        {
            _retreatStarted = Time.time;
            // Zero lets RetreatEat run on this same tick.
            _nextRetreatEat = 0f;

            Character brave = _ai.GetTargetCreature();

            Plugin.Log.LogInfo(_character.m_name + " is badly hurt and falls back "
                + (leader != null ? "to you" : "to its spot") + " to heal.");

            if (_retreatThreat != null || brave != null)
            {
                CompanionVoice.Remark(_character, Loc.T("compb_retreat_say"));
            }

            // The current target is kept only if it already corners the companion; within the
            // first three seconds RetreatCornered is false unless there is nowhere to run, so
            // usually it is dropped.
            if (brave != null && !RetreatCornered(brave))
            {
                CompanionFight.Drop(_ai);
            }
        }

        RetreatEat();
    }

    /// <summary>
    /// Every three seconds while retreating: eat from the bag first, else from a feeder within 5 m
    /// once 60 s have passed since the last meal.
    /// </summary>
    private void RetreatEat()
    {
        if (Time.time < _nextRetreatEat || _nview == null || !_nview.IsValid())
        {
            return;
        }

        _nextRetreatEat = Time.time + 3f;

        long ownerId = CompanionSense.OwnerId(_nview);
        // The feeder found here also becomes Idle's destination during the retreat, even when this
        // tick ate from the bag.
        _retreatFeeder = CompanionFeeder.Find(transform.position, ownerId, _skipUntil);

        if (_bag != null && !_bag.IsInUse() && CompanionGear.TryEat(_character, _bag, _tameable))
        {
            Plugin.Log.LogInfo(_character.m_name + " ate from its bag while falling back.");
            return;
        }

        if (_retreatFeeder != null && Time.time - _lastAte >= 60f
            && CompanionBuild.DistanceTo(_retreatFeeder, transform.position) <= 5f)
        {
            if (CompanionFeeder.Eat(_character, _nview, _retreatFeeder, ownerId))
            {
                _lastAte = Time.time;
            }
        }
    }

    /// <summary>
    /// Runs while the setting is on, and also while a step is already under way so that step can
    /// finish after the setting is switched off.
    /// </summary>
    private void UpdateUnstuck()
    {
        if (!CompanionUnstuck.On && !_unstuck.Stepping)
        {
            return;
        }

        bool wants = WantsToMove(out Vector3 goal, out bool followingOwner);
        // The leader-follow flag passes false while guarding; a completed step resets the recall
        // and movement trackers so they do not count the step as being stuck.
        if (_unstuck.Tick(_character, goal, wants, Leader(), followingOwner && !Guarding()))
        {
            _recallClosest = float.MaxValue;
            _recallProgressAt = Time.time;
            _lastSpot = transform.position;
            _lastMovedAt = Time.time;
        }
    }

    /// <summary>
    /// Where this companion wants to walk to, and whether that goal is its owner.
    /// </summary>
    private bool WantsToMove(out Vector3 goal, out bool followingOwner)
    {
        goal = transform.position;
        followingOwner = false;

        if (_ai == null || _character == null || _character.IsDead() || (_bag != null && _bag.IsInUse()))
        {
            return false; // not free to go anywhere
        }

        // Busy with a door it just opened.
        if (_fight.Door != null && Time.time - _fight.DoorOpenedAt < 3f)
        {
            return false;
        }

        // In a fight the target is the goal until it is within striking range.
        Character target = _ai.GetTargetCreature();
        if (target != null)
        {
            if (_backing)
            {
                // Backing away to keep shooting.
                return false;
            }

            ItemDrop.ItemData weapon = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
            // Without a weapon the strike range is 2 m; with range 2, a target of radius 0.5 five
            // metres away leaves 4.5 m, which exceeds 3.5 m, so it still wants to close in.
            float strike = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_aiAttackRange : 2f;
            goal = target.transform.position;
            return Vector3.Distance(transform.position, goal) - target.GetRadius() > strike + 1.5f;
        }

        GameObject follow = _ai.GetFollowTarget();
        if (follow != null)
        {
            goal = follow.transform.position;
            bool owner = follow.GetComponent<Player>() != null;
            followingOwner = owner;

            // Labour within arm's reach: it is where it needs to be.
            if (_labour.Target != null && CompanionLabour.DistanceTo(_labour, transform.position) <= 3f)
            {
                return false;
            }

            // Distance on the ground plane: more than 4.5 m from a followed player or 5 m from any
            // other followed object.
            return Utils.DistanceXZ(transform.position, goal) > (owner ? 4.5f : 5f);
        }

        if (_returning && _hasHome)
        {
            goal = _home;
            return true;
        }

        return false;
    }

    /// <summary>
    /// After the creature AI ticks, steer while it steps aside, so the AI cannot override the step.
    /// </summary>
    internal void AfterAI()
    {
        if (_character == null || _ai == null || _character.IsDead())
        {
            return;
        }

        if (_unstuck.Stepping)
        {
            _backing = false;
            _unstuck.Steer(_character, _ai);
            return;
        }

        KeepRange();
    }

    // A smart fighter with a ranged weapon backs away from a target that comes too close.
    private void KeepRange()
    {
        Character target = _ai.GetTargetCreature();
        ItemDrop.ItemData weapon = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
        if (!SmartFight() || target == null || target.IsDead() || _retreating || _character.InAttack() || !CompanionCombat.IsRangedWeapon(weapon))
        {
            _backing = false;
            return;
        }

        Vector3 position = transform.position;
        float gap = Utils.DistanceXZ(position, target.transform.position) - target.GetRadius();
        if (_backing)
        {
            // A backing run ends past 9 m or after three seconds, and a new one may not start for
            // four seconds.
            if (gap > 9f || Time.time - _backStarted > 3f)
            {
                _backing = false;
                _nextBacking = Time.time + 4f;
                return;
            }
        }
        else if (gap >= 5f || Time.time < _nextBacking)
        {
            return;
        }

        // The path behind is rechecked at most four times a second; between checks the last answer
        // and direction are reused.
        if (Time.time >= _nextBackCheck)
        {
            _nextBackCheck = Time.time + 0.25f;
            Vector3 away = position - target.transform.position;
            away.y = 0f;
            // With the target almost on the same spot the direction would be undefined, so the
            // companion's own backward facing is used.
            if (away.sqrMagnitude < 0.01f)
            {
                away = -transform.forward;
                away.y = 0f;
            }
            _backClear = away.sqrMagnitude > 0.001f && ClearWay(position, away.normalized, out _backDir);
        }

        // With no clear way back it stops backing and waits two seconds before trying again.
        if (!_backClear)
        {
            _backing = false;
            _nextBacking = Time.time + 2f;
            return;
        }

        if (!_backing)
        {
            _backing = true;
            _backStarted = Time.time;
            CompanionFight.Log(_character.m_name + " backs away from " + CompanionSense.Plain(target.m_name) + " to keep shooting.");
        }

        _ai.MoveTowards(_backDir, true);
    }

    // The first direction near "away" with nothing in the way, ground to stand on and no hazard.
    private static bool ClearWay(Vector3 position, Vector3 away, out Vector3 dir)
    {
        Vector3 eye = position + Vector3.up * 0.8f;
        foreach (float angle in BackAngles)
        {
            dir = Quaternion.Euler(0f, angle, 0f) * away;
            Vector3 step = position + dir * 2.5f;
            if (!Physics.Raycast(eye, dir, 2.5f, Companion.BlockMask)
                && Physics.Raycast(step + Vector3.up * 1.5f, Vector3.down, 4f, Companion.GroundMask)
                && !CompanionSense.Hazard(step))
            {
                return true;
            }
        }

        // When every angle fails the plain away direction is returned with false, and KeepRange
        // does not use it.
        dir = away;
        return false;
    }

    // What the owner is fighting: what the owner just struck, else the nearest thing after them.
    private Character OwnersFight(Player player)
    {
        float range = _ai.m_alertRange;
        if (_ownerStruck != null && Time.time - _ownerStruckAt < 10f && CompanionFight.Fair(_ownerStruck)
            && Vector3.Distance(_ownerStruck.transform.position, player.transform.position) <= range)
        {
            return _ownerStruck;
        }

        _ownerStruck = null;
        return CompanionSense.NearestAfter(_character, player.transform.position, range, player);
    }

    private float CombatFactor()
    {
        // Warriors fight at full factor; every other role uses the gatherer combat setting clamped
        // to 0.1..1.
        return _role == Role.Warrior
            ? 1f
            : Mathf.Clamp(Plugin.GathererCombatStrength.Value, 0.1f, 1f);
    }

    /// <summary>
    /// True only when an errand is running and the AI's follow target is no longer the errand's
    /// object; then every errand field is cleared without restoring the old follow target.
    /// </summary>
    private bool Commanded()
    {
        if (_ai == null || _errandFollow == null || _ai.GetFollowTarget() == _errandFollow)
        {
            return false;
        }

        // Something else moved the companion's follow target: the errand is dropped.
        _errandFollow = null;
        _followBeforeFetch = null;
        _fetchTarget = null;
        _labour = default(CompanionLabour.Job);
        _task = default(CompanionBuild.Task);
        _depositChest = null;
        _mendBench = null;
        _feeder = null;

        // Back to the player named in its follow record if that is its owner, else to its owner, else it stays put.
        ZDO zdo = _nview.GetZDO();
        string followName = zdo.GetString(ZDOVars.s_follow, string.Empty);
        Player owner = null;
        if (!string.IsNullOrEmpty(followName))
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerName() == followName)
                {
                    owner = player;
                    break;
                }
            }
        }

        if (owner == null || !CompanionDismiss.BelongsTo(zdo, owner))
        {
            owner = Owner();
        }

        if (owner != null)
        {
            _ai.SetFollowTarget(owner.gameObject);
            zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());
            Plugin.Log.LogInfo(_character.m_name + " dropped the errand to follow " + owner.GetPlayerName() + ".");
        }
        else
        {
            _ai.SetFollowTarget(null);
            zdo.Set(ZDOVars.s_follow, string.Empty);
            Plugin.Log.LogInfo(_character.m_name + " dropped the errand and stays put.");
        }

        return true;
    }

    /// <summary>
    /// Gatherer deposit: returns true while the deposit errand occupies this tick, so DoWork stops
    /// there; it starts a trip when the bag is full or a stacking run continues.
    /// </summary>
    private bool UpdateDeposit(long ownerId)
    {
        if (Commanded())
        {
            return true;
        }

        // A fetch, labour or mend errand in hand blocks deposits.
        if (_ai == null || _bag == null || _character == null || _fetchTarget is not null
            || _labour.Target is not null || _mendBench is not null)
        {
            return false;
        }

        if (_depositChest is not null)
        {
            // The reference is set but Unity reports the chest destroyed, so the trip ends without
            // a skip entry.
            if (_depositChest == null)
            {
                EndDeposit();
                return false;
            }

            float distance = CompanionBuild.DistanceTo(_depositChest, transform.position);

            // Within 3.5 m the items are moved; in matching mode the trip count rises and
            // _stackMore asks for another stacking trip on a later tick.
            if (distance <= 3.5f)
            {
                int moved = _depositMatching
                    ? CompanionWork.StockMatching(_bag, _depositChest, ownerId)
                    : CompanionWork.StockInto(_bag, _depositChest, ownerId);
                if (_depositMatching)
                {
                    _stackTrips++;
                    _stackMore = true;
                    Plugin.Log.LogInfo("Gatherer " + _character.m_name + " stacked " + moved.ToString() + " stack(s) onto a chest holding the same items.");
                }
                else
                {
                    _stackTrips = 0;
                    _stackMore = false;
                    Plugin.Log.LogInfo("Gatherer " + _character.m_name + " put " + moved.ToString() + " stack(s) into a chest.");
                }

                // A chest that took nothing is skipped for two minutes.
                if (moved == 0)
                {
                    _skipUntil[_depositChest.GetInstanceID()] = Time.time + 120f;
                }

                EndDeposit();
                return true;
            }

            // Not closing in for six seconds or forty seconds in total marks the chest as skipped
            // for five minutes; a matching trip still counts toward the four-trip limit.
            if (StoppedGettingCloser(distance) || Time.time - _depositStarted > 40f)
            {
                _skipUntil[_depositChest.GetInstanceID()] = Time.time + 300f;
                if (_depositMatching)
                {
                    _stackTrips++;
                }
                Plugin.Log.LogInfo("Gatherer " + _character.m_name + " could not get to the chest and will try another.");
                EndDeposit();
            }

            return true;
        }

        Inventory inventory = _bag.GetInventory();
        bool matching = CompanionWork.StackOntoMatching;
        // Stacking continues while _stackMore is set even though the bag still has free slots.
        bool stack = matching && _stackMore;

        // Nothing to deposit: the bag still has room and it is not stacking, or nothing in it can be stocked.
        if (inventory == null || (!stack && inventory.HaveEmptySlot()) || !CompanionWork.HasStockable(_bag))
        {
            _bagFullNoChest = false;
            _stackMore = false;
            _stackTrips = 0;
            return false;
        }

        float range = Plugin.GathererChestRange.Value;
        GameObject anchor = _ai.GetFollowTarget();
        // A companion told to stay searches around its home through the marker object.
        if (anchor == null && _hasHome)
        {
            anchor = HomeMarker();
        }

        // Matching chests are only sought while stacking is enabled and fewer than four stacking
        // trips were made; the search radius is reach plus chest range, e.g. 20 + 10 gives 30 m.
        Container chest = range > 0f && anchor != null && matching && _stackTrips < 4
            ? CompanionWork.FindMatchingChest(_bag, anchor.transform.position, Plugin.GathererReach.Value + range, ownerId, _skipUntil)
            : null;
        _depositMatching = chest != null;
        if (chest == null)
        {
            chest = range > 0f && anchor != null
                ? CompanionWork.FindChestWithRoom(_bag, anchor.transform.position, Plugin.GathererReach.Value + range, ownerId, _skipUntil)
                : null;
        }
        // With no chest found during a stacking run and room left in the bag, the run simply ends.
        if (chest == null && stack && inventory.HaveEmptySlot())
        {
            _stackMore = false;
            _stackTrips = 0;
            return false;
        }

        if (chest == null)
        {
            // The full-bag remark is made once and not repeated until a deposit becomes possible
            // or the bag frees up.
            if (!_bagFullNoChest)
            {
                _bagFullNoChest = true;
                Plugin.Log.LogInfo("Gatherer " + _character.m_name + " has a full bag and no chest with room it can use nearby.");
                CompanionVoice.Remark(_character, Loc.T("compb_bag_no_chest"));
            }
            return false;
        }

        _bagFullNoChest = false;

        // The follow target it had is restored when the errand ends.
        _followBeforeFetch = anchor;
        _depositChest = chest;
        _depositStarted = Time.time;
        StartErrand();
        _errandFollow = chest.gameObject;
        _ai.SetFollowTarget(chest.gameObject);
        if (_depositMatching)
        {
            Plugin.Log.LogInfo("Gatherer " + _character.m_name + " is taking items to a chest "
                + Mathf.RoundToInt(Vector3.Distance(transform.position, chest.transform.position)).ToString() + " m away that already holds them.");
        }
        else
        {
            Plugin.Log.LogInfo("Gatherer " + _character.m_name + " has a full bag and is taking it to a chest "
                + Mathf.RoundToInt(Vector3.Distance(transform.position, chest.transform.position)).ToString() + " m away.");
        }
        // During a stacking run the spoken remark is skipped; only the log line is written.
        if (!stack)
        {
            CompanionVoice.Remark(_character, Loc.T("compb_bag_to_chest"));
        }
        return true;
    }

    // Fleeing, fighting, falling back from a threat, or a guard with a threat in sight.
    private bool FightingOrChasing()
    {
        if (_fleeing || CompanionFight.InFight(_fight, _ai) || (_retreating && _retreatThreat != null))
        {
            return true;
        }
        if (_ai.IsAlerted() || _ai.GetTargetCreature() != null)
        {
            return true;
        }
        return Guarding() && _threat != null;
    }

    /// <summary>
    /// Feeding has the first say in DoWork: returns true while walking to a feeder or after eating
    /// from one within reach.
    /// </summary>
    private bool UpdateFeed()
    {
        if (_ai == null || _character == null || _nview == null || !_nview.IsValid() || _character.IsDead())
        {
            return false;
        }

        if (_feeder is not null)
        {
            if (Commanded())
            {
                return true;
            }

            // A destroyed feeder or any danger ends the walk; the next feeder search waits for the
            // five-second check.
            if (_feeder == null || FightingOrChasing())
            {
                EndFeed();
                return false;
            }

            float walked = CompanionBuild.DistanceTo(_feeder, transform.position);

            // Within 3 m it eats; a feeder that gives nothing is skipped for a minute.
            if (walked <= 3f)
            {
                if (CompanionFeeder.Eat(_character, _nview, _feeder, CompanionSense.OwnerId(_nview)))
                {
                    _lastAte = Time.time;
                }
                else
                {
                    _skipUntil[_feeder.GetInstanceID()] = Time.time + 60f;
                }
                EndFeed();
                return true;
            }

            // Not getting closer for six seconds or walking for forty gets the feeder skipped for
            // five minutes.
            if (StoppedGettingCloser(walked) || Time.time - _feedStarted > 40f)
            {
                _skipUntil[_feeder.GetInstanceID()] = Time.time + 300f;
                Plugin.Log.LogInfo(_character.m_name + " could not get to the feeder and will try again later.");
                EndFeed();
            }

            return true;
        }

        // New searches happen at most every five seconds, only when no errand is in hand and at
        // least sixty seconds after the last meal.
        if (Time.time < _nextFeedCheck || Busy() || Time.time - _lastAte < 60f)
        {
            return false;
        }

        _nextFeedCheck = Time.time + 5f;

        if (FightingOrChasing() || !CompanionFeeder.WantsFood(_character, _nview.GetZDO()))
        {
            return false;
        }

        Container stand = CompanionFeeder.Find(transform.position, CompanionSense.OwnerId(_nview), _skipUntil);
        if (stand == null)
        {
            return false;
        }

        // A feeder already within 3 m is used in place without starting an errand.
        if (CompanionBuild.DistanceTo(stand, transform.position) <= 3f)
        {
            if (CompanionFeeder.Eat(_character, _nview, stand, CompanionSense.OwnerId(_nview)))
            {
                _lastAte = Time.time;
                return true;
            }

            _skipUntil[stand.GetInstanceID()] = Time.time + 60f;
            return false;
        }

        GameObject anchor = _ai.GetFollowTarget();
        if (anchor == null && _hasHome)
        {
            anchor = HomeMarker();
        }

        _followBeforeFetch = anchor;
        _feeder = stand;
        _feedStarted = Time.time;
        StartErrand();
        _errandFollow = stand.gameObject;
        _ai.SetFollowTarget(stand.gameObject);

        Plugin.Log.LogInfo(_character.m_name + " is hungry and is walking to a feeder "
            + Mathf.RoundToInt(Vector3.Distance(transform.position, stand.transform.position)).ToString() + " m away.");

        return true;
    }

    /// <summary>
    /// Unlike the other End methods it hands back the earlier follow target even when that is null,
    /// which leaves the AI following nothing.
    /// </summary>
    private void EndFeed()
    {
        _feeder = null;
        _errandFollow = null;
        if (_ai != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    private void EndDeposit()
    {
        _depositChest = null;
        _errandFollow = null;
        if (_ai != null && _followBeforeFetch != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    /// <summary>
    /// Keeps a gatherer's tools in shape: worn tools are mended where it stands if it can,
    /// or at a bench it walks to. True while the companion is on its way to a bench.
    /// </summary>
    private bool UpdateMend(long ownerId)
    {
        if (Commanded())
        {
            return true;
        }

        if (_ai == null || _bag == null || _character == null || _fetchTarget is not null || _labour.Target is not null)
        {
            return false;
        }

        if (_mendBench is not null)
        {
            if (_mendBench == null)
            {
                EndMend();
                return false;
            }

            float walked = Vector3.Distance(transform.position, _mendBench.transform.position);
            if (walked <= 3.5f)
            {
                // A failed mend at the bench delays the next attempt by two minutes; a success
                // already set _nextMend to zero in MendHere.
                if (!MendHere())
                {
                    _nextMend = Time.time + 120f;
                }
                EndMend();
                return true;
            }

            // A bench it cannot reach is given up with a two-minute wait before worn tools are
            // checked again.
            if (StoppedGettingCloser(walked) || Time.time - _mendBenchStarted > 40f)
            {
                _nextMend = Time.time + 120f;
                Plugin.Detail("Gatherer " + _character.m_name + " could not get to the bench to mend its tools and carries on with what it has.");
                EndMend();
            }
            return true;
        }

        if (Time.time < _nextMend || !CompanionLabour.NeedsMending(_bag, _humanoid))
        {
            return false;
        }

        // Mending in place, when a bench is close enough for CompanionLabour.Mend, needs no
        // errand.
        if (MendHere())
        {
            return false;
        }

        GameObject anchor = _ai.GetFollowTarget();
        if (anchor == null && _hasHome)
        {
            anchor = HomeMarker();
        }
        // With nothing to follow and no home there is nowhere to search around, so it waits a
        // minute.
        if (anchor == null)
        {
            _nextMend = Time.time + 60f;
            return false;
        }

        // The bench is searched within gatherer reach plus chest range of the anchor.
        CraftingStation bench = CompanionLabour.FindMender(_bag, _humanoid, anchor.transform.position,
            Plugin.GathererReach.Value + Plugin.GathererChestRange.Value, ownerId);
        if (bench == null)
        {
            _nextMend = Time.time + 60f;
            Plugin.Detail("Gatherer " + _character.m_name + " has worn tools and no bench it can use nearby to mend them.");
            return false;
        }

        _followBeforeFetch = anchor;
        _mendBench = bench;
        _mendBenchStarted = Time.time;
        StartErrand();
        _errandFollow = bench.gameObject;
        _ai.SetFollowTarget(bench.gameObject);
        Plugin.Detail("Gatherer " + _character.m_name + " is taking its worn tools to a bench " + Mathf.RoundToInt(Vector3.Distance(transform.position, bench.transform.position)).ToString() + " m away to mend them.");
        CompanionVoice.Remark(_character, Loc.T("compb_tools_worn"));
        return true;
    }

    /// <summary>
    /// Returns true when at least one tool was mended; a refusal reason (such as a missing repair
    /// cost) postpones mending for two minutes, while no reason leaves _nextMend as it was.
    /// </summary>
    private bool MendHere()
    {
        int mended = CompanionLabour.Mend(_bag, _humanoid, transform.position, out string refused);
        if (mended > 0)
        {
            // Zero lets the next UpdateMend check the tools again straight away.
            _nextMend = 0f;
            Plugin.Detail("Gatherer " + _character.m_name + " mended " + mended.ToString() + " of its tools at a bench.");
            CompanionVoice.Remark(_character, Loc.T("compb_tools_mended"));
            return true;
        }

        if (refused != null)
        {
            _nextMend = Time.time + 120f;
            Plugin.Detail("Gatherer " + _character.m_name + " could not pay for the repair: " + refused + ". Put what it needs in its bag.");
        }
        return false;
    }

    private void EndMend()
    {
        _mendBench = null;
        _errandFollow = null;
        if (_ai != null && _followBeforeFetch != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    /// <summary>
    /// Gatherer chopping and mining: keeps working the current target or finds a new one; only runs
    /// when no fetch is in hand.
    /// </summary>
    private void UpdateLabour()
    {
        if (Commanded())
        {
            return;
        }

        if (_ai == null || _character == null || _bag == null || _fetchTarget is not null)
        {
            return;
        }

        Inventory inventory = _bag.GetInventory();

        // No labour while alerted or with a full bag.
        if (_ai.IsAlerted() || inventory == null || !inventory.HaveEmptySlot())
        {
            if (_labour.Target is not null)
            {
                EndLabour();
            }

            // The full-bag note is only written when the companion has a usable tool, and IdleNote
            // limits it to once a minute.
            if (inventory != null && !inventory.HaveEmptySlot() && CompanionLabour.HasTool(_bag, _humanoid))
            {
                IdleNote("its bag is full. Put a chest within " + (Plugin.GathererReach.Value + Plugin.GathererChestRange.Value).ToString() + " m of it, or empty its bag, and it carries on");
            }

            return;
        }

        if (_labour.Target is not null)
        {
            // Unity reports the target destroyed, so the job ends without a give-up entry.
            if (_labour.Target == null)
            {
                EndLabour();
                return;
            }

            // Within 3 m it swings on its own cadence, 1.6 s at base, scaled by
            // CompanionLevels.SwingSeconds.
            if (CompanionLabour.DistanceTo(_labour, transform.position) <= 3f)
            {
                if (Time.time >= _nextSwing)
                {
                    _nextSwing = Time.time + CompanionLevels.SwingSeconds(_character, 1.6f);

                    bool kept = CompanionLabour.Swing(_character, _humanoid, _bag, _labour, out ItemDrop.ItemData broken);
                    if (!kept)
                    {
                        EndLabour();
                        return;
                    }
                    // A tool that broke on this swing ends the job after the companion says
                    // whether a spare was found.
                    if (broken != null)
                    {
                        ToolBroke(broken);
                        EndLabour();
                        return;
                    }
                }

                // Restarting the timer on every tick in reach means the thirty-second limit only
                // counts time spent out of reach.
                _labourStarted = Time.time;
                StartErrand();
                return;
            }

            // Not closing in for six seconds or thirty seconds out of reach gets the target set
            // aside for UnreachableSeconds through CompanionLabour.GiveUpOn.
            if (StoppedGettingCloser(CompanionLabour.DistanceTo(_labour, transform.position)) || Time.time - _labourStarted > 30f)
            {
                CompanionLabour.GiveUpOn(_labour.Target, UnreachableSeconds);
                Plugin.Log.LogInfo("Gatherer " + _character.m_name + " could not get to " + _labour.Target.name + " and left it for now.");
                EndLabour();
            }

            return;
        }

        if (!CompanionLabour.HasTool(_bag, _humanoid))
        {
            // Without a tool the last refusal is cleared, so DescribeTask falls through to the
            // broken-tool or other sentences.
            _labourRefusal = null;
            return;
        }

        GameObject follow = _ai.GetFollowTarget();
        if (follow == null && _hasHome)
        {
            follow = HomeMarker();
        }

        // A companion told to stay searches only within 3 m of itself.
        float limit = follow != null ? Plugin.GathererReach.Value : 3f; // a companion told to stay stays, and only works what is in arm's reach
        Vector3 centre = follow != null ? follow.transform.position : transform.position;

        CompanionLabour.Job next = CompanionLabour.Find(_character, _humanoid, _bag, centre, limit, CompanionSense.OwnerId(_nview), _wanted, _threat, out _labourRefusal);
        if (next.Target == null)
        {
            IdleNote("nothing its tools can break within " + limit.ToString() + " m" + (follow == null ? ", and it was told to stay, so it only works what is in arm's reach" : "") + (_labourRefusal != null ? " (" + _labourRefusal + ")" : ""));
            return;
        }

        float walk = CompanionLabour.DistanceTo(next, transform.position);
        bool near = walk <= 3f;

        // A target farther than 3 m is only taken when there is something to follow, the home
        // marker included; the companion then walks to it as an errand.
        if (near || follow != null)
        {
            _labour = next;
            _labourStarted = Time.time;
            StartErrand();

            Plugin.Log.LogInfo("Gatherer " + _character.m_name + (next.Mine ? " is mining " : " is chopping ") + (next.Target.gameObject).name.Replace("(Clone)", "") + " " + Mathf.RoundToInt(walk).ToString() + " m away.");

            if (!near)
            {
                _followBeforeFetch = follow;
                _errandFollow = next.Target.gameObject;
                _ai.SetFollowTarget(next.Target.gameObject);
            }
        }
    }

    /// <summary>
    /// Pickaxe skills map to "pickaxe", any other skill to "axe"; the spoken key then becomes,
    /// e.g., "compb_axe_broke_new" when no spare tool is left.
    /// </summary>
    private void ToolBroke(ItemDrop.ItemData broken)
    {
        string skill = broken.m_shared.m_skillType == Skills.SkillType.Pickaxes ? "pickaxe" : "axe";
        bool spare = CompanionLabour.Tool(_bag, _humanoid, broken.m_shared.m_skillType) != null;

        Plugin.Log.LogInfo("Gatherer " + _character.m_name + " broke its " + CompanionSense.Plain(broken.m_shared.m_name) + (spare ? " and picked up another." : " and needs a new one."));
        CompanionVoice.Remark(_character, Loc.T(spare ? "compb_" + skill + "_broke_other" : "compb_" + skill + "_broke_new"));
    }

    /// <summary>
    /// Clearing _labourNext makes DoWork try a fetch before labour next time.
    /// </summary>
    private void EndLabour()
    {
        _labour = default(CompanionLabour.Job);
        _labourNext = false;
        _errandFollow = null;
        if (_ai != null && _followBeforeFetch != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    /// <summary>
    /// Setting _labourNext makes DoWork try labour before the next fetch.
    /// </summary>
    private void EndFetch()
    {
        _fetchTarget = null;
        _labourNext = true;
        _errandFollow = null;
        if (_ai != null && _followBeforeFetch != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    /// <summary>
    /// Builder work: carries out the current task once within 3.5 m, or finds the next one; nothing
    /// happens on a machine without a local player or with a work range of zero or less.
    /// </summary>
    private void UpdateBuild()
    {
        if (Commanded())
        {
            return;
        }

        if (_ai == null || _character == null || Player.m_localPlayer == null)
        {
            return;
        }

        float radius = Plugin.BuilderWorkRange.Value;
        if (radius <= 0f)
        {
            return;
        }

        if (_task.Job != CompanionBuild.Job.None)
        {
            // A task whose target is destroyed ends without a give-up entry.
            if (_task.Target == null)
            {
                EndTask();
                return;
            }

            if (CompanionBuild.DistanceTo(_task.Target, transform.position) <= 3.5f)
            {
                // A repair in reach raises the _mending flag so the end of a repair run can be
                // announced once.
                if (_task.Job == CompanionBuild.Job.Repair)
                {
                    _mending = true;
                }

                CompanionBuild.Do(_task, _character, _bag);
                EndTask();
                return;
            }

            // A target it stops closing in on, or thirty seconds of walking, is given up for
            // ninety seconds through CompanionBuild.GiveUp.
            if (StoppedGettingCloser(CompanionBuild.DistanceTo(_task.Target, transform.position)) || Time.time - _taskStarted > 30f)
            {
                CompanionBuild.GiveUp(_task.Target, 90f);
                EndTask();
            }

            return;
        }

        // The build search is done around what it follows or its home, else where it stands.
        GameObject follow = _ai.GetFollowTarget();
        if (follow == null && _hasHome)
        {
            follow = HomeMarker();
        }
        Vector3 anchor = follow != null ? follow.transform.position : transform.position;

        // Cleared before the search so the note below only reports why this search found nothing.
        CompanionBuild.LastLook = "";

        // With nothing to follow only what is within arm's reach is searched.
        CompanionBuild.Task next = CompanionBuild.Find(_character, _bag,
            follow != null ? radius : 3.5f, anchor, CompanionSense.OwnerId(_nview));
        if (next.Job == CompanionBuild.Job.None)
        {
            BuildNote(CompanionBuild.LastLook);
        }

        // The first search that returns no repair after a run of repairs ends the run with one log
        // line and one remark.
        if (next.Job != CompanionBuild.Job.Repair && _mending)
        {
            _mending = false;
            Plugin.Log.LogInfo("Builder " + _character.m_name + " has nothing left it can reach to mend.");
            CompanionVoice.Remark(_character, Loc.T("compb_all_mended"));
        }

        if (next.Job != CompanionBuild.Job.None)
        {
            // A target already within 3.5 m is worked at once without starting an errand.
            if (CompanionBuild.DistanceTo(next.Target, transform.position) <= 3.5f)
            {
                if (next.Job == CompanionBuild.Job.Repair)
                {
                    _mending = true;
                }

                CompanionBuild.Do(next, _character, _bag);
            }
            else if (follow != null)
            {
                _followBeforeFetch = follow;
                _task = next;
                _taskStarted = Time.time;
                StartErrand();
                _errandFollow = next.Target.gameObject;
                _ai.SetFollowTarget(next.Target.gameObject);
            }
        }
    }

    private void EndTask()
    {
        _task = default(CompanionBuild.Task);
        _errandFollow = null;
        if (_ai != null && _followBeforeFetch != null)
        {
            _ai.SetFollowTarget(_followBeforeFetch);
        }
        _followBeforeFetch = null;
    }

    /// <summary>
    /// The sentence for the companion sheet, naming the job the companion is on rather than
    /// saying a generic "working".
    /// </summary>
    private string DescribeTask()
    {
        Character target = _ai != null ? _ai.GetTargetCreature() : null;
        // Retreat and flight sentences apply only while the companion has no target; with a target
        // the fighting sentence wins.
        if (_retreating && _retreatThreat != null && target == null)
        {
            return Loc.T("compb_task_retreat");
        }
        if (_fleeing && _threat != null && target == null)
        {
            string fleeName = CompanionSense.Plain(_threat.m_name);
            return Loc.T("compb_task_running", CompanionSense.A(fleeName), fleeName);
        }
        if (target != null)
        {
            string name = CompanionSense.Plain(target.m_name);
            return Loc.T("compb_task_fighting", CompanionSense.A(name), name);
        }
        if (_depositChest is not null)
        {
            return Loc.T("compb_task_to_chest");
        }
        if (_mendBench is not null)
        {
            return Loc.T("compb_task_to_mend");
        }
        if (_feeder is not null)
        {
            return Loc.T("compb_task_feeder");
        }
        if (_fetchTarget != null && _fetchTarget.m_itemData?.m_shared != null)
        {
            return Loc.T("compb_task_pickup", CompanionSense.Plain(_fetchTarget.m_itemData.m_shared.m_name));
        }
        if (_labour.Target != null)
        {
            return CompanionLabour.Describe(_labour);
        }
        if (_task.Job != CompanionBuild.Job.None && _task.Target != null)
        {
            string build = CompanionBuild.Describe(_task);
            if (build != null)
            {
                return build;
            }
        }
        if (Working)
        {
            string work = CompanionJobs.Describe(_job);
            if (work != null)
            {
                return work;
            }
        }

        if (_role == Role.Gatherer && _bagFullNoChest)
        {
            return Loc.T("compb_task_need_chest");
        }

        if (_role == Role.Gatherer && !string.IsNullOrEmpty(_labourRefusal))
        {
            // The refusal text from the labour search is shown as is.
            return _labourRefusal; // says outright why it is not chopping or mining
        }

        if (_role == Role.Gatherer && _bag != null && CompanionLabour.HasBrokenTool(_bag, _humanoid)
            && !CompanionLabour.HasTool(_bag, _humanoid))
        {
            return Loc.T("compb_task_tool_broke");
        }

        if (Guarding())
        {
            if (_returning)
            {
                return Loc.T("compb_task_back_to_post");
            }
            if (_threat != null)
            {
                string watching = CompanionSense.Plain(_threat.m_name);
                return Loc.T("compb_task_guard_watch", CompanionSense.A(watching), watching);
            }
            return Loc.T("compb_task_guard");
        }

        if (Leader() != null)
        {
            return FollowingTask;
        }
        return Loc.T("compb_task_resting");
    }

    /// <summary>
    /// Only writes when the sentence actually changes, and then replicates it through the ZDO.
    /// </summary>
    private void UpdateTaskText()
    {
        string description = DescribeTask() ?? string.Empty;

        if (description == _lastTask || _nview == null || !_nview.IsValid())
        {
            return;
        }

        _lastTask = description;
        _nview.GetZDO().Set(TaskKey, description);
    }

    /// <summary>
    /// Logs the role and the ranges it will use once, and again after a barracks role change clears
    /// the flag.
    /// </summary>
    private void AnnounceRole()
    {
        if (!_roleAnnounced)
        {
            _roleAnnounced = true;
            Plugin.Log.LogInfo("Companion role read as: " + _role.ToString()
                + " (gatherer reach " + Plugin.GathererReach.Value.ToString()
                + ", chest range " + Plugin.GathererChestRange.Value.ToString()
                + ", builder range " + Plugin.BuilderWorkRange.Value.ToString()
                + ", guard radius " + GuardRadius().ToString()
                + ", guard leash " + GuardLeash().ToString() + ")");
        }
    }

    /// <summary>
    /// Defaults to 15 m when the setting is missing and is clamped to 5..40 m.
    /// </summary>
    private static float GuardRadius()
    {
        return Mathf.Clamp(Plugin.GuardRadius != null ? Plugin.GuardRadius.Value : 15f, 5f, 40f);
    }

    /// <summary>
    /// Defaults to 25 m, clamped to 10..60 m and kept at least 2 m beyond the guard radius: a
    /// radius of 40 with a leash of 25 gives 42.
    /// </summary>
    private static float GuardLeash()
    {
        return Mathf.Max(Mathf.Clamp(Plugin.GuardLeash != null ? Plugin.GuardLeash.Value : 25f, 10f, 60f), GuardRadius() + 2f);
    }

    /// <summary>A sentinel is not allowed to chase past its guard leash no matter who pulled it in.</summary>
    private void Sentinel()
    {
        if (_ai == null || _character == null || _character.IsDead())
        {
            return;
        }

        Character target = _ai.GetTargetCreature();
        if (target != null && !CompanionFight.Fair(target))
        {
            CompanionFight.Drop(_ai);
            return;
        }
        if (_retreating && target != null && !RetreatCornered(target))
        {
            CompanionFight.Drop(_ai);
            return;
        }

        if (_role == Role.Warrior)
        {
            if (Guarding())
            {
                float leash = GuardLeash();
                // While guarding, the alert range is set to the leash so the AI notices creatures
                // as far as the guard may chase.
                if (!Mathf.Approximately(_ai.m_alertRange, leash))
                {
                    _ai.m_alertRange = leash;
                }

                if (target == null)
                {
                    return;
                }

                float distance = Utils.DistanceXZ(target.transform.position, _home);
                // The chase ends when the target is beyond the leash from home, or the companion
                // itself is more than leash plus 5 m from home; e.g. leash 25 drops a target at 26
                // m or the companion at 31 m.
                if (distance > leash || Utils.DistanceXZ(transform.position, _home) > leash + 5f)
                {
                    CompanionFight.Log(_character.m_name + " let " + CompanionSense.Plain(target.m_name) + " go: it ran past the guard leash.");
                    _guardApproved = null;
                    CompanionFight.Drop(_ai);
                }
                else if (target != _guardApproved)
                {
                    // A new target is only taken on when it is within the guard radius.
                    bool intruder = distance <= GuardRadius();
                    if (intruder)
                    {
                        _guardApproved = target;
                        return;
                    }

                    CompanionFight.Drop(_ai);
                    return;
                }
            }
            else
            {
                // Outside guard duty a warrior's alert range goes back to the value read in Awake,
                // and the approved target is forgotten.
                if (!Mathf.Approximately(_ai.m_alertRange, _baseAlertRange))
                {
                    _ai.m_alertRange = _baseAlertRange;
                    _guardApproved = null;
                }
            }
        }
        else if (_role == Role.Gatherer || _role == Role.Gardener || _role == Role.Healer)
        {
            if (_fleeing && target != null && !Cornered())
            {
                // Attacked while fleeing but not cornered: keep running rather than
                // stopping to trade blows.
                CompanionFight.Drop(_ai);
            }
        }
    }

    /// <summary>
    /// One look around: a warrior guards its post or takes on what threatens its leader;
    /// a gatherer or healer runs from threats near it.
    /// </summary>
    private void Sense()
    {
        if (_ai == null || _character == null || _character.IsDead())
        {
            return;
        }

        Player leader = Leader();

        if (_role == Role.Warrior)
        {
            if (Guarding())
            {
                // The watched threat is the nearest within the leash of home, which is also the
                // direction the guard faces in Idle.
                _threat = CompanionSense.NearestThreat(_character, _home, GuardLeash(), null, false);
                if (!_guarding)
                {
                    StartGuard();
                }

                // Between fights: go for anything that came within the guard radius and can be seen
                // or is close.
                if (_ai.GetTargetCreature() == null)
                {
                    Character invader = CompanionSense.NearestThreat(_character, _home, GuardRadius(), null, false);
                    // An intruder within the radius is engaged only when the AI can see it or it
                    // is within 6 m of the companion.
                    if (invader != null && (_ai.CanSeeTarget(invader) || Vector3.Distance(invader.transform.position, transform.position) < 6f))
                    {
                        if (CompanionFight.Engage(_character, _ai, invader, "it came within the guard radius"))
                        {
                            _guardApproved = invader;
                        }
                    }
                }
                return;
            }

            // Leaving guard duty clears the guard flags once and logs it.
            if (_guarding)
            {
                _guarding = false;
                _returning = false;
                Plugin.Log.LogInfo(_character.m_name + " stopped guarding.");
            }

            _threat = null;

            if (leader == null)
            {
                return;
            }

            Character current = _ai.GetTargetCreature();

            // A retreating warrior does not take on new targets here.
            if (_retreating)
            {
                return;
            }

            // Smart fighting: join the fight the owner is in.
            if (SmartFight() && !_character.InAttack())
            {
                Character helping = OwnersFight(leader);
                if (helping != null)
                {
                    if (helping != current)
                    {
                        CompanionFight.Engage(_character, _ai, helping,
                            helping == _ownerStruck
                                ? "you are fighting it" : "it is going for you");
                    }
                    return;
                }
            }

            // Otherwise take on the nearest threat to its leader, unless its current target is after it.
            if (current == null || !CompanionSense.IsAfter(current, _character, leader))
            {
                Character threat = CompanionSense.NearestThreat(_character, leader.transform.position, _ai.m_alertRange, leader, true);
                if (threat != null && threat != current)
                {
                    CompanionFight.Engage(_character, _ai, threat, "it is going for you or for it");
                }
            }
        }
        else if (_role == Role.Gatherer || _role == Role.Healer)
        {
            // Gatherers and healers look for threats within 12 m; an alerted creature within 6 m
            // also counts.
            Character threat = CompanionSense.NearestThreat(_character, transform.position, 12f, leader, true);

            // Something close that is alerted counts as a threat too.
            if (threat == null)
            {
                Character near = CompanionSense.NearestThreat(_character, transform.position, 6f, leader, false);
                if (near != null)
                {
                    MonsterAI ai = near.GetBaseAI() as MonsterAI;
                    if (ai is not null && ai.IsAlerted())
                    {
                        threat = near;
                    }
                }
            }

            bool was = _fleeing;
            _threat = threat;

            // The errand in hand goes first, so it runs from where it stands.
            if (threat != null && Busy())
            {
                DropErrands();
            }
            // It only flees when more than 4 m from its safe spot; already there, it stays and
            // Cornered lets it fight.
            _fleeing = threat != null && Vector3.Distance(transform.position, SafeSpot()) > 4f;

            if (_fleeing && !was)
            {
                _fleeStarted = Time.time;
                bool hasLeader = Leader() != null;
                Plugin.Log.LogInfo("Gatherer " + _character.m_name + " is running from " + CompanionSense.Plain(threat.m_name)
                    + " back to " + (hasLeader ? "you" : "its spot") + ".");
                CompanionVoice.Remark(_character, hasLeader ? Loc.T("compb_flee_you") : Loc.T("compb_flee_spot"));
            }
        }
    }

    /// <summary>
    /// Marks guard duty as begun, picks the direction to watch and records the home as the patrol
    /// point in the ZDO.
    /// </summary>
    private void StartGuard()
    {
        _guarding = true;
        _returning = false;

        // Looks out away from the nearest player, else the way it faces.
        Player near = Player.GetClosestPlayer(_home, 30f);
        // Faces away from the nearest player within 30 m of home; if that player stands within 0.5
        // m of home the companion's own facing is used.
        Vector3 facing = near != null ? _home - near.transform.position : transform.forward;
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.25f)
        {
            facing = transform.forward;
            facing.y = 0f;
        }
        _guardFacing = facing.sqrMagnitude > 0.001f ? facing.normalized : UnityEngine.Vector3.forward;

        ZDO zdo = _nview.GetZDO();
        // The patrol keys are only written when patrol is off or the stored point is more than a
        // metre from home, so repeated starts do not rewrite them.
        if (!zdo.GetBool(ZDOVars.s_patrol, false)
            || Vector3.Distance(zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero), _home) > 1f)
        {
            zdo.Set(ZDOVars.s_patrolPoint, _home);
            zdo.Set(ZDOVars.s_patrol, true);
        }

        Plugin.Log.LogInfo(_character.m_name + " is guarding " + _home.ToString("F0")
            + ": fights anything within " + GuardRadius().ToString() + " m and chases up to " + GuardLeash().ToString() + " m.");
        CompanionVoice.Remark(_character, Loc.T("compb_hold_spot"));
    }

    /// <summary>
    /// Steers a companion at work, one walking back to its spot or feeder, or a sentinel holding its post.
    /// </summary>
    internal bool Idle(float dt)
    {
        // At a job and not in danger, job steering from CompanionJobs takes over completely while
        // the work place still exists.
        if (Working && !_fleeing && !_retreating && _nview != null && _nview.IsValid() && _nview.IsOwner()
            && !CompanionJobs.AnchorGone(_job))
        {
            return CompanionJobs.Steer(_job, _ai, _character, dt);
        }

        if (_ai == null || _character == null || !_hasHome || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            return false;
        }

        bool guarding = Guarding();
        if (!guarding && !_fleeing && !_retreating)
        {
            return false;
        }

        // Back to the post, or while falling back to a feeder it found, to that.
        Vector3 destination = _retreating && !guarding && _retreatFeeder != null
            ? _retreatFeeder.transform.position
            : _home;
        float distance = Utils.DistanceXZ(transform.position, destination);

        // Arrival is within 1.5 m for a guard and 3 m otherwise, measured on the ground plane.
        if (distance > (guarding ? 1.5f : 3f))
        {
            // A new return attempt starts when none is running or thirty seconds have passed since
            // the last progress; progress means 0.5 m closer than the best so far.
            if (!_returning || Time.time - _returnProgressAt > 30f)
            {
                _returning = true;
                _returnClosest = distance;
                _returnProgressAt = Time.time;
            }
            else if (distance < _returnClosest - 0.5f)
            {
                _returnClosest = distance;
                _returnProgressAt = Time.time;
            }

            // It walks only while progress was made in the last ten seconds; between ten and
            // thirty seconds without progress it stops trying until the attempt restarts.
            if (Time.time - _returnProgressAt < 10f)
            {
                // The walk stops within half the arrival distance and runs when more than 6 m away
                // or when fleeing.
                CompanionFight.Walk(_ai, dt, destination,
                    (guarding ? 1.5f : 3f) * 0.5f, distance > 6f || Fleeing);
                return true;
            }
        }
        else
        {
            _returning = false;
        }

        if (!guarding)
        {
            return false;
        }

        // A guard at its post stands still and looks at the watched threat, or at a point 6 m
        // along its guard facing.
        _ai.StopMoving();

        Vector3 face = _threat != null ? _threat.transform.position : transform.position + _guardFacing * 6f;
        CompanionFight.Face(_ai, face);
        return true;
    }

    /// <summary>
    /// Following a player clears the home; following nothing while idle sets one; reaching home
    /// while following the home marker lets go of the marker.
    /// </summary>
    private void UpdateHome()
    {
        if (_ai == null || _nview == null || !_nview.IsValid() || _character == null)
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        GameObject follow = _ai.GetFollowTarget();
        bool busy = Busy();

        if (follow != null && follow.GetComponent<Player>() != null)
        {
            // Following a player: it forgets its home.
            if (_hasHome)
            {
                _hasHome = false;
                zdo.Set(HomeKey, Vector3.zero);
                Plugin.Log.LogInfo(_character.m_name + " left home to follow " + follow.GetComponent<Player>().GetPlayerName() + ".");
            }

            return;
        }

        if (follow == null && !busy && !_hasHome)
        {
            Vector3 stored = zdo.GetVec3(HomeKey, Vector3.zero);
            // A bound job's spot wins, then a home stored in the ZDO, then the current position; a
            // stored zero vector counts as none.
            _home = _job.Bound ? _job.At : stored != Vector3.zero ? stored : transform.position;
            _hasHome = true;
            zdo.Set(HomeKey, _home);
            Plugin.Log.LogInfo(_character.m_name + " is staying at " + _home.ToString("F0") + " and works around it.");
        }

        // Back at home while still following the home marker: it lets go of the marker.
        if (_hasHome && !busy && follow != null && follow == _homeMarker && UnityEngine.Vector3.Distance(transform.position, _home) < 3f)
        {
            _ai.SetFollowTarget(null);
        }
    }

    /// <summary>
    /// A plain object created once and moved to the home on every call, so errands and searches can
    /// use the home as a follow target; OnDestroy destroys it.
    /// </summary>
    private GameObject HomeMarker()
    {
        if (_homeMarker == null)
        {
            _homeMarker = new GameObject("MP_CompanionHome");
        }

        _homeMarker.transform.position = _home;
        return _homeMarker;
    }

    private void OnDestroy()
    {
        // The map entry is only removed if it still points at this instance, so a newer
        // registration for the same AI survives.
        if (_ai != null && ByAi.TryGetValue(_ai, out CompanionBehaviour companion) && companion == this)
        {
            ByAi.Remove(_ai);
        }

        if (_homeMarker != null)
        {
            UnityEngine.Object.Destroy(_homeMarker);
        }
    }

    /// <summary>
    /// Restarts the progress tracking at the beginning of every errand.
    /// </summary>
    private void StartErrand()
    {
        _errandClosest = float.MaxValue;
        _errandProgressAt = Time.time;
    }

    // True when it has not come closer for a while.
    private bool StoppedGettingCloser(float distance)
    {
        if (distance < _errandClosest - 0.5f)
        {
            _errandClosest = distance;
            _errandProgressAt = Time.time;
            return false;
        }

        return Time.time - _errandProgressAt > StuckSeconds;
    }

    // One note a minute, so a gatherer out of usable work says so without filling the log.
    private void IdleNote(string why)
    {
        if (Time.time < _nextIdleNote)
        {
            return;
        }

        _nextIdleNote = Time.time + 60f;
        Plugin.Log.LogInfo("Gatherer " + _character.m_name + " is not chopping or mining: " + why + ".");
    }

    /// <summary>
    /// Picked and sown counts build up between notes and are logged and reset at most once a
    /// minute.
    /// </summary>
    private void WorkedNote()
    {
        if (Time.time < _nextGardenWorked)
        {
            return;
        }

        _nextGardenWorked = Time.time + 60f;
        Plugin.Log.LogInfo("Gardener " + _character.m_name + " picked " + _gardenPicked.ToString() + " and sowed " + _gardenSown.ToString() + ".");
        _gardenPicked = 0;
        _gardenSown = 0;
    }

    private void BuildNote(string why)
    {
        // An empty reason writes nothing and does not start the one-minute wait.
        if (Time.time < _nextBuildNote || why.Length == 0)
        {
            return;
        }

        _nextBuildNote = Time.time + 60f;
        Plugin.Log.LogInfo("Builder " + _character.m_name + " is not loading anything: " + why
            + ". It works what is within " + Plugin.BuilderWorkRange.Value.ToString() + " m of where it stands.");
    }

    private void HealNote(string why)
    {
        if (Time.time < _nextHealNote || why.Length == 0)
        {
            return;
        }

        _nextHealNote = Time.time + 60f;
        Plugin.Log.LogInfo("Healer " + _character.m_name + " is standing idle: " + why
            + ". It mends whoever is within " + Plugin.HealerHealRange.Value.ToString() + " m of where it stands.");
    }

    private void GardenNote(string why)
    {
        if (Time.time < _nextGardenNote || why.Length == 0)
        {
            return;
        }

        _nextGardenNote = Time.time + 60f;
        Plugin.Log.LogInfo("Gardener " + _character.m_name + " is standing idle: " + why
            + ". It works what is within " + 16f.ToString() + " m of where it stands, so walk it onto the field or tell it to stay there.");
    }

    /// <summary>
    /// The role dispatch for one work tick; skipped entirely while the bag is open. Feeding comes
    /// before everything, and a held job before every role.
    /// </summary>
    private void DoWork()
    {
        if (_bag == null || _bag.IsInUse())
        {
            return;
        }

        AnnounceRole();
        UpdateHome();

        // Anyone but a warrior drops its errands while fighting, fleeing or falling back from a threat.
        if (_role != Role.Warrior && (CompanionFight.InFight(_fight, _ai) || _fleeing
            || (_retreating && _retreatThreat != null)))
        {
            DropErrands();
            return;
        }

        // Cleared on each calm work tick so the next fight logs its dropped-errand line once.
        _fight.DroppedErrand = false;

        if (UpdateFeed())
        {
            return;
        }

        if (Working)
        {
            CompanionJobs.Work(_job, _character, _humanoid, _bag, _nview);

            // The work place went away: the job ends.
            if (CompanionJobs.AnchorGone(_job))
            {
                EndLostJob();
            }
            return;
        }

        if (_role == Role.Builder)
        {
            UpdateBuild();
            return;
        }

        if (_role == Role.Healer)
        {
            CompanionHealer.LastLook = "";

            // A healer that tended anyone earns 2 experience; otherwise it writes the reason why
            // not at most once a minute.
            int tended = CompanionHealer.TryHeal(_character, Plugin.HealerHealRange.Value,
                Plugin.HealerHealAmount.Value, Plugin.HealerHealSeconds.Value);
            if (tended > 0)
            {
                CompanionLevels.Earn(_character, 2f);
            }
            else
            {
                HealNote(CompanionHealer.LastLook);
            }

            CompanionWork.TryGather(_character, _bag, 4f);
            return;
        }

        if (_role == Role.Gardener)
        {
            long gardenOwner = CompanionSense.OwnerId(_nview);

            CompanionFarm.LastLook = "";
            int picked = CompanionFarm.TryHarvest(_character, _bag, 16f);
            // Sowing is only tried on a tick where nothing was harvested.
            int sown = picked == 0 ? CompanionFarm.TrySow(_character, _bag, 16f) : 0;
            if (picked + sown == 0)
            {
                GardenNote(CompanionFarm.LastLook);
            }
            else
            {
                _gardenPicked += picked;
                _gardenSown += sown;
                WorkedNote();
            }

            // Pick up what lies close, and stock the bag into an owned chest.
            CompanionWork.TryGather(_character, _bag, 4f);
            // The gardener's stocking call passes true as a trailing argument; the gatherer's call
            // below leaves it out.
            CompanionWork.TryStock(_character, _bag, Plugin.GathererChestRange.Value, gardenOwner, true);
            return;
        }

        if (_role != Role.Gatherer)
        {
            return;
        }

        // The gatherer's order: gather nearby drops, stock into nearby chests, refresh wanted
        // items, then deposit, mend, and finally labour or fetch.
        long ownerId = CompanionSense.OwnerId(_nview);
        CompanionWork.TryGather(_character, _bag, 4f);
        CompanionWork.TryStock(_character, _bag, Plugin.GathererChestRange.Value, ownerId);
        RefreshWanted(ownerId);

        if (UpdateDeposit(ownerId))
        {
            return;
        }

        if (UpdateMend(ownerId))
        {
            return;
        }

        // After a fetch it tries labour first, after labour a fetch.
        if (_labourNext)
        {
            UpdateLabour();
            if (_labour.Target is null)
            {
                UpdateFetch();
            }
        }
        else
        {
            UpdateFetch();
            if (_fetchTarget is null)
            {
                UpdateLabour();
            }
        }
    }

    /// <summary>
    /// At most every ten seconds, the wanted names are rebuilt around SafeSpot within chest range.
    /// </summary>
    private void RefreshWanted(long ownerId)
    {
        if (Time.time < _nextWanted)
        {
            return;
        }

        _nextWanted = Time.time + 10f;
        CompanionWork.WantedNames(_bag, SafeSpot(), Plugin.GathererChestRange.Value, ownerId, _wanted);
    }

    /// <summary>
    /// Leaves any errand in hand behind so a fight starts from where the companion stands.
    /// </summary>
    private void DropErrands()
    {
        bool had = Busy();

        if (_fetchTarget is not null)
        {
            EndFetch();
        }
        if (_labour.Target is not null)
        {
            EndLabour();
        }
        if (_task.Job != CompanionBuild.Job.None)
        {
            EndTask();
        }
        if (_depositChest is not null)
        {
            EndDeposit();
        }
        if (_mendBench is not null)
        {
            EndMend();
        }
        if (_feeder is not null)
        {
            EndFeed();
        }

        if (had && !_fight.DroppedErrand)
        {
            _fight.DroppedErrand = true;
            CompanionFight.Log(_character.m_name + (_fleeing
                ? " dropped its work to get out of trouble."
                : " dropped its work to help in the fight."));
        }
    }

    /// <summary>
    /// Gatherer fetching: keeps walking to the current drop or picks a new one; a labour target in
    /// hand blocks it.
    /// </summary>
    private void UpdateFetch()
    {
        if (Commanded())
        {
            return;
        }

        if (_ai == null || _bag == null || _character == null || _labour.Target is not null)
        {
            return;
        }

        float reach = Plugin.GathererReach.Value;

        if (_fetchTarget is not null)
        {
            // A drop that is gone, too far off, or that it cannot get closer to is given up.
            bool gone = _fetchTarget == null;
            // A drop farther than reach plus 10 m is abandoned: with a reach of 20 that is beyond
            // 30 m.
            bool drifted = !gone && Vector3.Distance(transform.position, _fetchTarget.transform.position) > reach + 10f;
            // Not closing in for six seconds or twenty-five seconds in all marks the drop as
            // unreachable for UnreachableSeconds.
            bool stuck = !gone && !drifted && (StoppedGettingCloser(Vector3.Distance(transform.position, _fetchTarget.transform.position)) || Time.time - _fetchStarted > FetchGiveUpSeconds);

            if (stuck)
            {
                // Expired skip entries are only pruned once the map holds more than 512.
                if (_skipUntil.Count > 512)
                {
                    CompanionBuild.DropExpired(_skipUntil);
                }

                _skipUntil[_fetchTarget.GetInstanceID()] = Time.time + UnreachableSeconds;
                Plugin.Log.LogInfo("Gatherer " + _character.m_name + " could not reach " + CompanionSense.Plain(_fetchTarget.m_itemData.m_shared.m_name) + " and left it for now.");
            }

            // A drop still within reach and being approached keeps the errand; any reason to give
            // up ends it and a new drop is looked for on the same tick.
            if (!(gone || drifted || stuck))
            {
                return;
            }

            EndFetch();
        }

        GameObject follow = _ai.GetFollowTarget();
        if (follow == null)
        {
            // A companion with nothing to follow and no home does not fetch.
            if (!_hasHome)
            {
                return;
            }

            follow = HomeMarker();
        }

        // The search gets the skip map, the wanted names and the current threat.
        ItemDrop pickup = CompanionWork.FindFetchTarget(_character, _bag, reach, _skipUntil, _wanted, _threat);
        if (pickup == null)
        {
            return;
        }

        _followBeforeFetch = follow;
        _fetchTarget = pickup;
        _fetchStarted = Time.time;
        StartErrand();
        _errandFollow = pickup.gameObject;
        _ai.SetFollowTarget(pickup.gameObject);
    }
}
