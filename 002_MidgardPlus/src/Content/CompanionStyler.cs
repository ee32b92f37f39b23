using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionStyler
    {
        /// <summary>
        /// A name as a companion may carry it: no markup or line breaks, spaces collapsed, at most
        /// 24 characters.
        /// </summary>
        public static string CleanName(string name)
        {
            System.Text.StringBuilder clean = new System.Text.StringBuilder();
            foreach (char c in name ?? "")
            {
                if (c == '<' || c == '>' || char.IsControl(c)) continue;
                if (char.IsWhiteSpace(c) && (clean.Length == 0 || clean[clean.Length - 1] == ' ')) continue;
                clean.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            string text = clean.ToString().Trim();
            return text.Length > 24 ? text.Substring(0, 24).TrimEnd() : text;
        }
        public static bool IsOpen;
    }
}
