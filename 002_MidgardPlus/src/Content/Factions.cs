using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Factions
    {
        /// <summary>The fighters each garrison put on the ground, by its site.</summary>
        private static readonly Dictionary<Vector3, List<ZDOID>> Garrisons = new Dictionary<Vector3, List<ZDOID>>();

        /// <summary>The fighters of a garrison leave when it ends: those still standing are taken away.</summary>
        public static void EndGarrison(Vector3 site)
        {
            if (!Garrisons.TryGetValue(site, out List<ZDOID> posted))
            {
                return;
            }
            Garrisons.Remove(site);
            if (ZDOMan.instance == null)
            {
                return;
            }
            foreach (ZDOID id in posted)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }

        /// <summary>The faction a character fights for, by its group; 0 for none.</summary>
        public static int FactionOf(Character a)
        {
            if (a == null || string.IsNullOrEmpty(a.m_group))
            {
                return 0;
            }
            int side = Array.IndexOf(FactionBook.Groups, a.m_group);
            return side > 0 ? side : 0;
        }
        public static Synced<bool> FameEnabled;
        /// <summary>
        /// Puts a side's fighters on the ground at a site: count of them, of the land's foes (the tier's list with
        /// village tiers on), raised by strength stars at most two, and a champion last when asked; each joins the
        /// side's group and the list of foes. The last argument is a callback for each fighter, or null.
        /// </summary>
        public static void Garrison(Vector3 site, int side, int count, int strength, bool champion, List<ZDOID> foes, Action<Character> each)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            if (!Garrisons.TryGetValue(site, out List<ZDOID> posted))
            {
                Garrisons[site] = posted = new List<ZDOID>();
            }
            string[] list = VillageTiers.FoesOf(site);
            for (int i = 0; i < count + (champion ? 1 : 0); i++)
            {
                bool lead = champion && i == count;
                string name = VillageTiers.Foe(site, lead) ?? (lead ? VillageTiers.ChampionOf(site) : list[i % Mathf.Max(1, list.Length - 1)]);
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("A garrison has no creature called '" + name + "', so one fighter fewer stands.");
                    continue;
                }
                float angle = i * 137.5f;
                Vector3 at = site + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 2f + i * 0.5f);
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, angle + 180f, 0f));
                Character fighter = made.GetComponent<Character>();
                ZNetView view = made.GetComponent<ZNetView>();
                if (fighter == null || view == null || !view.IsValid())
                {
                    continue;
                }
                fighter.m_group = FactionBook.Valid(side) ? FactionBook.Groups[side] : "";
                view.GetZDO().Set(SideKey, side);
                int level = 1 + Mathf.Clamp(strength / 2 + (lead ? 1 : 0), 0, 2);
                if (level > fighter.GetLevel())
                {
                    fighter.SetLevel(level);
                }
                VillageTiers.Raise(made, site, lead, true);
                foes.Add(view.GetZDO().m_uid);
                posted.Add(view.GetZDO().m_uid);
                each?.Invoke(fighter);
            }
        }
        /// <summary>
        /// Whether a creature is one the factions keep track of: a fighter one of this machine's garrisons put on the
        /// ground, or any character whose ZDO carries the side it fights for.
        /// </summary>
        public static bool IsCreature(ZDOID id)
        {
            if (id.IsNone())
            {
                return false;
            }
            foreach (List<ZDOID> posted in Garrisons.Values)
            {
                if (posted.Contains(id))
                {
                    return true;
                }
            }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            return zdo != null && zdo.GetInt(SideKey, 0) != 0;
        }
        /// <summary>
        /// Friendly unless the player struck a Hearthguard within the forgive minutes, or is sworn to a side the
        /// Hearthguard are at war with.
        /// </summary>
        public static bool IsFriendlyToHearthguard(Player person)
        {
            ZNetView view = person != null ? person.GetComponent<ZNetView>() : null;
            long struck = view != null && view.IsValid() ? view.GetZDO().GetLong(StruckKey, 0L) : 0L;
            float forgive = ForgiveMinutes != null ? ForgiveMinutes.Value : 10f;
            if (struck != 0L && ZNet.instance != null && (ZNet.instance.GetTime().Ticks - struck) < TimeSpan.FromMinutes(forgive).Ticks)
            {
                return false;
            }
            return !FactionBook.Refuses(1, Oaths.Of(person));
        }

        /// <summary>A Hearthguard fighter, or one of their villagers.</summary>
        public static bool IsHearthguard(Character a)
        {
            return a != null && (FactionOf(a) == 1 || a.m_group == "MidgardPlusHearthguard");
        }
        /// <summary>"NPC factions": the factions' fighters in the world.</summary>
        internal static Synced<bool> Enabled;
        /// <summary>"Hearthguard forgive minutes": how long the Hearthguard hold a strike against a player.</summary>
        internal static Synced<float> ForgiveMinutes;

        /// <summary>A fighter's ZDO: the side it was put on the ground for, so it rejoins it when it wakes again.</summary>
        private const string SideKey = "MP_FactionSide";
        /// <summary>A player's ZDO: when they last struck a Hearthguard (network time ticks).</summary>
        private const string StruckKey = "MP_HearthguardStruck";

        public static bool On => Enabled is { Value: true };
        public static void RearmFighter(Humanoid instance) {  }
        /// <summary>A fighter waking again (loaded, or made on another peer) takes back the group of its side.</summary>
        public static void Rejoin(Character instance)
        {
            ZNetView view = instance.GetComponent<ZNetView>();
            int side = view != null && view.IsValid() ? view.GetZDO().GetInt(SideKey, 0) : 0;
            if (FactionBook.Valid(side))
            {
                instance.m_group = FactionBook.Groups[side];
            }
        }

        /// <summary>A player who struck a Hearthguard is remembered on their own ZDO, so every peer's Hearthguard know.</summary>
        public static void ReportStruck(Player striker, Character instance)
        {
            ZNetView view = striker.GetComponent<ZNetView>();
            if (IsHearthguard(instance) && view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null)
            {
                view.GetZDO().Set(StruckKey, ZNet.instance.GetTime().Ticks);
            }
        }

        /// <summary>Leaving the world: the garrisons of this session are forgotten.</summary>
        public static void Reset() => Garrisons.Clear();
        /// <summary>How many of the fighters are still in the world and alive.</summary>
        public static int StillStanding(List<ZDOID> foes)
        {
            if (foes == null || ZDOMan.instance == null)
            {
                return 0;
            }
            int standing = 0;
            foreach (ZDOID id in foes)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.IsValid() && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    standing++;
                }
            }
            return standing;
        }
        public static void Tick() {  }
    }
}
