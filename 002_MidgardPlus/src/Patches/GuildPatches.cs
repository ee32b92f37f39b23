/*
 * Hooks guild and group logic into the game's lifecycle. At Game.Start it registers the guild RPCs
 * and tries to map saplings. After each ZNet.Update it runs the guild and panel ticks under a
 * named timing part, and it clears guild state before ZNet.Shutdown. It also cancels damage RPCs
 * that Guilds blocks, widens ward permission for guildmates and passes ward hover text through
 * Guilds.
 */
using System;
using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches {
    /// <summary>
    /// What guilds add. A hit never reaches a guildmate here; PrivateArea.IsPermitted
    /// is extended so guild members may use each other's wards; and the ward's hover
    /// text is handed to Guilds.
    /// </summary>
    [HarmonyPatch]
    internal static class GuildPatches {
        /// <summary>
        /// The timing part is registered once, when the class is first used, and reused by every
        /// tick.
        /// </summary>
        private static readonly int GuildTickTiming = Timing.Part("Guilds after ZNet.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterGuildRpcs() {
            Guilds.RegisterRpcs();
            // Mapping saplings may fail this early. The failure is only logged at debug level, and
            // the RPCs are already registered by then.
            try { CompanionFarm.MapSaplings(); }
            catch (Exception ex) { Plugin.Log.LogDebug("Could not read the game's plants yet: " + ex.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void GuildTick() {
            long start = Timing.Begin();
            // An exception from either tick goes to Guilds.TickFailed instead of out of
            // ZNet.Update. A throw in Guilds.Tick skips GroupPanel.Tick for that frame.
            try { Guilds.Tick(); GroupPanel.Tick(); }
            catch (System.Exception ex) { Guilds.TickFailed(ex); }
            finally { Timing.Add(GuildTickTiming, start); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetGuilds() => Guilds.Reset();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool NoGuildHits(Character __instance, HitData hit) => !Guilds.BlocksHit(__instance, hit);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        private static void GuildMayUse(PrivateArea __instance, long playerID, ref bool __result) {
            // This only turns a refusal into permission, never the reverse, and WardLetsIn is not
            // asked when the game already allowed the player.
            if (!__result && Guilds.WardLetsIn(__instance, playerID)) __result = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
        private static void GuildHover(PrivateArea __instance, ref string __result) =>
            __result = Guilds.WardHover(__instance, __result);
    }
}
