using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class Features
    {
        /// <summary>
        /// A new hammer piece with blank placeholder art: a box of the size standing on its base, of the material, named
        /// by "token_name" and "token_desc", for the cost at the station. It is in the hammer exactly while on() holds;
        /// null when a piece of the name exists already.
        /// </summary>
        internal static GameObject AddBlank(string name, Vector3 size, WearNTear.MaterialType material, string token,
            string category, string station, Func<bool> on, params (string item, int amount)[] cost)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null) return null;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name);
            prefab.layer = LayerMask.NameToLayer("piece");
            BoxCollider box = prefab.GetComponent<BoxCollider>();
            box.size = size;
            box.center = Vector3.up * (size.y / 2f);
            prefab.AddComponent<Piece>();
            prefab.AddComponent<WearNTear>().m_materialType = material;
            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(token + "_name"),
                Description = Loc.Token(token + "_desc"),
                Icon = Art.Sprite(name),
                PieceTable = PieceTables.Hammer,
                Category = category,
                CraftingStation = station,
                Requirements = cost.Select(c => new RequirementConfig { Item = c.item, Amount = c.amount, Recover = true }).ToArray(),
            });
            Track(piece, on);
            PieceManager.Instance.AddPiece(piece);
            return prefab;
        }
    }
}
