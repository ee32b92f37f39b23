// Stand-in for Jotunn's Jotunn.Managers.PieceManager: custom pieces go into their tool's piece table (with the
// cost and station of their config) once the game's prefabs exist; OnPiecesRegistered follows.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => CustomRegistry.Instance(ref _instance, m => m.RegisterAll);

        public static event Action OnPiecesRegistered;

        /// <summary>Adds a custom piece; false when it has no Piece or one of that name was added before.</summary>
        public bool AddPiece(CustomPiece piece) =>
            CustomRegistry.Add(_pieces, piece, piece?.Piece != null, p => p.PiecePrefab.name, Register, () => OnPiecesRegistered?.Invoke());

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab.name == name);

        private void RegisterAll()
        {
            foreach (CustomPiece piece in _pieces) Register(piece);
            OnPiecesRegistered?.Invoke();
        }

        private static void Register(CustomPiece custom)
        {
            PrefabManager.Register(custom.PiecePrefab);
            Piece piece = custom.Piece;
            if (custom.Config.Requirements != null)
                piece.m_resources = CustomRegistry.Resources(custom.Config.Requirements);
            CustomRegistry.SetStation(ref piece.m_craftingStation, custom.Config.CraftingStation);
            if (!string.IsNullOrEmpty(custom.Config.Category) && Enum.TryParse(custom.Config.Category, out Piece.PieceCategory category))
                piece.m_category = category;
            PieceTable table = FindTable(custom.PieceTable);
            if (table != null && !table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
        }

        /// <summary>The piece table of that name, found on the tools of ObjectDB.</summary>
        private static PieceTable FindTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && table.name == name) return table;
            }
            return null;
        }
    }
}
