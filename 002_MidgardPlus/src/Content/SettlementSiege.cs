using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The two sieges a village itself can have.
    ///
    ///  - `mp_siege_assault` is the war horn. It is sounded by a sworn player standing at a village that is not held by their own oath. A winning assault leaves the village taken by the attackers.
    ///  - `mp_siege_village_raid` is a border raid, rolled by the server at most once a day for each village, or sent by a faction at war with the village's holder.
    ///
    /// Both arrive in three waves, and an assault has the village's gate shut for its whole length.
    /// </summary>
    internal static class SettlementSiege
    {
        internal const string AssaultName = "mp_siege_assault";
        internal const string RaidName = "mp_siege_village_raid";

        /// <summary>The RPC a player sends to the server to sound the horn, because only the server answers a random event.</summary>
        internal const string CallRpc = "MidgardPlus_SettlementCall";

        internal const float WarningSeconds = 15f;
        /// <summary>Five minutes.</summary>
        internal const float Length = 300f;
        /// <summary>How far round the village the fight is.</summary>
        internal const float Range = 60f;

        /// <summary>Fighting before wave two.</summary>
        private const float WaveGap = 60f;
        /// <summary>Nobody fighting this long and the siege is called off as abandoned; also the time before the third wave.</summary>
        private const float AbandonAfter = 120f;
        /// <summary>A horn is sounded by a player standing at the village.</summary>
        private const float CallReach = 30f;
        /// <summary>A raid only takes someone standing at the village.</summary>
        private const float RaidReach = 30f;
        /// <summary>The scan's clock.</summary>
        private const float RollEvery = 30f;

        internal static Synced<bool> Assaults;
        /// <summary>Cooldown between assaults on a village.</summary>
        internal static Synced<int> CooldownMinutes;
        /// <summary>The share of villages, in percent, that start fallen to the Ashen Host.</summary>
        internal static Synced<int> AshenShare;
        internal static Synced<bool> Raids;
        internal static Synced<int> RaidChance;
        /// <summary>The key that sounds the war horn at the village the player stands in.</summary>
        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> HornKey;

        /// <summary>Server only. At most one at a time, because every siege uses the game's single current random event.</summary>
        private static Run _run;
        private static Run _pending;
        private static float _nextRoll;

        /// <summary>Whether this client can sound the horn: the setting is on, oaths are on, and sieges are on.</summary>
        internal static bool AssaultsOn
        {
            get { return Assaults != null && Assaults.Value && Oaths.On && Sieges.On; }
        }

        /// <summary>Whether this client can send a border raid at all.</summary>
        internal static bool RaidsOn
        {
            get { return Raids != null && Raids.Value && Village.On && Factions.On && Sieges.On; }
        }

        /// <summary>Whether any raid can be sent at all this session: a border raid or a faction war.</summary>
        internal static bool AnyRaidsOn
        {
            get { return RaidsOn || FactionWar.LiveOn; }
        }

        /// <summary>Whether a village is already under a siege of its own, running or armed.</summary>
        internal static bool Busy(VillageLife.Place place)
        {
            return place != null && ((_run != null && ReferenceEquals(_run.Place, place)) || (_pending != null && ReferenceEquals(_pending.Place, place)));
        }

        /// <summary>Whether a random event has one of these names.</summary>
        internal static bool IsOurs(string name)
        {
            return name == AssaultName || name == RaidName;
        }

        internal static void Reset()
        {
            _run = null;
            _pending = null;
            _nextRoll = 0f;
            Called.Clear();
        }

        /// <summary>Whether a village starts the session fallen to the Ashen Host rather than sworn, picked from its position so every session agrees.</summary>
        internal static bool StartsAshen(VillageLife.Place place)
        {
            // The starting village never starts fallen, and nothing starts fallen while assaults
            // are off, so turning assaults off leaves every village sworn.
            if (place == null || place.Start || !AssaultsOn) return false;
            // A missing setting counts as a share of nought; the clamp keeps a stray value inside
            // 0 to 100.
            int share = AshenShare != null ? Mathf.Clamp(AshenShare.Value, 0, 100) : 0;
            if (share <= 0) return false;
            int x = Mathf.RoundToInt(place.Centre.x);
            int z = Mathf.RoundToInt(place.Centre.z);
            // Mixes the rounded centre with two large odd multipliers and takes the unsigned
            // result modulo 100, so the same village position always gives the same roll from 0 to
            // 99 in every session. The cast to uint keeps a negative product from giving a
            // negative remainder. With a share of 25, rolls 0 to 24 start fallen, about a quarter
            // of villages.
            int roll = (int)((uint)(x * 73856093 ^ z * 19349663) % 100u);
            return roll < share;
        }

        /// <summary>The strength of a siege: the bosses this world has beaten plus half the village's level.</summary>
        private static int Tier(int level)
        {
            // Bosses beaten plus half the level, held to 0 to 5. With two bosses down and a level
            // 5 village, 2 + 5 / 2 = 4; integer division drops the half.
            return Mathf.Clamp(Sieges.BossesBeaten() + level / 2, 0, 5);
        }

        // --- the assault a player calls for ------------------------------------

        /// <summary>Every frame on a machine with a player: the horn key, pressed outside any menu, sounds the horn.</summary>
        internal static void KeyTick()
        {
            if (HornKey == null || Player.m_localPlayer == null || !AssaultsOn || Ui.Busy())
            {
                return;
            }
            if (Shortcuts.Down(HornKey.Value))
            {
                Call();
            }
        }

        /// <summary>Sounds the horn from the client that pressed the key. The RPC goes to the server, or is answered at once on the server itself.</summary>
        internal static void Call()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                OnCall(ZNet.GetUID(), new ZPackage());
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CallRpc, new object[] { new ZPackage() });
            }
        }

        private static readonly Dictionary<long, float> Called = new Dictionary<long, float>();

        /// <summary>Server. A routed message can be sent more than once, so a repeat from the same peer within two seconds is ignored.</summary>
        internal static void OnCall(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            float at;
            // Two seconds on the server's own clock: a second call from the same peer inside that
            // window gets no answer at all, not even a refusal.
            if (Called.TryGetValue(sender, out at) && Time.time - at < 2f)
            {
                return;
            }
            // The time is noted before the horn is tried, so a refused call also starts the
            // two-second window.
            Called[sender] = Time.time;

            string answer = Assault(sender);
            if (!string.IsNullOrEmpty(answer))
            {
                VillageLife.TellPeer(sender, 1, answer, 0, "@v");
            }
        }

        /// <summary>The horn itself. Returns what the caller is told if it came to nothing, or empty if it went up.</summary>
        private static string Assault(long sender)
        {
            if (!AssaultsOn)
            {
                return "settlement_off";
            }

            Vector3 at;
            if (!VillageLife.PositionOf(sender, out at))
            {
                return "settlement_far";
            }
            VillageLife.Place place = VillageLife.Near(at, CallReach);
            if (place == null)
            {
                return "settlement_far";
            }
            if (place.Start)
            {
                return "settlement_safe";
            }

            int attackers = Oaths.RecordOf(sender);
            int defenders = VillageLife.ClanOf(place);
            if (attackers == 0)
            {
                return "settlement_unsworn";
            }
            // A player cannot sound the horn against a village held by their own oath.
            if (attackers == defenders)
            {
                return "settlement_own";
            }

            RandEventSystem system = RandEventSystem.instance;
            if (system == null || !system.HaveEvent(AssaultName))
            {
                return "settlement_off";
            }
            // Every siege uses the game's single current random event, so none can start while any
            // event, ours or not, is running.
            if (system.GetCurrentRandomEvent() != null)
            {
                return "settlement_busy";
            }

            double now = ZNet.instance.GetTimeSeconds();
            if (place.RestUntil > now)
            {
                // The resting message carries its own time left, so the empty return keeps OnCall
                // from sending a second message.
                VillageLife.TellPeer(sender, 1, "settlement_resting", 0, "@v", SiegeWatch.Clock((float)(place.RestUntil - now)));
                return "";
            }

            int level = VillageLife.LevelOf(place);
            // _pending is armed before the event is set, because Began reads it when the event
            // starts and would otherwise rebuild the run from the village it landed at.
            _pending = new Run
            {
                Place = place,
                Assault = true,
                Attackers = attackers,
                Defenders = defenders,
                Level = level,
                Tier = Tier(level)
            };
            // The village rests after a horn, so it cannot be sounded against it again at once.
            int cooldown = CooldownMinutes != null ? Mathf.Clamp(CooldownMinutes.Value, 5, 1440) : 60;
            place.RestUntil = now + cooldown * 60.0;
            VillageLife.Save();

            system.SetRandomEventByName(AssaultName, place.Centre);
            Plugin.Log.LogInfo("Peer " + sender + ", sworn to " + Oaths.Name(attackers) + ", sounded the war horn against the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " (level " + level + ", held by " + Oaths.Name(defenders) + ").");
            return "";
        }

        // --- the border raid ----------------------------------------------------

        /// <summary>Starts a raid of the Ashen Host against a village. `force` skips the check that the village is held by clan one.</summary>
        internal static string StartRaid(VillageLife.Place place, bool force)
        {
            if (!RaidsOn)
            {
                return "settlement_raids_off";
            }
            RandEventSystem system = RandEventSystem.instance;
            if (system == null || !system.HaveEvent(RaidName))
            {
                return "settlement_raids_off";
            }
            if (system.GetCurrentRandomEvent() != null)
            {
                return "settlement_busy";
            }
            if (place.Start)
            {
                return "settlement_safe";
            }
            int defenders = VillageLife.ClanOf(place);
            // Without force only a village held by clan one is raided; the same busy answer is
            // given for any other holder.
            if (!force && defenders != 1)
            {
                return "settlement_busy";
            }
            // Clan two is the raiders' own side, so even a forced raid never sends the Ashen Host
            // against a village it already holds.
            if (defenders == 2)
            {
                return "settlement_war_own";
            }

            // A border raid's tier ignores the village level, unlike an assault or a faction war,
            // so only bosses beaten raise it.
            _pending = new Run { Place = place, Assault = false, Attackers = 2, Defenders = defenders, Level = VillageLife.LevelOf(place), Tier = Tier(0) };
            system.SetRandomEventByName(RaidName, place.Centre);
            Plugin.Log.LogInfo("Raiders of the Ashen Host set out for the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + ".");
            return "";
        }

        /// <summary>Sends `faction`'s riders at a village held by another side. `force` skips the check that the two actually are at war.</summary>
        internal static string StartWar(VillageLife.Place place, int faction, bool force = true)
        {
            if (!AnyRaidsOn)
            {
                return "settlement_raids_off";
            }
            RandEventSystem system = RandEventSystem.instance;
            if (system == null || !system.HaveEvent(RaidName))
            {
                return "settlement_raids_off";
            }
            if (system.GetCurrentRandomEvent() != null)
            {
                return "settlement_busy";
            }
            // This is the only start that checks the place for null; Assault and StartRaid always
            // reach it with a village.
            if (place == null || place.Start)
            {
                return "settlement_safe";
            }
            int defenders = VillageLife.ClanOf(place);
            // Any refusal here, from an unknown or inactive faction to a faction attacking its own
            // village, gives the same answer.
            if (!FactionBook.Valid(faction) || !FactionBook.Active(faction) || faction == defenders || (!force && !FactionBook.AtWar(faction, defenders)))
            {
                return "settlement_war_own";
            }

            int level = VillageLife.LevelOf(place);
            _pending = new Run { Place = place, Assault = false, War = true, Attackers = faction, Defenders = defenders, Level = level, Tier = Tier(level) };
            system.SetRandomEventByName(RaidName, place.Centre);
            Plugin.Log.LogInfo(FactionBook.Title(faction) + " set out against the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + ", held by " + FactionBook.Name(defenders) + " at level " + level + ".");
            return "";
        }

        /// <summary>Server. Rolls for a faction war first, then for a border raid, at most once a day for each village.</summary>
        internal static void ServerTick()
        {
            // The scan runs at most every RollEvery seconds of Time.time, not every frame.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextRoll)
            {
                return;
            }
            // The next roll is set before the checks below, so a busy event or an empty server
            // still waits the full interval.
            _nextRoll = Time.time + RollEvery;
            if (!AnyRaidsOn || RandEventSystem.instance == null || RandEventSystem.instance.GetCurrentRandomEvent() != null)
            {
                return;
            }

            List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
            if (players == null || players.Count == 0)
            {
                return;
            }

            int today = VillageLife.Today();

            // A faction at war is tried before the ordinary border raid.
            if (FactionWar.LiveOn && WarRaid(players, today))
            {
                return;
            }
            if (!RaidsOn)
            {
                return;
            }

            int chance = RaidChance != null ? Mathf.Clamp(RaidChance.Value, 0, 100) : 0;
            foreach (VillageLife.Place place in VillageLife.All)
            {
                // A village is only a candidate once a day, only while held by clan one, not sunk,
                // and with someone not sworn to clan two standing near it.
                if (place.Start || place.RaidDay == today || VillageLife.ClanOf(place) != 1 || VillageSite.Sunk(place.Centre) || !DefenderNear(players, place.Centre))
                {
                    continue;
                }
                // The day is marked and saved before the roll, so a failed roll still uses up that
                // village's chance for today.
                place.RaidDay = today;
                VillageLife.Save();
                // At most one raid starts per scan; the first village whose roll succeeds ends the
                // loop.
                if (UnityEngine.Random.Range(0, 100) < chance)
                {
                    StartRaid(place, false);
                    return;
                }
            }
        }

        /// <summary>A faction threatening a village sends its riders, at most once a day for each village.</summary>
        private static bool WarRaid(List<ZDO> players, int today)
        {
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            foreach (VillageLife.Place place in VillageLife.All)
            {
                int threat = place.ThreatBy;
                // The day is only marked for villages that pass these checks, so a village skipped
                // here can still be tried later that day.
                if (place.Start || place.RaidDay == today || !FactionBook.Valid(threat) || !FactionBook.Active(threat) || VillageSite.Sunk(place.Centre) || !Opposed(players, place.Centre, threat))
                {
                    continue;
                }
                // This host only comes out at night.
                if (threat == 3 && !night)
                {
                    continue;
                }
                place.RaidDay = today;
                VillageLife.Save();
                // A war raid uses at least a 50 percent chance, whatever the raid chance setting
                // says. With a setting of 20 the chance is 50; with 80 it is 80.
                int chance = Mathf.Max(50, RaidChance != null ? Mathf.Clamp(RaidChance.Value, 0, 100) : 0);
                // The roll only counts as a war raid if StartWar actually armed one, so a refused
                // start lets the loop go on to later villages.
                if (UnityEngine.Random.Range(0, 100) < chance && string.IsNullOrEmpty(StartWar(place, threat, false)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Opposed(List<ZDO> players, Vector3 at, int attacker)
        {
            foreach (ZDO player in players)
            {
                if (player == null || Utils.DistanceXZ(player.GetPosition(), at) > RaidReach)
                {
                    continue;
                }
                // Any other attacker only wants somebody there; faction one wants someone sworn to a side at war with it.
                if (attacker != 1)
                {
                    return true;
                }
                int record = Oaths.RecordOf(player.m_uid);
                if (FactionBook.Valid(record) && record != 1 && FactionBook.AtWar(record, 1))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DefenderNear(List<ZDO> players, Vector3 at)
        {
            foreach (ZDO player in players)
            {
                // Someone sworn to clan two is left out, so a raid of the Ashen Host only goes for
                // a village where somebody of another side is standing.
                if (player != null && Utils.DistanceXZ(player.GetPosition(), at) <= RaidReach && Oaths.RecordOf(player.m_uid) != 2)
                {
                    return true;
                }
            }
            return false;
        }

        // --- following it through --------------------------------------------------

        /// <summary>Server. The siege event has started. The run takes the data of the start that armed it, and is otherwise built from the village it landed at.</summary>
        internal static void Began(RandomEvent current)
        {
            Run run = _pending;
            // _pending is cleared before anything else, so a run armed once is never taken by a
            // later event.
            _pending = null;
            if (current == null)
            {
                _run = null;
                return;
            }

            // A run armed for another place is not taken; the village is read from where the event landed.
            if (run == null || Utils.DistanceXZ(run.Place.Centre, current.m_pos) > 5f)
            {
                VillageLife.Place live = VillageLife.Near(current.m_pos, Range);
                if (live == null)
                {
                    _run = null;
                    Plugin.Log.LogWarning("The settlement siege " + current.m_name + " was started with no village within " + Mathf.RoundToInt(Range) + " metres, so nothing comes to it. Stand in a village before starting one by hand.");
                    return;
                }

                bool assault = current.m_name == AssaultName;
                int defenders = VillageLife.ClanOf(live);
                int level = VillageLife.LevelOf(live);
                run = new Run
                {
                    Place = live,
                    Assault = assault,
                    // The Ashen Host attacks, unless it holds the village itself.
                    Attackers = defenders == 2 ? 1 : 2,
                    Defenders = defenders,
                    Level = level,
                    Tier = Tier(assault ? level : 0)
                };
            }

            // LastSeen starts at the event's start, so the abandon timer counts from here and not
            // from the first player seen.
            run.LastSeen = Time.time;
            _run = run;

            if (run.Assault)
            {
                // Shut here and opened only in Ended, so an assault that ends by any path opens
                // the gate again.
                VillageLooks.Gate(run.Place, false);
            }

            VillageLife.Tell(run.Place.Centre, 200f, 0, run.Assault ? "settlement_assault_sides" : "settlement_raid_sides", 0,
                "%" + run.Attackers.ToString(CultureInfo.InvariantCulture), "%" + run.Defenders.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Server. Sends the waves and decides when the siege is won or abandoned.</summary>
        internal static void Watch(RandomEvent current)
        {
            Run run = _run;
            if (run == null || current == null || RandEventSystem.instance == null)
            {
                return;
            }

            int foes = Count(run);
            if (foes > 0)
            {
                run.LastSeen = Time.time;
            }
            else if (Time.time - run.LastSeen > AbandonAfter)
            {
                run.Abandoned = true;
                Plugin.Log.LogInfo("Nobody has fought at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + " for " + Mathf.RoundToInt(AbandonAfter) + " seconds, so the " + (run.Assault ? "assault" : "raid") + " is called off as abandoned.");
                RandEventSystem.instance.ResetRandomEvent();
                return;
            }

            // The event's own time past its spawner delay; while it is negative no wave is sent
            // and no win is checked, but the abandon timer still runs.
            float until = current.m_time - current.m_spawnerDelay;
            // Once won, the run sends no more waves and only waits for the event timer to run out.
            if (until < 0f || run.Won)
            {
                return;
            }

            // For an assault, with a level 3 village and six fighters: 2 + 3 + 4 = 9, inside 2 to
            // 12. For a raid at tier 4 with one fighter: 2 + 1 + 1 = 4, inside 2 to 10. Fighters
            // past four add nothing.
            int count = run.Assault
                ? Mathf.Clamp(2 + run.Level + Mathf.Min(foes, 4), 2, 12)
                : Mathf.Clamp(2 + Mathf.Min(foes, 4) + run.Tier / 3, 2, 10);
            // The capital is besieged harder than any other village.
            if (run.Assault && FactionWar.IsCapital(run.Place))
            {
                // Added after the clamp, so a capital can have up to 15 defenders in a wave.
                count += 3;
            }
            if (!run.Assault && run.Attackers == 3 && EnvMan.instance != null && EnvMan.IsNight())
            {
                // Attackers of side three at night bring half as many again, rounded up and capped
                // at 14; a wave of 9 becomes 14, a wave of 6 becomes 9.
                count = Mathf.Min(14, Mathf.CeilToInt(count * 1.5f));
            }

            // Each branch sends at most one wave per call and returns, so waves come strictly in
            // order as Wave rises.
            if (run.Wave == 0)
            {
                Send(run, count, false);
                return;
            }

            // Wave two comes once the event has run WaveGap seconds past its delay.
            if (run.Wave == 1 && until >= WaveGap)
            {
                Send(run, count, false);
                return;
            }

            // Wave three comes once it has run AbandonAfter seconds past its delay; with count 9
            // it is 4 fighters plus a champion, and never fewer than one.
            if (run.Wave == 2 && until >= AbandonAfter)
            {
                // The third wave is half the size, with a champion.
                Send(run, Mathf.Max(1, count / 2), true);
                return;
            }

            // Checked before the win, so a siege where no fighter from any wave reached the ground
            // ends without a result instead of being scored as won.
            if (run.Wave >= 3 && run.Foes.Count == 0 && Factions.StillStanding(run.Foes) == 0)
            {
                run.Empty = true;
                Plugin.Log.LogWarning("Not one " + (run.Assault ? "defender" : "raider") + " could be put on the ground at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + " across three waves, so the " + (run.Assault ? "assault" : "raid") + " is called off without a result.");
                VillageLife.Tell(run.Place.Centre, 200f, 0, "settlement_nobody_came", 0);
                RandEventSystem.instance.ResetRandomEvent();
                return;
            }

            if (run.Wave >= 3 && Factions.StillStanding(run.Foes) == 0)
            {
                run.Won = true;
                // Pushing the timer past its duration ends the event at once.
                current.m_time = current.m_duration + 0.5f;
                Plugin.Log.LogInfo("Every " + (run.Assault ? "defender" : "raider") + " at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + " is down, so the " + (run.Assault ? "assault" : "raid") + " ends early.");
            }
        }

        /// <summary>Posts one wave: the village's defenders at its centre for an assault, the raiders at its edge for a raid.</summary>
        private static void Send(Run run, int count, bool champion)
        {
            Vector3 site = run.Place.Centre;
            if (!run.Assault)
            {
                // A raid is posted at the village's edge, in a random direction.
                float heading = UnityEngine.Random.Range(0f, 360f);
                // The raid site lies the village's raid distance from the centre, with 14 passed
                // to RaidDistance, in a random direction on the ground plane.
                site += Quaternion.Euler(0f, heading, 0f) * new Vector3(0f, 0f, VillageTiers.RaidDistance(run.Place, 14f));
            }
            Vector3 ground;
            float angle;
            if (VillageLife.Frame(run.Place, out ground, out angle))
            {
                // Only the height is taken from the frame, so the raid site keeps its offset from
                // the centre.
                site.y = ground.y;
            }

            // Every site is kept so Ended can close each garrison, whether or not the event runs
            // its full length.
            run.Spots.Add(site);
            Factions.Garrison(site, run.Assault ? run.Defenders : run.Attackers, VillageTiers.Count(run.Place, count), VillageTiers.Strength(run.Place, run.Tier), champion, run.Foes, null);
            run.Wave++;
            Plugin.Log.LogInfo((run.Assault ? "Defenders" : "Raiders") + " wave " + run.Wave + " at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + ": " + count + (champion ? " and a champion" : "") + ", tier " + run.Tier + ", side " + FactionBook.Name(run.Assault ? run.Defenders : run.Attackers) + ". " + run.Foes.Count + " fighter(s) reached the ground from the waves before it.");
        }

        /// <summary>Server. The players fighting near the village right now, noted as fighters; for a raid, those friendly to the raiders are noted as raiders.</summary>
        private static int Count(Run run)
        {
            int foes = 0;
            List<ZDO> chars = ZNet.instance != null ? ZNet.instance.GetAllCharacterZDOS() : null;
            if (chars == null)
            {
                return 0;
            }
            foreach (ZDO zdo in chars)
            {
                // Players too far away, or whose health is nought, are not counted; a character
                // with no health value counts as alive.
                if (zdo == null || Utils.DistanceXZ(zdo.GetPosition(), run.Place.Centre) > Range || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    continue;
                }
                int record = Oaths.RecordOf(zdo.m_uid);
                // In an assault only those sworn to the attackers are fighters; in a raid anyone
                // not friendly to the raiders is.
                bool opposed = run.Assault
                    ? record == run.Attackers
                    : !FactionBook.FriendTo(run.Attackers, record);
                if (opposed)
                {
                    foes++;
                    // Fighters and raiders are sets, so a player seen on every call is only added
                    // once.
                    run.Fighters.Add(zdo.m_uid);
                }
                else if (!run.Assault)
                {
                    run.Raiders.Add(zdo.m_uid);
                }
            }
            return foes;
        }

        /// <summary>Server. `natural` is whether the event's whole timer ran out rather than being reset early.</summary>
        internal static void Ended(bool natural)
        {
            Run run = _run;
            _run = null;
            if (run == null)
            {
                return;
            }

            foreach (Vector3 site in run.Spots)
            {
                Factions.EndGarrison(site);
            }
            if (run.Assault)
            {
                VillageLooks.Gate(run.Place, true);
            }

            // A win is either marked early by Watch, or found at a natural end with all three
            // waves sent and every fighter down.
            bool won = run.Won || (natural && run.Wave >= 3 && Factions.StillStanding(run.Foes) == 0);
            if (run.Empty)
            {
                return;
            }
            // A siege reset before its end is only scored if Watch called it off as abandoned; an
            // abandoned siege is scored as lost.
            if (!natural && !run.Abandoned)
            {
                Plugin.Log.LogInfo("The " + (run.Assault ? "assault" : "raid") + " at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + " was called off before its end, so it is not scored.");
                return;
            }

            // A failure while paying out is logged and not passed on, so the event system is not
            // left mid-end.
            try
            {
                if (run.Assault)
                {
                    AssaultEnded(run, won);
                }
                else
                {
                    RaidEnded(run, won);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The end of a settlement siege could not be paid out in full: " + ex.Message);
            }
        }

        /// <summary>Where the prize chest is left: in front of the village's frame, or beside its centre if it has none.</summary>
        private static Vector3 ChestSpot(Run run)
        {
            Vector3 spot = run.Place.Centre + new Vector3(2.5f, 0.3f, 2.5f);
            Vector3 ground;
            float angle;
            if (VillageLife.Frame(run.Place, out ground, out angle))
            {
                // The chest goes 3 metres in front of the frame, turned by its angle and lifted
                // 0.3 above the ground.
                spot = ground + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0.3f, 3f);
            }
            return spot;
        }

        private static bool FameOn
        {
            get { return Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value; }
        }

        /// <summary>The village falls to the attackers, or the defenders held.</summary>
        private static void AssaultEnded(Run run, bool won)
        {
            VillageLife.Place place = run.Place;
            // The fight is recorded before the result is checked, so the attackers' fighters are
            // credited even when the assault fails.
            FactionWar.Fought(place, run.Attackers, run.Fighters, 2f);
            if (!won)
            {
                Plugin.Log.LogInfo("The assault on the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " failed" + (run.Abandoned ? ", abandoned." : ", the defenders held."));
                VillageLife.Tell(place.Centre, 200f, 1, "settlement_assault_failed", 0, "@v", "%" + run.Defenders.ToString(CultureInfo.InvariantCulture));
                return;
            }

            int level = run.Level;
            int lootTier = VillageTiers.LootTier(place, Mathf.Clamp(Sieges.BossesBeaten(), 0, 6));
            Vector3 chestAt = ChestSpot(run);
            // With level 3, loot tier 2 and five fighters, the base amount is 3 + 3 + 1 + 2 = 9
            // before VillageTiers.Loot adjusts it.
            bool chest = SiegeLoot.Chest(chestAt, lootTier, VillageTiers.Loot(place, 3 + level + lootTier / 2 + Mathf.Min(run.Fighters.Count, 4) / 2));
            bool rare = LootRarity.On && SiegeLoot.Rare(chestAt, lootTier, 1 + level / 2, Mathf.Clamp(1 + level / 2, 1, 4));
            FactionWar.Taken(place, run.Defenders, run.Attackers, true);

            // Peers who fought here are noted so the allies' share below goes only to those who
            // were not at the fight.
            HashSet<long> sent = new HashSet<long>();
            foreach (ZDOID who in run.Fighters)
            {
                string personKey = Fame.KeyOf(who);
                long peer = Leaderboard.PeerOf(who);
                if (peer != 0L)
                {
                    sent.Add(peer);
                }
                if (!string.IsNullOrEmpty(personKey) && FameOn)
                {
                    Fame.Award(personKey, 3 + level);
                    if (run.Attackers == 1)
                    {
                        Fame.AwardReputation(personKey, 5, 4);
                    }
                    else
                    {
                        Fame.AwardStanding(personKey, run.Attackers, 5, 4);
                        if (run.Defenders == 1)
                        {
                            Fame.AwardReputation(personKey, -10, 4);
                        }
                    }
                }
            }

            // Allies of the attackers who were not at the fight are told of their share.
            int fame = VillageTiers.Coins(place, 20 + 15 * level + 5 * lootTier);
            int sentCount = 0;
            foreach (KeyValuePair<long, ZDOID> peer in Online())
            {
                if (!sent.Contains(peer.Key) && Oaths.RecordOf(peer.Value) == run.Attackers)
                {
                    VillageLife.TellPeer(peer.Key, 2, "settlement_share", fame, "@v", fame.ToString(CultureInfo.InvariantCulture));
                    sentCount++;
                }
            }

            // These messages are only sent here when faction war is off.
            if (!FactionWar.On)
            {
                if (run.Attackers == 2 || run.Attackers == 1)
                {
                    VillageLife.Tell(place.Centre, 200f, 1, run.Attackers == 2 ? "village_fell" : "village_freed", 0, "@v");
                }
            }
            VillageLife.Tell(place.Centre, 200f, 0, chest || rare ? "settlement_assault_chest" : "settlement_assault_won", 0, "@v");
            Plugin.Log.LogInfo("The assault on the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " was won by " + Oaths.Name(run.Attackers) + ": " + run.Fighters.Count + " fighter(s), chest " + (chest ? "left" : "not left") + ", rarity drops " + (rare ? "left" : "not left") + ", and " + sentCount + " sworn ally(ies) elsewhere sent " + fame + " coin each.");
        }

        /// <summary>The raid was beaten off (credited to the defenders) or it took the village.</summary>
        private static void RaidEnded(Run run, bool won)
        {
            VillageLife.Place place = run.Place;
            if (won)
            {
                int lootTier = VillageTiers.LootTier(place, Mathf.Clamp(Sieges.BossesBeaten(), 0, 6));
                bool chest = SiegeLoot.Chest(ChestSpot(run), lootTier, VillageTiers.Loot(place, 3 + lootTier / 2));
                VillageLife.AddPoints(place, 2f);
                VillageErrands.RaidHeld(place, run.Fighters);
                FactionWar.Fought(place, run.Defenders, run.Fighters, 3f);
                FactionWar.Held(place, run.Attackers);
                foreach (ZDOID who in run.Fighters)
                {
                    string personKey = Fame.KeyOf(who);
                    if (!string.IsNullOrEmpty(personKey) && FameOn)
                    {
                        if (run.Defenders == 1)
                        {
                            Fame.AwardReputation(personKey, Oaths.RecordOf(personKey) == 1 ? 6 : 3, 4);
                        }
                        else
                        {
                            Fame.AwardStanding(personKey, run.Defenders, 3, 4);
                        }
                    }
                }
                VillageLife.Tell(place.Centre, 200f, 1, chest ? "village_raid_held_chest" : "village_raid_held", 0, "@v");
                Plugin.Log.LogInfo("The raid on the village at " + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + " was held by " + run.Fighters.Count + " defender(s).");
                return;
            }

            // A lost raid credits the raiders noted by Count, the players friendly to them.
            FactionWar.Fought(place, run.Attackers, run.Raiders, 3f);
            // A village at level nought that loses a raid is taken by the raiders.
            if (!place.Start)
            {
                if (Oaths.On || run.War)
                {
                    // A raid only takes a village at level nought, and only with oaths on or as a
                    // faction war; otherwise the village stays and loses ground instead.
                    if (VillageLife.LevelOf(place) == 0)
                    {
                        FactionWar.Taken(place, run.Defenders, run.Attackers, true);
                        if (run.Attackers == 2 && !FactionWar.On)
                        {
                            VillageLife.Tell(place.Centre, 200f, 1, "village_fell", 0, "@v");
                        }
                        return;
                    }
                }
            }
            // The village stays with its holder.
            FactionWar.Held(place, 0);

            if (VillageLife.GrowthOn)
            {
                int setback = VillageLife.Setback(place);
                VillageLife.Tell(place.Centre, 200f, 1, "village_raid_lost", 0, "@v", setback.ToString(CultureInfo.InvariantCulture));
                return;
            }
            VillageLife.Tell(place.Centre, 200f, 1, "village_raid_lost_plain", 0, "@v");
        }

        /// <summary>Every player who is connected and has a character, with the host's own on a server that is not dedicated.</summary>
        private static List<KeyValuePair<long, ZDOID>> Online()
        {
            List<KeyValuePair<long, ZDOID>> held = new List<KeyValuePair<long, ZDOID>>();
            if (ZNet.instance == null)
            {
                return held;
            }
            if (!ZNet.instance.IsDedicated() && !ZNet.instance.LocalPlayerCharacterID.IsNone())
            {
                held.Add(new KeyValuePair<long, ZDOID>(ZNet.GetUID(), ZNet.instance.LocalPlayerCharacterID));
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone())
                {
                    held.Add(new KeyValuePair<long, ZDOID>(peer.m_uid, peer.m_characterID));
                }
            }
            return held;
        }

        private sealed class Run
        {
            public VillageLife.Place Place;
            public bool Assault;
            public int Attackers;
            public int Defenders;
            public int Level;
            public int Tier;
            public int Wave;
            public float LastSeen;
            public bool Won;
            public bool Abandoned;
            public bool Empty;
            public bool War;
            public readonly List<ZDOID> Foes = new List<ZDOID>();
            public readonly List<Vector3> Spots = new List<Vector3>();
            public readonly HashSet<ZDOID> Fighters = new HashSet<ZDOID>();
            public readonly HashSet<ZDOID> Raiders = new HashSet<ZDOID>();
        }
    }
}
