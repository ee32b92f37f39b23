namespace MidgardPlus.Content
{
    /// <summary>Reads of the game's state that several features share.</summary>
    internal static partial class GameAccess
    {
        /// <summary>Whether the hit was dealt by this player (the local one, as the callers pass it).</summary>
        public static bool ByLocal(HitData hit, Player player)
        {
            return hit != null && player != null && !hit.m_attacker.IsNone() && hit.m_attacker == player.GetZDOID();
        }
    }
}
