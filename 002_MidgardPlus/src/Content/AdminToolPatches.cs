using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Console and godmode hooks for the admin tools: cheats for a remote admin, the mod's own
    /// console commands, and the extras a local player in godmode gets.
    /// </summary>
    [HarmonyPatch]
    internal static class AdminToolPatches
    {
        /// <summary>
        /// Turns cheats on for a remote admin when the admin tools allow it.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.IsCheatsEnabled))]
        [HarmonyPostfix]
        private static void RemoteAdminCheats(ref bool __result)
        {
            // Only a false result is lifted; a true result from the game or another patch is never
            // turned off.
            if (!__result && AdminTools.CheatsForRemoteAdmin()) { __result = true; }
        }

        /// <summary>
        /// Commands are handed to the admin tools first; the game's own handling runs only when they
        /// let it.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool OurCommands(Terminal __instance, string text)
        {
            // Returning false skips the game's TryRunCommand and any prefix that runs after this
            // one; VeryHigh priority puts this ahead of most other prefixes.
            return AdminTools.FromTerminal(__instance, text);
        }

        /// <summary>
        /// Added once the game's own commands are there, so ours sit alongside them.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void AddCommands()
        {
            // A failure here is logged and swallowed, so the terminal still finishes initialising.
            try { AdminTools.RegisterConsole(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not add the admin console commands: " + ex.Message);
            }
        }

        // The extras apply only to the local player in godmode, with the switch on and the admin panel available.
        private static bool Extras(Character who)
        {
            // The checks short-circuit in order, so with the config entry not yet bound the extras
            // stay off.
            return who != null && who == Player.m_localPlayer
                && Plugin.GodModeExtras != null && Plugin.GodModeExtras.Value
                && who.InGodMode() && AdminPanel.AdminAvailable;
        }

        /// <summary>
        /// Returning false skips the game's UseStamina, so no stamina is drawn while the extras
        /// apply.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina), typeof(float))]
        [HarmonyPrefix]
        private static bool NoStaminaInGod(Player __instance) { return !Extras(__instance); }

        /// <summary>
        /// Returning false skips the game's UseEitr, so no eitr is drawn while the extras apply.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UseEitr), typeof(float))]
        [HarmonyPrefix]
        private static bool NoEitrInGod(Player __instance) { return !Extras(__instance); }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        [HarmonyPrefix]
        private static bool NoStaggerInGod(Character __instance, ref bool __result)
        {
            // Outside the extras the game's own stagger handling runs unchanged.
            if (!Extras(__instance)) { return true; }
            // With the original skipped, the result is set to false so callers see that no stagger
            // was added.
            __result = false;
            return false;
        }
    }
}
