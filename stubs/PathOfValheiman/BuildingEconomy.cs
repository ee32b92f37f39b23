// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman): building economy. BuildDiscount
// (0 to 1) lowers each requirement's amount (never below 1): the Have hook checks the discounted
// bill, and the Consume hook charges it.
using System;
using HarmonyLib;

namespace PassiveTree
{
    public static class BuildingEconomy
    {
        /// <summary>The player's discount, 0 to 0.9.</summary>
        public static float Reduction(Player player) => player == null ? 0f : Math.Min(0.9f, Gathering.S.Get(Stat.BuildDiscount));

        /// <summary>A copy of the bill with each amount lowered by the reduction, rounded up, at least 1.</summary>
        public static Piece.Requirement[] Requirements(Piece.Requirement[] requirements, float reduction)
        {
            if (requirements == null || !(reduction > 0f)) return requirements;
            return Array.ConvertAll(requirements, requirement =>
            {
                if (requirement == null) return null;
                Piece.Requirement copy = requirement.Clone();
                if (copy.m_amount > 0) copy.m_amount = Math.Max(1, (int)Math.Ceiling(copy.m_amount * (1f - reduction)));
                return copy;
            });
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        public static class Have
        {
            public static void Prefix(Player __instance, Piece piece, out Piece.Requirement[] __state)
            {
                __state = null;
                float reduction = Reduction(__instance);
                if (piece == null || !(reduction > 0f)) return;
                __state = piece.m_resources;
                piece.m_resources = Requirements(piece.m_resources, reduction);
            }

            public static void Finalizer(Piece piece, Piece.Requirement[] __state)
            {
                if (__state != null) piece.m_resources = __state;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        public static class Consume
        {
            public static void Prefix(Player __instance, ref Piece.Requirement[] requirements)
            {
                requirements = Requirements(requirements, Reduction(__instance));
            }
        }
    }
}
