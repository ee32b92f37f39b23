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
                string name = VillageTiers.Foe(site, lead) ?? (lead ? list[list.Length - 1] : list[i % Mathf.Max(1, list.Length - 1)]);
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
        public static bool IsCreature(ZDOID p0) {  return default; }
        public static bool IsFriendlyToHearthguard(Player person) {  return default; }
        public static bool IsHearthguard(Character a) {  return default; }
        /// <summary>"NPC factions": the factions' fighters in the world.</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };
        public static void RearmFighter(Humanoid instance) {  }
        public static void Rejoin(Character instance) {  }
        public static void ReportStruck(Player striker, Character instance) {  }
        public static void Reset() {  }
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
