/*
 * Keeps one shared, static list of Contributor entries, each holding only a name; the list starts
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Contributors
    {
        public static List<Contributor> All = new List<Contributor>();
        internal sealed class Contributor { public string Name; }
    }
}
