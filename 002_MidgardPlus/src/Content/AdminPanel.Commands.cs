/*
 * Builds the admin panel's supporters list, command buttons and pop-up picker, and carries out
 * admin command lines, most of them directly against the local player and the world. A command
 * button hands its line to Run, which goes through AdminTools. RunClassic takes a line by its
 * first word. It goes first to the mod's own word, then to RunDirect, and only after that to the
 * game console, which it uses only when cheats count as on. Every result reaches the player
 * through Say, which also logs it and calls Refresh to redraw the dev-status line. The code shares
 * the panel state _content, _status, _tab, _panel, _size, _body and _picker, and the picker keeps
 * at most one window in _picker at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

internal static partial class AdminPanel
{
    /// <summary>
    /// Writes into _content and does nothing until it exists. A supporters list that is null or
    /// empty shows a loading note. The bug-smashers header is always added, and an empty
    /// contributor list ends with a loading note instead of a grid.
    /// </summary>
    private static void FillSupporters(GUIManager instance)
    {
        if (_content == null)
        {
            return;
        }

        Note(_content, Loc.T("panel_supporters_intro"));
        if (!Supporters.On)
        {
            Note(_content, Loc.T("panel_supporters_off"));
        }

        var ours = Supporters.All;
        if (ours == null || ours.Count == 0)
        {
            Note(_content, Loc.T("panel_supporters_loading"));
        }
        else
        {
            Header(_content, Loc.T("panel_hall_of_mead"));
            // Only the names go into the grid.
            NameGrid(ours.Select(s => s.Name).ToList());
        }

        Header(_content, Loc.T("panel_bug_smashers"));
        var smashers = Contributors.All;
        if (smashers.Count == 0)
        {
            Note(_content, Loc.T("panel_smashers_loading"));
            return;
        }

        NameGrid(smashers.Select(c => c.Name).ToList());
    }

    private static void NameGrid(List<string> names)
    {
        // Three names across. `names` is never empty here; the caller returns first.
        for (var i = 0; i < names.Count; i += 3)
        {
            var row = Row(_content, 34f);
            for (var c = 0; c < 3; c++)
            {
                // With 7 names, rows start at i = 0, 3 and 6. The last row gets one name cell and
                // two spacers, so every row keeps three equal columns.
                if (i + c < names.Count)
                {
                    NameCell(row, names[i + c]);
                }
                else
                {
                    Spacer(row);
                }
            }
        }
    }

    private static void LabelCell(Transform row, string text)
    {
        // Width 0 with flexible 1 leaves minWidth unset in Sized, so the label takes whatever
        // width the row has left.
        Sized(Label(row, text, 16, TextColor, TextAnchor.MiddleLeft, false), width: 0f, flexible: 1f);

        // A cell that sits between two buttons takes the small one-line height of a fixed
        // button from the row, and centres a wrapped sentence inside it, which lifts its first
        // line above the buttons. Keep the measured height so the sentence pulls the rows
        // apart instead.
        var cell = row.GetComponent<LayoutElement>();
        // A minHeight above zero means Sized gave this LayoutElement a fixed height. Setting
        // preferredHeight to -1 stops it from overriding the height, so the layout uses the
        // measured one.
        if (cell != null && cell.minHeight > 0f)
        {
            cell.preferredHeight = -1f;
        }
    }

    private static void NameCell(Transform row, string name)
    {
        // A null name shows as an empty cell, which keeps the grid's columns in line.
        Sized(Label(row, name ?? "", 20, Gold, TextAnchor.MiddleCenter, true), width: 0f, flexible: 1f);
    }

    private static void FixedButton(Transform row, string text, float width, bool active = false, UnityEngine.Events.UnityAction onPress = null)
    {
        var button = MakeButton(row, text, active, onPress);
        Sized(button, width: width, height: 36f);

        // Some words are wider than the column they sit in. Say what the player asked for and
        // stay inside the button.
        Squeeze(button, Mathf.Min(width, Mathf.Max(56f, width * 0.6f)));
    }

    private static void CommandButton(Transform row, Command command)
    {
        var run = command.Text;
        // Pick captures this variable. It is set on the next line that uses it, before any press
        // can happen, so Pick can read the button's transform when the player presses it.
        Button button = null;
        void Pick()
        {
            // The legend pair are the sends, and they take one name.
            if (run == LegendLine || run == LegendTestLine)
            {
                // The picker opens under this button so that a name can be chosen before the line
                // is sent.
                PickLegend((RectTransform)button.transform, run);
                return;
            }
            Run(run);
        }

        button = MakeButton(row, Loc.T(command.Label), false, Pick);
        Sized(button, width: 0f, flexible: 1f, height: 38f);
    }

    /// <summary>
    /// Returns without effect when there is no console or when Allowed refuses. Otherwise
    /// AdminTools carries out the line and tags it as coming from the panel.
    /// </summary>
    private static void Run(string text)
    {
        if (Console.instance == null || !Allowed())
        {
            return;
        }

        AdminTools.Execute(text, AdminTools.Source.Panel);
    }

    /// <summary>
    /// Carries out a line: the mod's own word, then the commands this class handles itself,
    /// and otherwise the game's console, which needs cheats on for those.
    /// </summary>
    internal static void RunClassic(string text)
    {
        if (Console.instance == null || !Allowed())
        {
            return;
        }

        // Lowercased, so "God" and "god" reach the same case.
        var word = FirstWord(text);
        switch (word)
        {
            case OursWord:
                RunOurs(text);
                return;

            case "devcommands":
                // For a remote admin, CheatsOn already counts cheats as on, so entering
                // devcommands only redraws the status line. On any other client it falls through
                // to the console.
                if (RemoteAdmin())
                {
                    Refresh();
                    return;
                }
                break;

            default:
                // The arguments keep their original case, and args[0] is the word itself; "tod
                // 0.5" gives ["tod", "0.5"].
                if (RunDirect(word, text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    Say(Loc.T("panel_ran", text));
                    AdminTools.Record(text);
                    return;
                }
                // This is reached only when RunDirect did not handle the word. It refuses instead
                // of sending a line the console would turn away.
                if (!CheatsOn())
                {
                    Plugin.Log.LogWarning("The admin panel has no way of its own to run " + text +
                        ", and the game console turns cheat commands away until devcommands has been entered, so nothing was run.");
                    Say(Loc.T("panel_needs_devcommands", text));
                    return;
                }
                break;
        }

        // Reached by devcommands on a client that is not a remote admin, and by any other word
        // when cheats count as on.
        AdminTools.RunInTerminal(text);
        Say(Loc.T("panel_ran", text));

        // Toggling devcommands is not recorded along with the other commands.
        if (word != "devcommands")
        {
            AdminTools.Record(text);
        }
    }

    /// <summary>
    /// True when this client is an admin connected to a server it does not host.
    /// </summary>
    internal static bool RemoteAdmin() => ZNet.instance != null && !ZNet.instance.IsServer()
                                          && AdminLock.LocalAllowed() && LocalAdmin();

    // Whether cheat commands are on for this client. A remote admin has no cheat switch, but its
    // commands run against the host's world, so they count as on; otherwise the console's own.
    private static bool CheatsOn()
    {
        if (RemoteAdmin())
        {
            return true;
        }
        return Console.instance != null && Console.instance.IsCheatsEnabled();
    }

    private static string FirstWord(string text)
    {
        // "  Spawn Boar 3" gives "spawn". Null or blank text gives an empty word, which matches no
        // case.
        var line = (text ?? "").Trim();
        var space = line.IndexOf(' ');
        return (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns true once it has handled a word, even when nothing happened because there is no
    /// player. Returns false for unknown words, and for host-only words when this client is not the
    /// server, which sends RunClassic on to the console.
    /// </summary>
    private static bool RunDirect(string word, string[] args)
    {
        var me = Player.m_localPlayer;
        switch (word)
        {
            case "god":
                if (me != null)
                {
                    me.SetGodMode(!me.InGodMode());
                    me.Message(MessageHud.MessageType.TopLeft, "God mode:" + me.InGodMode());
                }
                return true;

            case "ghost":
                if (me != null)
                {
                    me.SetGhostMode(!me.InGhostMode());
                    me.Message(MessageHud.MessageType.TopLeft, "Ghost mode:" + me.InGhostMode());
                }
                return true;

            case "fly":
                if (me != null)
                {
                    me.ToggleDebugFly();
                }
                return true;

            case "nocost":
                if (me != null)
                {
                    me.ToggleNoPlacementCost();
                }
                return true;

            case "heal":
                if (me != null)
                {
                    me.Heal(me.GetMaxHealth(), true);
                    me.AddStamina(me.GetMaxStamina());
                    me.AddEitr(me.GetMaxEitr());
                }
                return true;

            case "repairall":
                if (me != null)
                {
                    var worn = new List<ItemDrop.ItemData>();
                    // Only worn items are repaired, not the rest of the inventory.
                    me.GetInventory().GetWornItems(worn);
                    foreach (var item in worn)
                    {
                        item.m_durability = item.GetMaxDurability();
                    }
                }
                return true;

            case "puke":
                if (me != null)
                {
                    me.ClearFood();
                }
                return true;

            case "exploremap":
                if (Minimap.instance != null)
                {
                    Minimap.instance.ExploreAll();
                }
                return true;

            case "pos":
                if (me != null && ZoneSystem.instance != null)
                {
                    var p = me.transform.position;
                    me.Message(MessageHud.MessageType.TopLeft,
                        $"Player position (X,Y,Z): {p.ToString("F0")} , Zone: {ZoneSystem.GetZone(p)}, Center dist: {Utils.DistanceXZ(Vector3.zero, p)}");
                }
                return true;

            case "tame":
                {
                    TameNearby(me);
                    return true;
                }

            case "removedrops":
                RemoveOwnDrops(me);
                return true;

            case "tod":
                // The invariant culture makes "0.5" parse the same under every locale. A missing
                // or unreadable value leaves the time as it was but still counts as handled.
                if (EnvMan.instance != null && args.Length >= 2
                    && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
                {
                    // A negative value releases the fixed time. Any other value is clamped, so 1.5
                    // becomes 1.
                    if (time < 0f)
                    {
                        EnvMan.instance.m_debugTimeOfDay = false;
                    }
                    else
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = Mathf.Clamp01(time);
                    }
                }
                return true;

            case "env":
                if (EnvMan.instance != null && args.Length >= 2)
                {
                    // Every word after the first becomes the environment name; "env Misty day"
                    // sets "Misty day".
                    EnvMan.instance.m_debugEnv = string.Join(" ", args, 1, args.Length - 1);
                }
                return true;

            case "resetenv":
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "";
                }
                return true;

            case "nospawn":
                // A static toggle. Each use flips it, and Say reports the new state.
                SpawnSystem.m_nospawn = !SpawnSystem.m_nospawn;
                Say(Loc.T(SpawnSystem.m_nospawn ? "panel_nospawn_on" : "panel_nospawn_off"));
                return true;

            case "killenemies":
                KillNearbyEnemies();
                return true;

            case "printcreatures":
                PrintCreatures();
                return true;

            case "tameskills":
                Say(TameSkills.Admin(me, args));
                return true;

            case "save":
                if (!Hosting())
                {
                    return false;
                }
                ZNet.instance.SaveWorldAndPlayerProfiles();
                Say(Loc.T("panel_saved"));
                return true;

            case "genloc":
                if (!Hosting() || ZoneSystem.instance == null)
                {
                    return false;
                }
                ZoneSystem.instance.GenerateLocations();
                Say(Loc.T("panel_genloc"));
                return true;

            case "sleep":
                if (!Hosting() || EnvMan.instance == null)
                {
                    return false;
                }
                EnvMan.instance.SkipToMorning();
                Say(Loc.T("panel_slept"));
                return true;

            case "stopevent":
                if (!Hosting() || RandEventSystem.instance == null)
                {
                    return false;
                }
                RandEventSystem.instance.ResetRandomEvent();
                Say(Loc.T("panel_stopevent"));
                return true;

            case "skiptime":
                {
                    if (!Hosting() || EnvMan.instance == null)
                    {
                        return false;
                    }
                    // With no argument the amount is 240. It is added as it stands to the seconds
                    // from GetTimeSeconds, and the day reported is the one at the new time.
                    float minutes = args.Length >= 2 ? ParseInt(args[1], 240) : 240;
                    var target = ZNet.instance.GetTimeSeconds() + minutes;
                    ZNet.instance.SetNetTime(target);
                    Say(Loc.T("panel_skipped", Mathf.RoundToInt(minutes), EnvMan.instance.GetDay(target)));
                    return true;
                }

            case "spawn":
                if (args.Length >= 2)
                {
                    // The count and level default to 1. "spawn Boar 3 2" asks for 3 at level 2.
                    // Without a name the command does nothing but still counts as handled.
                    SpawnDirect(me, args[1],
                        args.Length >= 3 ? ParseInt(args[2], 1) : 1,
                        args.Length >= 4 ? ParseInt(args[3], 1) : 1);
                }
                return true;

            default:
                return false;
        }
    }

    private static bool Hosting() => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>
    /// Looks only at living, untamed non-players within TameReach of the player. It counts how many
    /// it found, how many it tamed and why each of the others was kept back, then reports the
    /// totals through TameReport.
    /// </summary>
    private static void TameNearby(Player player)
    {
        if (player == null)
        {
            return;
        }

        var origin = player.transform.position;
        var tamed = 0;
        var nearby = 0;

        // reasons counts the creatures each TameAny.Refusal kept back.
        var reasons = new int[Enum.GetValues(typeof(TameAny.Refusal)).Length];

        // Loops over a copy, so taming reads a fixed snapshot and not the game's live list.
        foreach (var creature in new List<Character>(Character.GetAllCharacters()))
        {
            if (creature == null || creature.IsPlayer() || creature.IsDead() || creature.IsTamed())
            {
                continue;
            }
            if (Vector3.Distance(origin, creature.transform.position) > TameReach)
            {
                continue;
            }

            nearby++;
            var monster = creature.GetComponent<MonsterAI>();

            var refusal = TameAny.Ready(creature, out var tame);
            // A creature can be cleared to tame but lack its Tameable or MonsterAI, and then
            // nothing could tame it. It is counted as Kept.
            if (refusal == TameAny.Refusal.Granted && (tame == null || monster == null))
            {
                refusal = TameAny.Refusal.Kept;
            }
            if (refusal != TameAny.Refusal.Granted)
            {
                reasons[(int) refusal]++;
                continue;
            }

            // If taming throws, the failure is logged. The creature stays counted as nearby but
            // goes into neither tamed nor any reason.
            try
            {
                monster.MakeTame();
                tame.m_tamedEffect?.Create(creature.transform.position, creature.transform.rotation);
                tamed++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The admin panel could not tame " + creature.name + ": " + e.Message);
            }
        }

        var reach = Mathf.RoundToInt(TameReach).ToString(CultureInfo.InvariantCulture);
        Say(TameReport(tamed, nearby, reasons, reach));
    }

    /// <summary>
    /// Words what the taming just did, with why each of the rest was refused.
    /// </summary>
    private static string TameReport(int tamed, int nearby, int[] left, string reach)
    {
        if (nearby == 0)
        {
            return Loc.T("panel_tamed_none", reach);
        }

        var why = new List<string>();
        if (left[(int) TameAny.Refusal.Off] > 0)
        {
            why.Add(Loc.T("panel_tame_why_off", left[(int) TameAny.Refusal.Off]));
        }
        if (left[(int) TameAny.Refusal.Named] > 0)
        {
            why.Add(Loc.T("panel_tame_why_folk", left[(int) TameAny.Refusal.Named]));
        }
        if (left[(int) TameAny.Refusal.Reshaped] > 0)
        {
            why.Add(Loc.T("panel_tame_why_shape", left[(int) TameAny.Refusal.Reshaped]));
        }
        if (left[(int) TameAny.Refusal.Kept] > 0)
        {
            why.Add(Loc.T("panel_tame_why_kept", left[(int) TameAny.Refusal.Kept]));
        }
        if (left[(int) TameAny.Refusal.Shy] > 0)
        {
            why.Add(Loc.T("panel_tame_why_shy", left[(int) TameAny.Refusal.Shy]));
        }
        var kept = string.Join("; ", why);

        if (tamed > 0)
        {
            var line = Loc.T("panel_tamed", tamed, reach);
            return why.Count > 0 ? line + "\n" + Loc.T("panel_tamed_left", kept) : line;
        }
        // When taming is switched off and every nearby creature was refused for that reason, the
        // shorter "off" message replaces the list.
        if (!TameAny.On && left[(int) TameAny.Refusal.Off] == nearby)
        {
            return Loc.T("panel_tamed_off", nearby, reach);
        }
        // If every failure came from an exception, the reason text here is empty.
        return Loc.T("panel_tamed_refused", nearby, reach, kept);
    }

    // A creature that is no player, not tamed and no piece, within 1000 of the local player.
    private static bool WorthKilling(Character creature)
    {
        if (creature == null || creature.IsPlayer() || creature.IsTamed()
            || creature.GetComponent<Piece>() != null)
        {
            return false;
        }

        var me = Player.m_localPlayer;
        // With no local player there is no distance to measure, so every other creature passes.
        return me == null || Vector3.Distance(me.transform.position, creature.transform.position) <= 1000f;
    }

    /// <summary>
    /// Kills every creature within reach and breaks every spawner, through Damage, so that the
    /// owner of each carries it out.
    /// </summary>
    private static void KillNearbyEnemies()
    {
        var killed = 0;
        foreach (var creature in new List<Character>(Character.GetAllCharacters()))
        {
            if (!WorthKilling(creature))
            {
                continue;
            }
            // Each creature gets one very large hit through its own Damage call. The count is of
            // hits dealt, not of deaths confirmed.
            creature.Damage(new HitData(10000000000f));
            killed++;
        }

        // A spawner is broken through its own Damage call rather than by writing its health out.
        var closed = 0;
        // Spawners are found with no distance check, and one without a Destructible is skipped.
        foreach (var spawn in UnityEngine.Object.FindObjectsOfType<SpawnArea>())
        {
            var here = spawn == null ? null : spawn.gameObject.GetComponent<Destructible>();
            if (here == null)
            {
                continue;
            }
            here.Damage(new HitData(10000000000f));
            closed++;
        }

        Say(Loc.T("panel_killed", killed, closed));
    }

    /// <summary>
    /// The count of every creature this client knows of under each name and level, printed
    /// to the console one line per name.
    /// </summary>
    private static void PrintCreatures()
    {
        // Maps each name to a map from level to count.
        var counts = new Dictionary<string, Dictionary<int, int>>();
        foreach (var creature in new List<Character>(Character.GetAllCharacters()))
        {
            if (creature == null || creature.IsPlayer())
            {
                continue;
            }
            var name = creature.m_name ?? "";
            if (!counts.TryGetValue(name, out var byLevel))
            {
                byLevel = new Dictionary<int, int>();
                counts[name] = byLevel;
            }
            var level = creature.GetLevel();
            // The first creature of a name at a level starts that level at 1, and each later one
            // adds 1.
            byLevel[level] = byLevel.TryGetValue(level, out var seen) ? seen + 1 : 1;
        }

        // Shows how many distinct names there are even when there is no console to print the lines
        // to.
        Say(Loc.T("panel_creatures", counts.Count));
        if (Console.instance == null)
        {
            return;
        }
        foreach (var name in counts)
        {
            var line = Localization.instance.Localize(name.Key) + ": ";
            foreach (var level in name.Value)
            {
                line += "level " + level.Key + ": " + level.Value + ", ";
            }
            // Trimming drops the trailing ", ", so a line reads like "Boar: level 1: 3, level 2:
            // 1".
            Console.instance.Print(line.TrimEnd(' ', ','));
        }
    }

    /// <summary>
    /// Clears the dropped items this client owns, leaving pieces and fish still in water alone.
    /// </summary>
    private static void RemoveOwnDrops(Player player)
    {
        var cleared = 0;

        foreach (var drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
        {
            // A fish still in its water is alive, not a drop.
            var fish = drop.gameObject.GetComponent<Fish>();
            if (fish != null && !fish.IsOutOfWater())
            {
                continue;
            }

            if (drop.IsPiece())
            {
                continue;
            }

            var view = drop.gameObject.GetComponent<ZNetView>();
            // Only drops whose network view is valid and owned by this client are destroyed.
            // Others are left for their owner.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                continue;
            }

            view.Destroy();
            cleared++;
        }

        // The count is shown only when there is a player to show it to.
        if (player != null)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                "Removed item drops: " + cleared);
        }
    }

    /// <summary>
    /// The quality cap of an item, read off the item's own shared data; an item whose data
    /// cannot be read counts as quality 1.
    /// </summary>
    private static int TopFor(ItemDrop drop)
    {
        var shared = drop != null ? drop.m_itemData?.m_shared : null;
        if (shared == null)
        {
            Plugin.Log.LogWarning("The admin panel spawned an item whose shared data it could not read, so it could not tell how far that item upgrades. It stays at quality 1.");
            return 1;
        }
        // A cap of 0 or below still reads as 1.
        return Mathf.Max(1, shared.m_maxQuality);
    }

    private static void SpawnDirect(Player player, string name, int count, int level)
    {
        if (player == null || ZNetScene.instance == null)
        {
            return;
        }

        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("admin_no_prefab", name));
            return;
        }

        // A level past the item's cap arrives at the cap. Ask the item itself how far it goes
        // and log the gap, so it is a statement and not a surprise.
        var drop = prefab.GetComponent<ItemDrop>();
        // Only items asked for above level 1 are checked. Creatures and plain requests skip the
        // check.
        if (drop != null && level > 1)
        {
            var top = TopFor(drop);
            if (level > top)
            {
                Plugin.Log.LogInfo(
                    "The admin panel was asked to spawn " + name + " at quality " + level +
                    ", but the game says that item stops at " + top + ", so it arrives at " + top +
                    ". If you were expecting more, the extra upgrade levels have not reached this item.");
            }
        }

        var left = AdminTools.Spawn(prefab, count, level);
        // The message shows the count from AdminTools.Spawn and level minus 1, never below 0, so
        // level 3 shows 2.
        player.Message(MessageHud.MessageType.TopLeft,
            Loc.T("admin_spawned", left, name, Mathf.Max(0, level - 1)));
    }

    /// <summary>
    /// Every report goes to the screen when there is a player, always goes to the log, and then
    /// redraws the status line.
    /// </summary>
    private static void Say(string text)
    {
        var me = Player.m_localPlayer;
        if (me != null)
        {
            me.Message(MessageHud.MessageType.TopLeft, text);
        }
        Plugin.Log.LogInfo("Admin panel: " + text);
        Refresh();
    }

    private static void Refresh()
    {
        // Does nothing until the status text and the console exist.
        if (_status == null || Console.instance == null)
        {
            return;
        }
        // Only the three admin tabs show this line.
        if (_tab != Tab.Commands && _tab != Tab.Items && _tab != Tab.Creatures)
        {
            _status.text = "";
            return;
        }

        if (RemoteAdmin())
        {
            _status.text = Loc.T("panel_dev_remote");
            _status.color = Gold;
            return;
        }

        // Gold when cheats are on, muted when they are off.
        var cheats = Console.instance.IsCheatsEnabled();
        _status.text = Loc.T(cheats ? "panel_dev_on" : "panel_dev_off");
        _status.color = cheats ? Gold : Muted;
    }

    // A list of choices under the control that opened it, closed by one press.
    // It is its own small window rather than a roll-out down the panel, so it takes what it
    // needs to be readable and still measures itself to however many names the list has.
    private static void ShowPicker(RectTransform anchor, IList<string> options, string current, Action<string> pick,
        Func<string, string> shown = null)
    {
        // Any open picker is closed first, so _picker only ever holds one.
        ClosePicker();
        if (_panel == null || anchor == null || options == null || options.Count == 0)
        {
            return;
        }

        var panel = (RectTransform) _panel.transform;
        var full = NewRect("Picker", panel);
        Stretch(full, 0f, 0f, 0f, 0f);
        _picker = full.gameObject;

        // A veil behind it closes it on a press outside the list.
        _picker.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
        var veil = _picker.AddComponent<Button>();
        veil.transition = Selectable.Transition.None;
        veil.onClick.AddListener(ClosePicker);

        // Its place is where its control stands right now. A window's local space is not the
        // panel's, so the screen corners are carried in first and into the panel it is built on.
        var corners = new Vector3[4];
        // Unity gives the corners as lower-left, upper-left, upper-right and lower-right, so top
        // holds the anchor's lower-left and bottom its upper-left, both in the panel's space.
        anchor.GetWorldCorners(corners);
        var top = panel.InverseTransformPoint(corners[0]);
        var bottom = panel.InverseTransformPoint(corners[1]);

        var width = Mathf.Max(anchor.rect.width, 220f);
        // 5 options give 5 × 38 + 16 = 206. 20 options would give 776 and are capped at 340, and
        // the rest scroll.
        var shown_height = Mathf.Min(options.Count * 38f + 16f, 340f);
        // The list is placed from the panel's centre, with _size as its extent, and stays 8 units
        // inside the side edges.
        var left = Mathf.Clamp(top.x, -_size.x * 0.5f + 8f, _size.x * 0.5f - width - 8f);
        var up = top.y - 4f;
        // The list hangs from its top-left pivot just below the control. If it would pass 8 units
        // from the panel's bottom, it moves up to sit just above the control instead.
        if (up - shown_height < -_size.y * 0.5f + 8f)
        {
            up = bottom.y + 4f + shown_height;
        }

        var list = NewRect("List", full);
        Anchor(list, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 1f),
            new Vector2(left, up), new Vector2(width, shown_height));

        var backed = MakeScroll(list, out var scroll);
        Stretch((RectTransform) scroll.transform, 0f, 0f, 0f, 0f);
        scroll.GetComponent<Image>().color = CardLit;

        scroll.gameObject.AddComponent<Sink>();
        var edge = NewRect("Edge", scroll.transform);
        Stretch(edge, 0f, 0f, 0f, 0f);
        // The ring does not catch presses, so they reach the buttons under it.
        Fill(edge.gameObject, RingSprite, Gold).raycastTarget = false;

        // The edge stays out of the scroll view's layout.
        edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        foreach (var option in options)
        {
            var chosen = option;
            var face = shown != null ? shown(option) : option;
            // The current choice is highlighted, matched without regard to case.
            var button = MakeButton(backed, face, string.Equals(option, current, StringComparison.OrdinalIgnoreCase),
                () =>
                {
                    // The picker closes before pick runs, so a pick that opens another picker does
                    // not have its new window destroyed.
                    ClosePicker();
                    pick(chosen);
                });

            Sized(button, flexible: 1f, height: 32f);
        }
    }

    private static void ClosePicker()
    {
        if (_picker != null)
        {
            // _picker is cleared either way, so closing twice is harmless.
            UnityEngine.Object.Destroy(_picker);
        }
        _picker = null;
    }

    // ----- small layout helpers ------------------------------------------------

    private static RectTransform NewRect(string name, Transform parent)
    {
        var shell = new GameObject(name, typeof(RectTransform));
        // The child takes its parent's layer. SetParent with false keeps the new rect's local
        // values as they are instead of preserving a world position.
        shell.layer = parent.gameObject.layer;
        shell.transform.SetParent(parent, false);
        return (RectTransform) shell.transform;
    }

    /// <summary>
    /// The offsets work as insets. Stretch(r, 8, 4, 8, 4) sets offsetMin to (8, 4) and offsetMax to
    /// (-8, -4).
    /// </summary>
    private static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// The offsets are used as given, with no sign flip as Stretch does.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
    }

    /// <summary>
    /// Sizes are given directly through sizeDelta, so they hold when min and max share one anchor
    /// point.
    /// </summary>
    private static void Anchor(RectTransform rect, Vector2 min, Vector2 max, Vector2 pivot, Vector2 position,
        Vector2 size)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    private static Image Fill(GameObject item, Sprite sprite, Color color)
    {
        var image = item.AddComponent<Image>();
        image.sprite = sprite;
        // Sliced lets a bordered sprite stretch without warping its edges.
        image.type = Image.Type.Sliced;
        image.color = color;
        return image;
    }

    private static Text Label(Transform parent, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool heading = false)
    {
        var shell = NewRect("Text", parent);
        var label = shell.gameObject.AddComponent<Text>();
        // The heading flag picks the font, and NameCell uses it for the gold names.
        label.font = heading ? HeadFont : BodyFont;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;

        // A long line wraps, and a text taller than its cell runs on below it.
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.supportRichText = true;
        // Labels do not catch presses, so a button under its text still gets the click.
        label.raycastTarget = false;
        label.text = text ?? "";
        return label;
    }

    /// <summary>
    /// A width or height below zero leaves that axis alone. A height fixes both its preferred and
    /// minimum values. flexibleWidth is set on every call, so a call without flexible resets it to
    /// 0. FixedButton at width 120 gets a preferred and minimum width of 120.
    /// </summary>
    private static T Sized<T>(T component, float width = -1f, float height = -1f, float flexible = 0f)
        where T : Component
    {
        var element = component.GetComponent<LayoutElement>();
        if (element == null)
        {
            element = component.gameObject.AddComponent<LayoutElement>();
        }

        if (width >= 0f)
        {
            element.preferredWidth = width;

            // Where a cell is meant to flex, say so instead of fixing both limits: a fixed
            // minimum is what disables squeezing, not the fixed width.
            if (flexible <= 0f)
            {
                element.minWidth = width;
            }
        }
        if (height >= 0f)
        {
            element.preferredHeight = height;
            element.minHeight = height;
        }
        element.flexibleWidth = flexible;
        return component;
    }

    /// <summary>
    /// The bar spans the full width of _body and stands at its top, height units tall. Its children
    /// are laid out left to right 8 apart, fill the bar's height and keep their own widths.
    /// </summary>
    private static RectTransform TopBar(float height)
    {
        var row = NewRect("Tools", _body);
        row.anchorMin = new Vector2(0f, 1f);
        row.anchorMax = new Vector2(1f, 1f);
        row.pivot = new Vector2(0.5f, 1f);
        row.offsetMin = new Vector2(0f, -height);
        row.offsetMax = Vector2.zero;

        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        layout.childAlignment = TextAnchor.MiddleLeft;
        return row;
    }
}
