using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class CompanionBarracks
    {
        internal const string PrefabName = "MP_CompanionBarracks";

        // The game's piece the barracks is built from.
        private const string BasePiece = "wood_wall_half";

        /// <summary>"Companions need a barracks".</summary>
        internal static Synced<bool> Needed;

        /// <summary>"Companions per barracks".</summary>
        internal static Synced<int> PerHouse;

        internal static bool NeedsHouse => Needed != null && Needed.Value;

        /// <summary>The way a barracks faces, from its yaw in degrees as sent with an order; straight ahead when none is given.</summary>
        public static Quaternion Facing(string arg)
        {
            return float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float yaw)
                ? Quaternion.Euler(0f, yaw, 0f) : Quaternion.identity;
        }

        /// <summary>The barracks piece in the hammer, while companions are on: using it opens the barracks window.</summary>
        public static void Register()
        {
            GameObject house = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePiece);
            if (house == null || house.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + BasePiece + "'; the companion barracks will be unavailable.");
                return;
            }
            house.AddComponent<CompanionBarracksPiece>();
            CustomPiece piece = new CustomPiece(house, false, new PieceConfig
            {
                Name = Loc.Token("barr_piece_name"),
                Description = Loc.Token("barr_piece_desc"),
                Icon = Art.Sprite(PrefabName),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                },
            });
            Features.TrackWithCompanions(piece);
            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the companion barracks.");
            }
        }

        /// <summary>A spot on the ground 2 m before the barracks, the way it faces.</summary>
        public static Vector3 SpotNear(Vector3 at, Quaternion facing)
        {
            return Companion.SafeGround(at + facing * Vector3.forward * 2f);
        }

        /// <summary>The barracks a player built, by the player's id.</summary>
        internal static int HousesOf(long creator)
        {
            int houses = 0;
            foreach (ZDO zdo in All(PrefabName))
            {
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == creator) houses++;
            }
            return houses;
        }

        /// <summary>With "Companions need a barracks", whether the player's barracks have room for one more companion.</summary>
        internal static bool Room(Player owner)
        {
            if (!NeedsHouse || owner == null) return true;
            int owned = 0;
            foreach (ZDO zdo in All(Companion.PrefabName))
            {
                if (zdo.GetString("MP_Owner", "") == owner.GetPlayerName() && !zdo.GetBool("MP_Dismissed", false)) owned++;
            }
            return owned < HousesOf(owner.GetPlayerID()) * (PerHouse != null ? PerHouse.Value : 1);
        }

        private static List<ZDO> All(string prefab)
        {
            List<ZDO> found = new List<ZDO>();
            if (ZDOMan.instance == null) return found;
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) { }
            return found;
        }
    }
}
