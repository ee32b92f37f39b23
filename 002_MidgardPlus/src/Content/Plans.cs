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
    /// Builder plans: pieces laid down as a plan are not real yet (a builder finishes them), and
    /// plan mode lets a player lay them without paying.
    /// </summary>
    internal static partial class Plans
    {
        /// <summary>The mark a plan carries in its ZDO until it is completed.</summary>
        private static readonly int PlanKey = "MP_Plan".GetStableHashCode();

        /// <summary>The local player is laying plans.</summary>
        public static bool Active;

        /// <summary>Plans may be laid: "Builder plans" is on.</summary>
        public static bool Allowed => Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value;

        /// <summary>Finishes a plan: it is a real piece from now on.</summary>
        public static void Complete(Piece plan)
        {
            ZDO zdo = ZdoOf(plan);
            if (zdo != null) zdo.Set(PlanKey, false);
        }

        /// <summary>Whether the piece (or the pickable, or anything on a planned object) is still a plan.</summary>
        public static bool IsPlan(Component piece)
        {
            ZDO zdo = ZdoOf(piece);
            return zdo != null && zdo.GetBool(PlanKey, false);
        }

        /// <summary>Marks a piece just made as a plan.</summary>
        public static void Mark(Piece made)
        {
            ZDO zdo = ZdoOf(made);
            if (zdo != null) zdo.Set(PlanKey, true);
        }

        public static void Tick() { }

        private static ZDO ZdoOf(Component part)
        {
            ZNetView view = part != null ? part.GetComponentInParent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
