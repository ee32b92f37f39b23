using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Sieges
    {
        /// <summary>"Upgraded sieges": the mod's sieges at all.</summary>
        internal static Synced<bool> Enabled;

        public static bool On => Enabled is { Value: true };

        /// <summary>"Sieges grow with your wealth", "Wealth siege strength" and "Wealth siege cap".</summary>
        internal static Synced<bool> Wealth;
        internal static Synced<float> WealthStrength;
        internal static Synced<int> WealthCap;

        /// <summary>Whether a base's wealth draws sieges: the mod's sieges and their growth with wealth are on.</summary>
        public static bool WealthOn => On && Wealth is { Value: true };

        internal static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>A raid on a base: the game's random event that a faction's raiders come with.</summary>
        internal const string RaidName = "mp_siege_raid";

        /// <summary>A raider's ZDO is marked so every peer knows it came with a siege; its leader is the warlord.</summary>
        internal const string RaiderKey = "MP_SiegeRaider", WarlordKey = "MP_SiegeWarlord";

        /// <summary>The site of the raid running now, so its raiders leave when the event ends.</summary>
        private static Vector3? _raidSite;

        /// <summary>
        /// Server. Sends a faction's raiders, and their warlord last, at a base as the game's random event, 20 m out
        /// from the spot, and warns the player there. Returns why none came, or empty.
        /// </summary>
        internal static string Raid(Vector3 at, int strength, int faction)
        {
            RandEventSystem system = RandEventSystem.instance;
            if (!On)
            {
                return "Upgraded sieges is off.";
            }
            if (!FactionBook.Active(faction))
            {
                return "No such faction takes part this session.";
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || system == null || !system.HaveEvent(RaidName))
            {
                return "Only the server sends a raid.";
            }
            if (system.GetCurrentRandomEvent() != null)
            {
                return "Another event is running.";
            }
            strength = Mathf.Clamp(strength, 0, 5);
            system.SetRandomEventByName(RaidName, at);
            Vector3 site = at + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * new Vector3(0f, 0f, 20f);
            _raidSite = site;
            // As many as a village raid sends against one defender.
            int count = Mathf.Clamp(3 + strength / 3, 2, 10), sent = 0;
            Factions.Garrison(site, faction, count, strength, true, new List<ZDOID>(), fighter =>
            {
                ZDO zdo = fighter.GetComponent<ZNetView>().GetZDO();
                zdo.Set(RaiderKey, true);
                // The champion comes last.
                if (++sent > count)
                {
                    zdo.Set(WarlordKey, true);
                }
            });
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FactionBook.Name(faction) + " march on you with " + sent + " raiders.");
            Plugin.Log.LogInfo(FactionBook.Title(faction) + " raid the base at " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z) + " at strength " + strength + " with " + sent + " fighter(s).");
            return "";
        }

        /// <summary>Server. The raid's event ended or was stopped: its raiders still standing leave.</summary>
        internal static void RaidEnded()
        {
            if (_raidSite.HasValue)
            {
                Factions.EndGarrison(_raidSite.Value);
            }
            _raidSite = null;
        }

        /// <summary>
        /// How much a base draws sieges, from 0 to 100: "Wealth siege strength" points for each 100 coins' worth kept in
        /// the containers within 30 m (coins at one each, other items at their value), at most "Wealth siege cap".
        /// </summary>
        internal static int Threat(Vector3 at, out int worth, out int boxes)
        {
            worth = 0;
            boxes = 0;
            foreach (Container box in ContainerRegistry.Live())
            {
                if (box == null || box.GetInventory() == null || Vector3.Distance(box.transform.position, at) > 30f)
                {
                    continue;
                }
                boxes++;
                foreach (ItemDrop.ItemData item in box.GetInventory().GetAllItems())
                {
                    worth += (item.m_shared.m_name == "$item_coins" ? 1 : item.m_shared.m_value) * item.m_stack;
                }
            }
            float strength = WealthStrength != null ? WealthStrength.Value : 1f;
            int cap = WealthCap != null ? Mathf.Clamp(WealthCap.Value, 0, 100) : 100;
            return Mathf.Clamp(Mathf.FloorToInt(worth / 100 * strength), 0, cap);
        }

        /// <summary>How many of the game's bosses this world has beaten, by its global keys.</summary>
        public static int BossesBeaten()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return 0;
            }
            int beaten = 0;
            foreach (string key in BossKeys)
            {
                if (zones.GetGlobalKey(key))
                {
                    beaten++;
                }
            }
            return beaten;
        }
    }
}
