/*
 * Each frame for the local player, a press of the copy key while placing looks at the piece under
 * the camera, makes its prefab the selected build piece and turns the placement to match. The
 * piece is found by prefab name in the player's current build table, so only pieces that tool
 * builds are copied. With free building on, the table may first be refreshed so that a piece not
 * yet available can still be chosen. Any exception in the frame's work turns the feature off until
 * restart, and the time spent is always recorded.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Copying a piece in the world into the thing being placed.
    ///
    /// This costs nothing, so it has to stay behind the server owner's switch - anyone else with a
    /// client can turn their own off and the only thing they break is themselves.
    /// </summary>
    [HarmonyPatch]
    internal static class HammerCopy
    {
        internal static Synced<bool> Enabled;
        /// <summary>
        /// A main key of None disables copying without touching the synced switch.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> Key;

        /// <summary>
        /// The layer mask is built lazily on first use, and 0 means it has not been built yet.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// Once set, stays set for the rest of the session.
        /// </summary>
        private static bool _broken;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CopyTick(Player __instance)
        {
            // The finally block adds the elapsed time even when the method returns early or
            // throws.
            long started = Timing.Begin();
            try
            {
                if (_broken || __instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                try { Tick(__instance); }
                catch (Exception ex)
                {
                    _broken = true;
                    Plugin.Log.LogError("Copy piece with the hammer tripped up and is off until the game restarts. " + ex);
                }
            }
            finally
            {
                Timing.Add(CopyTickTiming, started);
            }
        }

        private static void Tick(Player player)
        {
            // The key is read first, so the other checks run only on the frame the shortcut goes
            // down.
            if (Key == null || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value))
            {
                return;
            }
            // Copying only works in place mode and not while a blueprint is being placed.
            if (Enabled == null || !Enabled.Value || player.IsDead() || !((Character)player).InPlaceMode()
                || Blueprints.Placing)
            {
                return;
            }
            // Open menus, the console, chat focus or the piece selector all block copying, so that
            // typing does not trigger it.
            if (Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || Hud.IsPieceSelectionVisible())
            {
                return;
            }
            Copy(player);
        }

        private static string Local(string text) =>
            Localization.instance != null ? Localization.instance.Localize(text) : text;

        /// <summary>The buildable the point being looked at is made of, nothing anywhere near behind it.</summary>
        private static Piece Aimed(Player player)
        {
            if (GameCamera.instance == null)
            {
                return null;
            }
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle");
            }
            Transform camera = GameCamera.instance.transform;
            // Casts up to 50 m from the camera, then rejects hits beyond the player's own placing
            // reach from the eyes, so copying never reaches farther than building does.
            if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, _mask))
            {
                return null;
            }
            if (Vector3.Distance(hit.point, ((Character)player).GetEyePoint()) > player.m_maxPlaceDistance)
            {
                return null;
            }
            // Hitting a child collider still finds the piece on its parent. Terrain or other
            // non-pieces give null.
            return hit.collider.GetComponentInParent<Piece>();
        }

        private static void Copy(Player player)
        {
            // Every private member accessor must be available, or copying quietly does nothing.
            if (Table == null || Known == null || Turns == null || TurnSize == null || RebuildGhost == null)
            {
                return;
            }
            Piece aimed = Aimed(player);
            if (aimed == null)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_nothing"));
                return;
            }
            PieceTable table = Table(player);
            string prefabName = Utils.GetPrefabName(aimed.gameObject);
            string thisName = Local(aimed.m_name);
            Piece target = null;
            if (table != null)
            {
                // Matches by prefab name against the current tool's table. A piece built by
                // another tool is not found there, and a null table gives no match.
                foreach (GameObject g in table.m_pieces)
                {
                    if (g != null && g.name == prefabName)
                    {
                        target = g.GetComponent<Piece>();
                        break;
                    }
                }
            }
            // Repair and remove entries are not real pieces, so they are refused like a piece the
            // tool does not build.
            if (target == null || target.m_repairPiece || target.m_removePiece)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_other_tool", thisName));
                return;
            }

            // Fails when the piece is not among those currently available, for example because its
            // recipe is unknown.
            if (!table.GetPieceIndex(target, out Vector2Int index, out Piece.PieceCategory category))
            {
                if (Plugin.FreeBuilding == null || !Plugin.FreeBuilding.Value)
                {
                    ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_unknown", thisName));
                    return;
                }
                // Recomputes availability with free building on and then retries. Category,
                // selection and ghost are then set by hand, because the piece was absent from the
                // earlier list.
                table.UpdateAvailable(Known(player), player, false, true);
                if (!table.GetPieceIndex(target, out index, out category))
                {
                    ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("blueprints_copy_unknown", thisName));
                    return;
                }
                table.SetCategory(category);
                table.SetSelected(index);
                RebuildGhost(player);
            }
            else
            {
                player.SetSelectedPiece(target);
            }

            // Converts the aimed yaw into the game's rotation steps. For a yaw of 135° and a step
            // of 22.5°, the rotation is 6. The minimum of 1° guards against a zero or tiny step
            // size.
            float step = Mathf.Max(1f, TurnSize(player));
            Turns(player) = Mathf.RoundToInt(aimed.transform.rotation.eulerAngles.y / step);
            PieceTilt.Adopt(aimed.transform.rotation);
            ((Character)player).Message(MessageHud.MessageType.TopLeft, Loc.T("blueprints_copy_done", thisName));
        }

        private static readonly AccessTools.FieldRef<Player, PieceTable> Table =
            SafeAccess.FieldRef<Player, PieceTable>("m_buildPieces");
        private static readonly AccessTools.FieldRef<Player, System.Collections.Generic.HashSet<string>> Known =
            SafeAccess.FieldRef<Player, System.Collections.Generic.HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, int> Turns =
            SafeAccess.FieldRef<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, float> TurnSize =
            SafeAccess.FieldRef<Player, float>("m_placeRotationDegrees");
        private static readonly Action<Player> RebuildGhost =
            SafeAccess.Call<Action<Player>>(typeof(Player), "SetupPlacementGhost");
        /// <summary>
        /// Names the timing bucket that CopyTick adds to.
        /// </summary>
        private static readonly int CopyTickTiming = Timing.Part("Hammer copy after Player.Update");
    }
}
