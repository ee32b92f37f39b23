using System.Collections.Generic;
using MidgardPlus.Content;
using UnityEngine;

namespace MidgardPlus
{
    /// <summary>The mod's own checks: run on its tick and answered to the test console.</summary>
    public static class Diagnostics
    {
        /// <summary>Runs once a frame after the feature ticks. Nothing in this build needs checking each frame.</summary>
        public static void Tick()
        {
        }

        /// <summary>
        /// Answers a console question about the mod's state (the test pilot asks "siege ..."); null when this
        /// build has no answer for it.
        /// </summary>
        public static List<string> Answer(string[] args)
        {
            if (args == null || args.Length < 2 || args[0] != "siege")
            {
                return null;
            }
            Player me = Player.m_localPlayer;
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            switch (args[1])
            {
                case "threat":
                    if (!Sieges.On || me == null)
                    {
                        return new List<string> { "Upgraded sieges is off." };
                    }
                    if (!Sieges.WealthOn)
                    {
                        return new List<string> { "Sieges grow with your wealth is off." };
                    }
                    int threat = Sieges.Threat(me.transform.position, out int worth, out int boxes);
                    return new List<string> { "Siege threat here: " + threat + " of 100, from " + worth + " coins' worth in " + boxes + " container(s)." };
                case "raid":
                    int strength = args.Length > 2 && int.TryParse(args[2], out int s) ? s : 0;
                    int faction = FactionBook.Parse(args.Length > 3 ? args[3] : "");
                    string why = me != null ? Sieges.Raid(me.transform.position, strength, faction) : "No player to raid.";
                    return new List<string> { why != "" ? why : FactionBook.Name(faction) + " raid at strength " + Mathf.Clamp(strength, 0, 5) + "." };
                case "dawn":
                    if (!server || EnvMan.instance == null)
                    {
                        return new List<string> { "Only the server brings the dawn." };
                    }
                    EnvMan.instance.SkipToMorning();
                    return new List<string> { "Dawn of day " + EnvMan.instance.GetDay() + "." };
                case "tribute":
                    // The faction holding the village the player stands in takes the tribute.
                    Vector3 at = me != null ? me.transform.position : Vector3.zero;
                    VillageLife.Place place = server ? VillageLife.Near(at, 30f) : null;
                    VillageLife.Known known = server ? null : VillageLife.KnownNear(at, 30f);
                    int holder = place != null ? VillageLife.ClanOf(place) : known != null ? known.Clan : 0;
                    if (me == null || holder == 0)
                    {
                        return new List<string> { "No village within 30 m to pay tribute in." };
                    }
                    Diplomacy.Act(holder, 3, 0);
                    return new List<string> { "Tribute offered to " + FactionBook.Name(holder) + "." };
                default:
                    return new List<string> { "siege threat | raid <strength> <faction> | dawn | tribute" };
            }
        }
    }
}
