using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The tilt a piece is placed with: what its rotation holds beyond the turn about the upright, kept for the piece
    /// it was taken for and laid on the ghost (and so on the piece placed) while that piece stays selected.
    /// </summary>
    [HarmonyPatch]
    internal static partial class PieceTilt
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        /// <summary>The piece the tilt is for; another piece selected drops it.</summary>
        private static Piece _for;
        private static Quaternion _tilt = Quaternion.identity;

        /// <summary>
        /// The hammer copy adopts the aimed piece's whole rotation for the piece now selected: the copy sets its turn,
        /// and the rest of the rotation, its tilt, is kept here.
        /// </summary>
        public static void Adopt(Quaternion rotation)
        {
            Player player = Player.m_localPlayer;
            _for = player != null ? player.GetSelectedPiece() : null;
            _tilt = Quaternion.Inverse(Quaternion.Euler(0f, rotation.eulerAngles.y, 0f)) * rotation;
        }

        /// <summary>After the game has posed the ghost, and before the snap points and the grid move it.</summary>
        [HarmonyPostfix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void Tilt(Player __instance)
        {
            if (_for == null || __instance != Player.m_localPlayer || Ghost == null) return;
            if (__instance.GetSelectedPiece() != _for)
            {
                _for = null;
                return;
            }
            GameObject ghost = Ghost(__instance);
            if (ghost != null) ghost.transform.rotation = ghost.transform.rotation * _tilt;
        }
    }
}
