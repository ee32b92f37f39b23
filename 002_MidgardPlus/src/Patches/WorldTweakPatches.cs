using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Patches
{
    /// <summary>The world-side behaviours behind the settings.</summary>
    [HarmonyPatch]
    internal static class WorldTweakPatches
    {
        // ---------------------------------------------------------------------------------
        // Crops need room to grow.
        //
        // After the game's own placement checks, a plant ghost the game accepts is refused
        // when the ground within its grow radius is not free.
        // ---------------------------------------------------------------------------------

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        /// <summary>
        /// Shared argument array for SetPlacementGhostValid(false), so each frame that refuses a
        /// ghost allocates nothing.
        /// </summary>
        private static readonly object[] Invalid = { false };
        /// <summary>
        /// Fixed buffers: overlaps past 64 colliders are ignored, so a very crowded spot can pass
        /// on colliders never looked at.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        private static readonly Collider[] Close = new Collider[64];
        private static int _spaceMask;

        // When scenery is tolerated, it still blocks the spot if it reaches within this
        // distance of the plant (or within the grow radius, if that is smaller).
        private const float TrunkRoom = 0.5f;

        // True while Player.RemovePiece runs (RemovalStarts / RemovalEnds).
        private static bool _removing;

        [HarmonyPostfix, HarmonyPriority(Priority.Low),
         HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void CropsNeedRoom(Player __instance)
        {
            if (Plugin.CropsNeedRoom == null || !Plugin.CropsNeedRoom.Value) return;
            // Only the local player's ghost is judged; other players' placement state is left
            // alone.
            if (Ghost == null || Status == null || __instance != Player.m_localPlayer) return;

            GameObject ghost = Ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;
            // Only a spot the game already accepted is narrowed, so the game's own refusal message
            // is kept.
            if (Status(__instance) != Player.PlacementStatus.Valid) return;

            Plant plant = ghost.GetComponent<Plant>();
            if (plant == null || HasRoom(plant, ghost.transform.position)) return;

            // Both the status and the ghost colour must change, or the ghost shows valid while
            // placement is refused.
            Status(__instance) = Player.PlacementStatus.MoreSpace;
            SetValid?.Invoke(__instance, Invalid);
        }

        /// <summary>True when nothing but unhealthy plants stands within the plant's grow
        /// radius (scenery outside the trunk room is tolerated when asked), and no vine
        /// within its vine radius.</summary>
        internal static bool HasRoom(Plant plant, Vector3 at)
        {
            return HasRoom(plant, at, null, false);
        }

        internal static bool HasRoom(Plant plant, Vector3 at, Transform ignore)
        {
            return HasRoom(plant, at, ignore, false);
        }

        internal static bool HasRoom(Plant plant, Vector3 at, Transform ignore, bool tolerateScenery)
        {
            // The mask is built on first use, since the layer lookups need Unity's layers to be
            // loaded.
            if (_spaceMask == 0)
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

            // A grow radius of 0.3 gives a trunk room of 0.3; one of 2 gives 0.5.
            float trunkRoom = Mathf.Min(plant.m_growRadius, TrunkRoom);
            // -1 means the trunk-room overlap has not run yet; it runs at most once per call, and
            // only when scenery is met.
            int scenery = -1;
            int count = Physics.OverlapSphereNonAlloc(at, plant.m_growRadius, Hits, _spaceMask);
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i];
                if (c == null) continue;
                // The plant's own colliders (the ghost itself) never count against it.
                if (c.transform.IsChildOf(plant.transform)) continue;
                if (ignore != null && c.transform.IsChildOf(ignore)) continue;

                Plant other = c.GetComponent<Plant>();
                // Wilted or otherwise unhealthy plants do not hold their ground.
                if (other != null && other.GetStatus() != Plant.Status.Healthy) continue;

                if (tolerateScenery && other == null && IsScenery(c))
                {
                    // Scenery only blocks when it also reaches into the trunk room.
                    if (scenery < 0) scenery = Physics.OverlapSphereNonAlloc(at, trunkRoom, Close, _spaceMask);
                    // The Close overlap used trunkRoom, which never exceeds the grow radius, so
                    // scenery found there is also in Hits.
                    if (!Listed(c, scenery)) continue;
                }
                // Anything else left in the grow radius, healthy plants included, blocks the spot.
                return false;
            }

            // Any vine within the vine radius blocks the spot.
            if (plant.m_growRadiusVines > 0f)
            {
                // Reuses Hits, which is safe because the first loop has finished with it.
                count = Physics.OverlapSphereNonAlloc(at, plant.m_growRadiusVines, Hits, _spaceMask);
                for (int i = 0; i < count; i++)
                {
                    if (Hits[i] == null) continue;
                    if (Hits[i].transform.IsChildOf(plant.transform)) continue;
                    if (ignore != null && Hits[i].transform.IsChildOf(ignore)) continue;
                    if (Hits[i].GetComponentInParent<Vine>() != null) return false;
                }
            }

            return true;
        }

        /// <summary>A collider that belongs to no piece, plant, tree or character.</summary>
        private static bool IsScenery(Collider hit)
        {
            if (hit == null) return false;
            return hit.GetComponentInParent<Piece>() == null
                && hit.GetComponentInParent<Plant>() == null
                && hit.GetComponentInParent<TreeBase>() == null
                && hit.GetComponentInParent<Character>() == null;
        }

        private static bool Listed(Collider hit, int count)
        {
            for (int i = 0; i < count; i++)
                if (Close[i] == hit) return true;
            return false;
        }

        private static bool IsVehicle(Piece piece)
        {
            return piece != null
                && (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null);
        }

        // ---------------------------------------------------------------------------------
        // Hammer removal of ships and carts.
        // ---------------------------------------------------------------------------------

        /// <summary>Lets a ship or a cart be removed with the hammer when the setting is on.</summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void ShipsAndCartsComeApart(Piece __instance)
        {
            if (Plugin.HammerRemovesShipsAndCarts != null && Plugin.HammerRemovesShipsAndCarts.Value
                && IsVehicle(__instance))
                __instance.m_canBeRemoved = true;
        }

        /// <summary>Marks that Player.RemovePiece is running.</summary>
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        private static void RemovalStarts()
        {
            // Lets the CheckCanRemovePiece prefix tell a real removal from other calls such as
            // hover checks.
            _removing = true;
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyFinalizer]
        private static void RemovalEnds()
        {
            // A finalizer rather than a postfix, so the flag is cleared even when RemovePiece
            // throws.
            _removing = false;
        }

        /// <summary>Outside a removal a ship or a cart passes the check. During one, a vehicle
        /// with cargo aboard is refused unless cargo is allowed and would survive the drop.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyPrefix]
        private static bool NoWorkbenchForShipsAndCarts(Piece piece, ref bool __result)
        {
            if (Plugin.HammerRemovesShipsAndCarts == null || !Plugin.HammerRemovesShipsAndCarts.Value
                || !IsVehicle(piece)) return true;

            if (!_removing)
            {
                // Outside a removal the check always passes for vehicles, skipping the game's own
                // check.
                __result = true;
                return false;
            }

            int filled, crates;
            bool surviving = CargoSurvivesRemoval(piece, out filled, out crates);
            if (filled > 0)
                Plugin.Log.LogInfo("Hammer removal of " + piece.name + ": " + filled
                    + " filled slots, " + crates + " cargo crates would be dropped, cargo aboard allowed "
                    + VehicleCargoAllowed + ", cargo path safe " + surviving + ".");

            if (filled > 0)
            {
                if (!VehicleCargoAllowed || !surviving)
                {
                    string name = Localization.instance != null
                        ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center, Loc.T(surviving
                            ? "newest_empty_first" : "newest_cargo_unsafe", name));
                    // Called on every refusal, before the result is set to false.
                    BuildPatches.RefuseRemoval();
                    __result = false;
                    return false;
                }
            }

            // An empty vehicle, or one whose cargo will all come out in crates, is allowed without
            // the game's own check.
            __result = true;
            return false;
        }

        /// <summary>Whether a ship or a cart may be removed with cargo aboard.</summary>
        private static bool VehicleCargoAllowed
        {
            get { return Plugin.VehiclesComeApartWithCargo != null && Plugin.VehiclesComeApartWithCargo.Value; }
        }

        /// <summary>Counts the items aboard and the crates they would drop in, and tells
        /// whether every hold's cargo would come out in a crate.</summary>
        private static bool CargoSurvivesRemoval(Piece piece, out int filled, out int crates)
        {
            filled = 0;
            crates = 0;
            if (piece == null) return false;

            WearNTear hull = piece.GetComponent<WearNTear>();
            Container[] holds = piece.GetComponentsInChildren<Container>(true);
            // An empty array still counts as surviving; only a null result is treated as unsafe.
            if (holds == null) return false;

            bool surviving = true;
            foreach (Container hold in holds)
            {
                // A hold that cannot be inspected makes the whole removal count as unsafe.
                if (hold == null) { surviving = false; continue; }
                Inventory inv = hold.GetInventory();
                if (inv == null) { surviving = false; continue; }
                int n = inv.NrOfItems();
                // Empty holds need no crate and cannot make removal unsafe.
                if (n <= 0) continue;

                filled += n;
                int room = CrateRoom(hold, hull);
                // Items in a hold with no usable crate would be lost, so the cargo does not
                // survive.
                if (room <= 0) { surviving = false; continue; }
                // Ceiling division: 13 items with 8 slots per crate need 2 crates.
                crates += (n + room - 1) / room;
            }
            return surviving;
        }

        /// <summary>The slots of the hold's destroyed-loot crate, or 0 when the hold does not
        /// belong to this hull or drops no crate.</summary>
        private static int CrateRoom(Container hold, WearNTear hull)
        {
            // Without an on-destroyed hook on the hull, nothing would drop the crates.
            if (hold == null || hull == null || hull.m_onDestroyed == null) return 0;

            ZNetView view = hold.m_rootObjectOverride;
            WearNTear holder = view != null ? view.GetComponent<WearNTear>() : hold.GetComponent<WearNTear>();
            // A hold whose root is another WearNTear (a separate piece) is not dropped by this
            // hull.
            if (holder == null || holder != hull) return 0;

            GameObject loot = hold.m_destroyedLootPrefab;
            if (loot == null) return 0;
            Container crate = loot.GetComponent<Container>();
            if (crate == null) return 0;

            int room = crate.m_width * crate.m_height;
            // Negative sizes are clamped to 0, so the caller treats them as no crate.
            return room <= 0 ? 0 : room;
        }

        // ---------------------------------------------------------------------------------
        // Items float.
        // ---------------------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void EverythingFloats(ItemDrop __instance)
        {
            MidgardPlus.Content.FloatRules.Apply(__instance);
        }

        /// <summary>
        /// Skips Floating's update when it has no network view, no ZDO, or no collider.
        /// </summary>
        [HarmonyPatch(typeof(Floating), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool FloatingNeedsView(Floating __instance)
        {
            // Returning false skips the original update for this frame; it is not an error.
            if (__instance == null) return false;
            ZNetView view = FloatingView != null ? FloatingView(__instance) : null;
            if (view == null || view.GetZDO() == null) return false;
            // When the collider field could not be bound, the update still runs instead of always
            // being skipped.
            return FloatingCollider == null || FloatingCollider(__instance) != null;
        }

        private static readonly AccessTools.FieldRef<Floating, ZNetView> FloatingView =
            SafeAccess.FieldRef<Floating, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Floating, Collider> FloatingCollider =
            SafeAccess.FieldRef<Floating, Collider>("m_collider");

        // ---------------------------------------------------------------------------------
        // Container sizes come from the settings. The work is Content.ContainerSizes.
        // ---------------------------------------------------------------------------------

        /// <summary>Runs first among the prefixes on Container.Awake.</summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void ChestSize(Container __instance)
        {
            MidgardPlus.Content.ContainerSizes.Apply(__instance);
        }

        /// <summary>
        /// On a piece a player placed, pickables that never respawn are removed, and
        /// respawning ones start picked when the piece is placed.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void LoadedPickableStaysUnfarmable(Piece __instance)
        {
            // On load no respawning pickable is touched; it keeps its saved picked state.
            Unfarmable(__instance, false);
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        private static void PlacedPickableStartsPicked(Piece __instance)
        {
            // SetCreator marks the piece as player-placed, so this is the first point where
            // placement is known.
            Unfarmable(__instance, true);
        }

        /// <summary>True when this pickable should never be harvestable: it is missing, it is
        /// one of the plans, or the setting is on and it is a pickable that never respawns on
        /// a piece a player placed.</summary>
        internal static bool NeverGives(Pickable pickable)
        {
            if (pickable == null) return true;
            if (MidgardPlus.Content.Plans.IsPlan(pickable)) return true;
            if (Plugin.PlacedPickablesNotFarmable == null || !Plugin.PlacedPickablesNotFarmable.Value)
                return false;
            // Respawning pickables can still be harvested; only their first harvest is removed, by
            // starting picked.
            if (pickable.m_respawnTimeMinutes > 0f) return false;

            Piece piece = pickable.GetComponent<Piece>();
            // The pickable may sit on a child of the piece rather than on the piece itself.
            if (piece == null) piece = pickable.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        private static void Unfarmable(Piece piece, bool justPlaced)
        {
            if (Plugin.PlacedPickablesNotFarmable == null || !Plugin.PlacedPickablesNotFarmable.Value) return;
            // Pieces placed by the world keep their pickables.
            if (piece == null || !piece.IsPlacedByPlayer()) return;

            foreach (Pickable pickable in piece.GetComponentsInChildren<Pickable>(true))
            {
                if (pickable.m_respawnTimeMinutes <= 0f)
                {
                    // Destroys only the Pickable component; the piece and its object stay.
                    Object.Destroy(pickable);
                }
                else if (justPlaced && !pickable.GetPicked())
                {
                    // Only on placement, so a loaded piece that has regrown is not reset to
                    // picked.
                    pickable.SetPicked(true);
                }
            }
        }
    }
}
