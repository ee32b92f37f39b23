using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Waterproofing keeps buildings from taking rain damage. Two ways to get it:
    /// set "Buildings decay in rain" to No for everything, or pay tar or resin
    /// to waterproof the piece you are looking at (waterproof key, hammer in hand).
    /// </summary>
    internal static class Waterproofing
    {
        internal const string ZdoKey = "MP_Waterproof";
        internal const string RpcName = "MP_Waterproof";
        internal static Synced<string> RainSpares;
        // What sits in a heat area counts as near a fire and keeps its wear.
        internal static Synced<bool> FiresKeepRainOff;
        private static string _sparesText;
        // Wood which stands in the water or just above it keeps its wear.
        internal static Synced<bool> DryDocks;

        internal const float Waterline = 0.5f;

        internal static bool Enabled() => Plugin.WaterproofEnabled != null && Plugin.WaterproofEnabled.Value;

        internal static bool IsWaterproof(ZNetView view)
            => view != null && view.IsValid() && view.GetZDO() is ZDO zdo && zdo.GetBool(ZdoKey, false);

        private sealed class Credit { public float Value; }
        private static readonly ConditionalWeakTable<WearNTear, Credit> Credits
            = new ConditionalWeakTable<WearNTear, Credit>();

        // Returns true when the rain wear on this piece is held back this time.
        internal static bool HoldRain(WearNTear wear, float time, float rainTimer)
        {
            // With the option off no building decays in rain.
            if (Plugin.BuildingsDecayInRain != null && !Plugin.BuildingsDecayInRain.Value) return true;

            // Only past sixty seconds of rain, only on a wet piece above half health,
            // and only for the copy which owns the building.
            if (rainTimer == 0f || time - rainTimer <= 60f) return false;
            var view = wear.GetComponent<ZNetView>();
            // Only the owner decides, so two clients never both apply or hold back wear on one
            // piece.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            // Pieces at or below half health always take the rain wear, whatever spares them
            // otherwise. The same half is reused as the waterfront distance.
            if (!wear.IsWet() || wear.GetHealthPercentage() <= Waterline) return false;

            if (Enabled() && IsWaterproof(view)) return true;
            if (Spared(wear)) return true;
            if (StandsInWater(wear)) return true;
            if (BuildGuard.SparesWetWear(wear)) return true;

            // Otherwise the building keeps taking rain at the configured share of the pace.
            float share = Plugin.RainWearMultiplier == null ? 1f : Mathf.Clamp01(Plugin.RainWearMultiplier.Value);
            // At full share the credit is never touched, and at zero share nothing passes, so both
            // ends skip the table.
            if (share >= 1f) return false;
            if (share <= 0f) return true;
            // Credit is kept per piece in a weak table, so it goes away with the piece and is
            // never saved. Each held-back check adds the share, and a tick of wear passes whenever
            // the total reaches one. With a share of 0.25, one check in four lets the wear
            // through.
            var credit = Credits.GetOrCreateValue(wear);
            credit.Value += share;
            if (credit.Value >= 1f)
            {
                // Subtracting one instead of resetting to zero carries the remainder forward, so a
                // share such as 0.3 averages out right over many checks.
                credit.Value -= 1f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// What keeps its wear: the things named, the things made of the
        /// materials named, and the things standing in a heat area.
        /// </summary>
        private static readonly HashSet<string> SparedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<WearNTear.MaterialType> SparedMaterials = new HashSet<WearNTear.MaterialType>();

        private static void ReadSpares()
        {
            string text = RainSpares == null ? "" : (RainSpares.Value ?? "");
            // The lists are rebuilt only when the synced text changes, so the check can run on
            // every wear tick.
            if (text == _sparesText) return;
            _sparesText = text;
            SparedNames.Clear();
            SparedMaterials.Clear();
            foreach (var entry in BossGates.Entries(text))
            {
                // An entry read as a material is not also added as a name.
                if (MaterialSupport.TryMaterial(entry, out var type)) SparedMaterials.Add(type);
                else SparedNames.Add(entry.Trim());
            }
        }

        private static bool Spared(WearNTear wear)
        {
            ReadSpares();
            // The name test uses the prefab name, without any clone suffix, and ignores case.
            if (SparedMaterials.Count > 0 && SparedMaterials.Contains(wear.m_materialType)) return true;
            if (SparedNames.Count > 0 && SparedNames.Contains(Utils.GetPrefabName(wear.gameObject))) return true;
            if (FiresKeepRainOff != null && FiresKeepRainOff.Value
                && EffectArea.IsPointInsideArea(wear.transform.position, EffectArea.Type.Heat) != null) return true;
            return false;
        }

        // ---- Wood in water ------------------------------------------------
        //
        // A flat in a harbour, a jetty over water and a dock should not rot in
        // the rain. The lowest point of each piece is measured once, from its
        // colliders as they are when it is first checked.

        private sealed class Footing { public float Drop; }
        private static readonly ConditionalWeakTable<WearNTear, Footing> Footings
            = new ConditionalWeakTable<WearNTear, Footing>();

        internal static bool Wooden(WearNTear.MaterialType material)
            => material == WearNTear.MaterialType.Wood || material == WearNTear.MaterialType.HardWood
               || material == (WearNTear.MaterialType)8;

        /// <summary>
        /// A piece counts as waterfront when its underside is in the water or no
        /// more than half a metre above it.
        /// </summary>
        internal static bool AtTheWaterline(float bottom, float surface)
            => surface > bottom - Waterline;

        private static Footing FootingOf(WearNTear wear)
        {
            if (Footings.TryGetValue(wear, out var found)) return found;
            float pivot = wear.transform.position.y;
            float lowest = pivot;
            foreach (var collider in wear.GetComponentsInChildren<Collider>())
            {
                // Triggers and disabled colliders are left out, since they do not give the solid
                // underside.
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                lowest = Mathf.Min(lowest, collider.bounds.min.y);
            }
            // Drop is stored relative to the pivot, so a piece which is moved later keeps the same
            // depth below its pivot. Changes to its colliders after the first check are not seen.
            var footing = new Footing { Drop = pivot - lowest };
            Footings.Add(wear, footing);
            return footing;
        }

        private static bool StandsInWater(WearNTear wear)
        {
            if (DryDocks == null || !DryDocks.Value || !Wooden(wear.m_materialType)) return false;
            var position = wear.transform.position;
            // Example: pivot at 10.0 and a lowest collider at 8.2 give a drop of 1.8, so the
            // bottom is at 8.2. Water at 7.8 is above 8.2 - 0.5 = 7.7, which makes it waterfront.
            float bottom = position.y - FootingOf(wear).Drop;
            // The water at the underside or at the pivot, whichever is higher.
            float surface = Mathf.Max(
                Floating.GetLiquidLevel(new Vector3(position.x, bottom, position.z), 1f, LiquidType.Water),
                Floating.GetLiquidLevel(position, 1f, LiquidType.Water));
            // The test is strict: water exactly half a metre below the bottom does not count.
            if (!AtTheWaterline(bottom, surface)) return false;

            // The message is logged once per session, for the first piece spared this way.
            if (!_toldDryDock)
            {
                _toldDryDock = true;
                Plugin.Detail("Wood in water stays sound: spared '" + Utils.GetPrefabName(wear.gameObject)
                    + "' from wet wear. Its lowest point is at " + bottom.ToString("0.00")
                    + " and the water at " + surface.ToString("0.00")
                    + ", so it stands in the water or within " + Waterline.ToString("0.0") + " m of it.");
            }
            return true;
        }
        private static bool _toldDryDock;

        /// <summary>Registers the call which marks the piece waterproof on its owner.</summary>
        internal static void Register(WearNTear wear)
        {
            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // The mark is written by the owner alone, because only the owner's writes to the ZDO
            // should stick.
            view.Register(RpcName, (long _) =>
            {
                // The view is checked again, since the piece may have been removed or changed
                // owner between the call and its arrival.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // The option turned off since the hammer went down: nothing is kept.
                if (Enabled()) view.GetZDO().Set(ZdoKey, true);
            });
        }

        // ---- Paying for it ------------------------------------------------

        private static readonly string[] Materials = { "$item_tar", "$item_resin" };
        /// <summary>
        /// Starting at -10 makes sure the first hint always shows.
        /// </summary>
        private static float _hintAt = -10f;
        private static bool _toldFree;

        private static bool FromChests() => Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value;
        private static float ChestRange() => Plugin.ChestSearchRange == null ? 0f : Plugin.ChestSearchRange.Value;

        private static bool Pay(Player player, Inventory inventory, int cost)
        {
            if (inventory == null) return false;
            bool chests = FromChests();
            float range = ChestRange();
            var position = player.transform.position;

            // The first material of which the player and the chests nearby hold
            // enough is the material which goes. The inventory is taken from
            // first, the chests nearby make up the rest.
            string chosen = null;
            // The material is chosen by the combined count, then taken from the inventory first.
            // With a cost of 3, 1 tar held and 5 tar in chests, one comes from the inventory and
            // two from chests.
            int fromInventory, fromChests;
            foreach (var name in Materials)
            {
                int have = inventory.CountItems(name);
                int near = chests ? CraftReserve.Count(position, range, name) : 0;
                // Tar is checked before resin, so resin is only used when tar falls short.
                if (have + near >= cost) { chosen = name; break; }
            }
            if (chosen == null) return false;

            fromInventory = Mathf.Min(cost, inventory.CountItems(chosen));
            if (fromInventory > 0) inventory.RemoveItem(chosen, fromInventory);

            fromChests = cost - fromInventory;
            if (fromChests > 0)
            {
                int taken = CraftReserve.Take(position, range, chosen, fromChests);
                // A shortfall here is only logged. The payment still counts and the piece is
                // marked anyway.
                if (taken < fromChests)
                    Plugin.Log.LogWarning("Waterproofing needed " + fromChests + " " + chosen
                        + " from chests nearby but found only " + taken + ".");
            }
            return true;
        }

        private static void Hint(Player player, string key)
        {
            // Hints are held back for two seconds of unscaled time, so holding or repeating the
            // key does not flood the screen.
            if (Time.unscaledTime - _hintAt < 2f) return;
            _hintAt = Time.unscaledTime;
            player.Message(MessageHud.MessageType.Center, Loc.T(key));
        }

        /// <summary>Waterproofs the piece the player looks at when the waterproof key goes down.</summary>
        internal static void Tick()
        {
            if (Plugin.WaterproofKey == null) return;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy() || GameCamera.InFreeFly()) return;
            if (!Shortcuts.Down(Plugin.WaterproofKey.Value)) return;

            if (!Enabled()) { Hint(player, "rest_waterproof_off"); return; }
            if (!player.InPlaceMode()) { Hint(player, "rest_waterproof_hammer"); return; }

            var piece = player.GetHoveringPiece();
            var wear = piece == null ? null : piece.GetComponent<WearNTear>();
            var view = piece == null ? null : piece.GetComponent<ZNetView>();
            if (wear == null || view == null || !view.IsValid()) { Hint(player, "rest_waterproof_look"); return; }

            string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            if (IsWaterproof(view))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_already", name));
                return;
            }
            // Waterproofing is refused inside a ward the player has no access to, before anything
            // is paid.
            if (!PrivateArea.CheckAccess(piece.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_denied"));
                return;
            }

            // A negative cost is treated as zero. With no setting the cost is one.
            int cost = Mathf.Max(0, Plugin.WaterproofCost == null ? 1 : Plugin.WaterproofCost.Value);
            bool free = player.PlacementCostDisabled || (Plugin.FreeBuilding != null && Plugin.FreeBuilding.Value);
            // This note is logged only once, and only when a nonzero cost was waived.
            if (free && cost > 0 && !_toldFree)
            {
                _toldFree = true;
                Plugin.Detail("Waterproofing: building is free at the moment, so waterproofing a piece costs nothing either.");
            }
            var inventory = player.GetInventory();
            if (!free && cost > 0 && !Pay(player, inventory, cost))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_missing", cost));
                return;
            }

            // The call goes to whichever client owns the piece, and that client sets the mark.
            view.InvokeRPC(RpcName);
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_waterproof_done", name));
        }

        /// <summary>Second hover line on a waterproofed piece, null when it is not waterproofed.</summary>
        internal static string HoverLine(Player player)
        {
            if (!Enabled() || player == null) return null;
            var piece = player.GetHoveringPiece();
            if (piece == null || piece.GetComponent<WearNTear>() == null) return null;
            return IsWaterproof(piece.GetComponent<ZNetView>())
                ? Loc.T("rest_waterproof_hover")
                : null;
        }
    }
}
