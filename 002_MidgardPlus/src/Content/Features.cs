using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>Pieces the mod adds that are there only while their setting is on: shown in or left out of their tool's table.</summary>
    internal static partial class Features
    {
        /// <summary>"Reinforced chest": the hammer offers the reinforced chest.</summary>
        internal static Synced<bool> ReinforcedChest;

        /// <summary>"Reset ground on the hoe": the hoe offers Reset ground.</summary>
        internal static Synced<bool> ResetGround;

        private static readonly List<KeyValuePair<CustomPiece, Func<bool>>> Tracked = new List<KeyValuePair<CustomPiece, Func<bool>>>();
        private static bool _following;

        public static void TrackChest(CustomPiece piece) => Track(piece, () => ReinforcedChest != null && ReinforcedChest.Value);
        /// <summary>The companion feeder: in the hammer while companions are on.</summary>
        public static void TrackFeeder(CustomPiece piece) => TrackWithCompanions(piece);

        /// <summary>A companions' piece, in the hammer while "Companions" is on.</summary>
        internal static void TrackWithCompanions(CustomPiece piece) => Track(piece, () => Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value);
        public static void TrackResetGround(CustomPiece piece) => Track(piece, () => ResetGround != null && ResetGround.Value);

        private static void Track(CustomPiece piece, Func<bool> on)
        {
            if (piece?.Piece == null) return;
            Tracked.Add(new KeyValuePair<CustomPiece, Func<bool>>(piece, on));
            if (!_following)
            {
                // Settings change in play, and the server's values arrive after the start.
                _following = true;
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
            }
            Apply();
        }

        /// <summary>Each tracked piece enabled exactly while its setting is on.</summary>
        internal static void Apply()
        {
            foreach (KeyValuePair<CustomPiece, Func<bool>> tracked in Tracked)
            {
                Piece piece = tracked.Key.Piece;
                if (piece != null) piece.m_enabled = tracked.Value();
            }
        }
    }
}
