using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BossGates
    {
        /// <summary>The entries of a comma list, trimmed, the empty ones left out.</summary>
        public static List<string> Entries(string text)
        {
            List<string> entries = new List<string>();
            foreach (string part in (text ?? "").Split(','))
                if (part.Trim().Length > 0) entries.Add(part.Trim());
            return entries;
        }
    }
}
