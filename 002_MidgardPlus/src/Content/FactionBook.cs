using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The factions by number: 1 the Hearthguard, 2 the Ashen Host, 3 the Ulfhednar, 4 the Saekonungar, and 5; 0 is
    /// nobody. The first two are always there; the newer ones (3 to 5) only with "More factions" on. The Ashen Host is
    /// at war with every other side and its villages do not grow.
    /// </summary>
    internal static partial class FactionBook
    {
        internal const int Count = 5;

        /// <summary>"More factions".</summary>
        internal static Synced<bool> More;

        public static bool MoreOn => More is { Value: true };

        /// <summary>Character.m_group of each faction's fighters, by number.</summary>
        public static string[] Groups = { "", "MP_Hearthguard", "MP_AshenHost", "MP_Ulfhednar", "MP_Saekonungar", "MP_Faction5" };

        public static bool Valid(int faction) { return faction >= 1 && faction <= Count; }

        public static bool IsNew(int faction) { return faction >= 3 && faction <= Count; }

        /// <summary>Whether the faction takes part this session: the first two always, the newer ones with More factions on.</summary>
        public static bool Active(int faction) { return Valid(faction) && (!IsNew(faction) || MoreOn); }

        /// <summary>Whether the villages a faction holds grow; the Ashen Host only takes.</summary>
        public static bool Grows(int faction) { return Valid(faction) && faction != 2; }

        public static string Name(int faction) { return Valid(faction) ? Loc.T("faction_" + faction) : ""; }

        /// <summary>The faction's name at the head of a sentence: its first letter made a capital ("The Ulfhednar").</summary>
        public static string Title(int faction)
        {
            string name = Name(faction);
            return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>A faction from a word a player typed: its number, or a word of its name; 0 when none fits.</summary>
        public static int Parse(string word)
        {
            if (string.IsNullOrEmpty(word)) return 0;
            word = word.Trim().ToLowerInvariant();
            if (int.TryParse(word, out int number)) return Valid(number) ? number : 0;
            for (int f = 1; f <= Count; f++)
            {
                string name = Name(f).ToLowerInvariant();
                if (name == word || name.EndsWith(" " + word) || (word.Length >= 3 && name.Contains(word))) return f;
            }
            return 0;
        }

        /// <summary>1 for the same side, -1 for sides at war (the Ashen Host with everyone), 0 otherwise.</summary>
        public static int Relation(int fa, int fb)
        {
            if (!Valid(fa) || !Valid(fb)) return 0;
            if (fa == fb) return 1;
            return fa == 2 || fb == 2 ? -1 : 0;
        }

        public static bool AtWar(int faction, int other) { return Relation(faction, other) < 0; }

        public static bool FriendTo(int faction, int other) { return Relation(faction, other) > 0; }

        /// <summary>Whether a faction turns away someone sworn to another side it is at war with.</summary>
        public static bool Refuses(int id, int sworn) { return AtWar(id, sworn); }
    }
}
