using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Angurvadall, the runed blade: its awakening (<see cref="Awakening"/>) warms with each kill made with it
    /// in hand, cools when idle and is quenched by sleep; its level is published for the players around.
    /// </summary>
    [HarmonyPatch]
    internal static partial class Angurvadall
    {
        private static bool _slept;

        private static Awakening Held(Player player, out ItemDrop.ItemData item)
        {
            item = player != null ? player.GetCurrentWeapon() : null;
            return LegendLibrary.StateOf<Awakening>(SupporterLegendaries.Of(item), "awakening");
        }

        /// <summary>The held blade cools and publishes its level; a sleep quenches it.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            Awakening awakening = Held(player, out ItemDrop.ItemData item);
            bool sleeping = player != null && player.InBed();
            if (awakening != null && sleeping && !_slept)
            {
                awakening.Spend();
            }
            _slept = sleeping;
            if (awakening != null)
            {
                awakening.Tick(player, item);
            }
        }

        /// <summary>A kill by the local player with the blade in hand warms it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Warmed(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.GetHealth() > 0f || !GameAccess.ByLocal(hit, player))
            {
                return;
            }
            Awakening awakening = Held(player, out _);
            if (awakening != null)
            {
                awakening.Killed();
            }
        }
    }
}
