using System;
using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// "Who can open a tombstone": anyone as in the game, the owner with their party and guild, or the owner alone;
    /// players in god mode always. "Tombstone lock minutes": after that long from the death anyone may open it (0
    /// keeps it locked while it stands), and its hover shows how long is left.
    /// </summary>
    internal static partial class TombLock
    {
        /// <summary>How long the lock on the grave has left: zero when open to anyone, MaxValue for as long as it stands.</summary>
        private static TimeSpan Left(TombStone tomb)
        {
            ZNetView view = tomb.GetComponent<ZNetView>();
            if (Who == null || Who.Value == "Anyone" || tomb.GetOwner() == 0L || view == null || !view.IsValid() || ZNet.instance == null) return TimeSpan.Zero;
            if (Minutes == null || Minutes.Value <= 0) return TimeSpan.MaxValue;
            TimeSpan left = TimeSpan.FromMinutes(Minutes.Value) - (ZNet.instance.GetTime() - new DateTime(view.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0L)));
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        /// <summary>Whether the player may open the grave now.</summary>
        private static bool MayOpen(TombStone tomb, Player player)
        {
            if (Left(tomb) == TimeSpan.Zero || player.InGodMode()) return true;
            long owner = tomb.GetOwner(), me = player.GetPlayerID();
            return owner == me || Who.Value == "Owner and group" && (Parties.Together(me, owner) || Guilds.InGuild(owner, Guilds.MyGuildId));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
        private static bool Locked(TombStone __instance, Humanoid character, ref bool __result)
        {
            if (!(character is Player player) || player != Player.m_localPlayer || MayOpen(__instance, player)) return true;
            player.Message(MessageHud.MessageType.Center, Loc.T(Who.Value == "Owner only" ? "tomb_owner_only" : "tomb_owner_group"));
            __result = false;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
        private static void TimeLeft(TombStone __instance, ref string __result)
        {
            TimeSpan left = Left(__instance);
            if (left != TimeSpan.Zero && left != TimeSpan.MaxValue) __result += "\n" + Loc.Plural("tomb_minutes_left", (long)Math.Ceiling(left.TotalMinutes));
        }
    }
}
