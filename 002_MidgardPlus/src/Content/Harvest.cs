using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Bulk picking and replanting, on the two things Valheim makes you do one at a time.
    ///
    /// Bulk harvest, on your own deliberate alternate action, picks every ripe plant of the kind you hit
    /// (or everything ripe, if that is the chosen setting) and every beehive with honey in a bubble round
    /// it, by interacting with each as you would. Walking past a field picks nothing.
    ///
    /// Replant sows the plant's sapling on the spot the local player picked it from, paid from the
    /// grower's own seeds. Its key pauses and resumes it.
    /// </summary>
    internal static class Harvest
    {
        internal static Synced<bool> Bulk;
        internal static Synced<float> Radius;                   // the reach, as the server lets them have it
        internal static PlayerOption<string> Picks;
        internal static Synced<bool> Replant;
        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ReplantKey;

        /// <summary>The two things Picks can be set to.</summary>
        internal const string SameKind = "Same kind";
        internal const string Everything = "Everything ripe";

        /// <summary>How many more plants one press of the alternate action may take, whatever the reach.</summary>
        private const int MostPerPress = 300;

        private static int _mask;
        private static bool _busy;
        private static bool _replantPaused;                     // the key above toggles it

        private static readonly AccessTools.FieldRef<Pickable, bool> Picked =
            SafeAccess.FieldRef<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal =
            SafeAccess.FieldRef<Pickable, bool>("m_pickedLocal");
        private static readonly Func<Beehive, int> HoneyLevel =
            SafeAccess.Call<Func<Beehive, int>>(typeof(Beehive), "GetHoneyLevel");

        internal static bool BulkOn => Bulk != null && Bulk.Value;

        internal static bool ReplantOn => Replant != null && Replant.Value && !_replantPaused;

        /// <summary>Logged once, so the log is not filled on every press.</summary>
        private static bool _toldBulk;

        /// <summary>How far round a plant the pick reaches, in metres.</summary>
        internal static float Reach()
        {
            // The server reach is clamped to 1 to 20 m, or 5 m if it is unset, before the farming
            // bonus is added.
            return FarmingSkill.ReachBonus(Radius != null ? Mathf.Clamp(Radius.Value, 1f, 20f) : 5f);
        }

        /// <summary>The key that pauses and resumes replanting, read each frame as copying does.</summary>
        internal static void Tick(Player player)
        {
            if (player == null || ReplantKey == null || Replant == null || !Replant.Value || Ui.Busy()
                || KeyActions.Typing())
            {
                return;
            }
            BepInEx.Configuration.KeyboardShortcut shortcut = ReplantKey.Value;
            if (shortcut.MainKey == KeyCode.None || !Shortcuts.Down(shortcut))
            {
                return;
            }
            _replantPaused = !_replantPaused;
            ((Character)player).Message(MessageHud.MessageType.TopLeft,
                Loc.T(_replantPaused ? "plant_replant_paused" : "plant_replant_back"));
        }

        /// <summary>
        /// Runs just before the game interacts with what the alternate action hit, and does nothing
        /// unless the builder has asked for it and is not already in one of these calls.
        /// </summary>
        internal static void BeforeInteract(Player player, GameObject go, bool hold, bool alt)
        {
            // _busy keeps the interactions started inside Around from starting another bulk pick.
            if (!BulkOn || hold || !alt || _busy || go == null || player == null || player != Player.m_localPlayer
                || ((Character)player).InAttack() || ((Character)player).InDodge()
                || ((Character)player).InPlaceMode())
            {
                return;
            }
            Interactable hit = go.GetComponentInParent<Interactable>();
            Component first = hit as Pickable;
            if (first == null)
            {
                first = hit as Beehive;
            }
            // Hit a plant: every ripe plant of its kind in reach is taken. Hit a beehive: every
            // ripe one round it is taken.
            if (first == null || Plans.IsPlan(first))
            {
                return;
            }
            // Any value except Everything, compared case-insensitively, limits the pick to the
            // prefab of the thing hit.
            string onlyKind = Picks != null
                              && string.Equals(Picks.Value, Everything, StringComparison.OrdinalIgnoreCase)
                                  ? null
                                  : Utils.GetPrefabName(first.gameObject);

            _busy = true;
            try
            {
                // The thing hit is passed as skip because the game's own interaction picks it, so
                // it is not picked twice.
                int taken = Around(player, first.transform.position, Reach(), onlyKind, first);
                if (taken > 0 && !_toldBulk)
                {
                    _toldBulk = true;
                    Plugin.Log.LogInfo("Bulk harvest picked " + taken + " more around "
                                       + Utils.GetPrefabName(first.gameObject) + " within "
                                       + Reach().ToString("0.#") + " m.");
                }
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Picks every ripe plant and beehive within a sphere, as `picker` took them himself.
        /// The plant it was called round, `skip`, is left to the game.
        /// </summary>
        internal static int Around(Humanoid picker, Vector3 centre, float radius, string onlyKind,
            Component skip = null)
        {
            if (picker == null)
            {
                return 0;
            }
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
            }
            // The radius is clamped to 0.5 to 40 m. At most 512 colliders are seen and the extras
            // are ignored, so a very dense area may not be picked in full.
            int found = Physics.OverlapSphereNonAlloc(centre, Mathf.Clamp(radius, 0.5f, 40f), Found, _mask);
            Seen.Clear();
            if (skip != null)
            {
                // Seen holds instance IDs so a plant with several colliders is taken only once.
                Seen.Add(skip.gameObject.GetInstanceID());
            }
            int taken = 0;
            // The cap counts only successful picks, so unripe plants and empty hives do not use it
            // up.
            for (int i = 0; i < found && taken < MostPerPress; i++)
            {
                Collider hit = Found[i];
                if (hit == null)
                {
                    continue;
                }
                Pickable plant = hit.GetComponentInParent<Pickable>();
                // A plant takes priority, and a hive is looked for only when no Pickable is found
                // in the parents.
                Beehive hive = plant == null ? hit.GetComponentInParent<Beehive>() : null;
                Component first = plant != null ? (Component)plant : hive;
                if (first == null || !Seen.Add(first.gameObject.GetInstanceID()) || Plans.IsPlan(first))
                {
                    continue;
                }
                if (onlyKind != null && Utils.GetPrefabName(first.gameObject) != onlyKind)
                {
                    continue;
                }
                try
                {
                    if (plant != null)
                    {
                        if (!plant.CanBePicked())
                        {
                            continue;
                        }
                        plant.Interact(picker, false, false);
                        taken++;
                    }
                    else if (HoneyLevel != null && HoneyLevel(hive) > 0)
                    {
                        hive.Interact(picker, false, false);
                        taken++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one plant is logged and the loop moves on to the rest.
                    Plugin.Detail("Bulk harvest skipped " + first.gameObject.name + ": " + ex.Message);
                }
            }
            Seen.Clear();
            return taken;
        }

        private static readonly Collider[] Found = new Collider[512];
        private static readonly HashSet<int> Seen = new HashSet<int>();

        // ---- replant -------------------------------------------------------

        /// <summary>A pick the local player makes, noted before it goes.</summary>
        internal sealed class Replanting
        {
            public GameObject Sapling;                          // the plantable this re-sows
            public Vector3 Spot;
            public Quaternion Turn;
        }

        /// <summary>Notes where the plant stands and what to sow there, before the game picks it.</summary>
        internal static Replanting BeforePick(Pickable pickable, Humanoid character)
        {
            if (!ReplantOn || pickable == null || character == null || character != Player.m_localPlayer
                || Picked == null || PickedLocal == null)
            {
                return null;
            }
            // Only a plant not yet picked, that does not grow back and does not stay behind when picked.
            if (Picked(pickable) || PickedLocal(pickable) || pickable.m_respawnTimeMinutes > 0f
                || pickable.m_hideWhenPicked != null || Plans.IsPlan(pickable))
            {
                return null;
            }
            GameObject sapling = Planting.SaplingFor(pickable.gameObject);
            if (sapling == null)
            {
                return null;
            }
            return new Replanting
            {
                Sapling = sapling,
                Spot = pickable.transform.position,
                Turn = Quaternion.Euler(0f, pickable.transform.rotation.eulerAngles.y, 0f)
            };
        }

        /// <summary>Runs after the pick; sows the sapling if the local player did pick the plant.</summary>
        internal static void AfterPick(Pickable pickable, Replanting replanting)
        {
            // The pick flag is read again after the pick, so no replanting happens if the pick did
            // not go through for this player.
            if (replanting == null || pickable == null || PickedLocal == null || !PickedLocal(pickable))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Piece sapling = replanting.Sapling.GetComponent<Piece>();
            if (player == null || sapling == null)
            {
                return;
            }
            // The seed comes out of the grower's own inventory, like any other piece.
            if (!player.NoCostCheat() && !player.HaveRequirements(sapling, Player.RequirementMode.CanBuild))
            {
                // The missing-seed message is shown at most once every 3 seconds, which keeps a
                // bulk pick from flooding the screen.
                if (Time.time - _toldNoSeedsAt > 3f)
                {
                    _toldNoSeedsAt = Time.time;
                    string name = Localization.instance != null ? Localization.instance.Localize(sapling.m_name) : sapling.m_name;
                    ((Character)player).Message(MessageHud.MessageType.TopLeft, Loc.T("plant_replant_noseed", name));
                }
                return;
            }
            player.PlacePiece(sapling, replanting.Spot, replanting.Turn, false, false);
            if (!player.NoCostCheat())
            {
                // Nothing is consumed when the no-cost cheat is on or when the piece's free-build
                // global key is set.
                bool freeBuildKey = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(sapling.FreeBuildKey());
                if (!freeBuildKey)
                {
                    player.ConsumeResources(sapling.m_resources, 0);
                }
            }
            // Sowing raises the grower's farming skill.
            ((Character)player).RaiseSkill(Skills.SkillType.Farming, 1f);
        }

        /// <summary>
        /// Starts far in the past so the first missing-seed message shows at once.
        /// </summary>
        private static float _toldNoSeedsAt = -100f;
    }
}
