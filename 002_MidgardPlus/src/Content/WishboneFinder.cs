/*
 * Once a second, while finds are on and the wishbone is worn, scans every loaded rock near the
 * local player and adds to Known each one that OrePins.Marks accepts. Known only grows, apart from
 * destroyed rocks, which are dropped on each scan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The ore rocks the wishbone has found: while "Wishbone finds" is on and the local player wears the wishbone,
    /// each rock within "Wishbone reach" that gives ore (OrePins.Marks) becomes known. Ore pins marks them.
    /// </summary>
    internal static partial class WishboneFinder
    {
        internal static Synced<bool> Finds;
        /// <summary>
        /// A null Reach falls back to 50 metres, and a null Finds keeps the scan off.
        /// </summary>
        internal static Synced<float> Reach;

        public static List<Component> Known = new List<Component>();

        private const string Wishbone = "Wishbone";
        private static float _next;

        public static void Tick()
        {
            // _next starts at 0, so the first call scans, and later calls scan at most once per
            // second of game time.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Destroyed rocks compare equal to null in Unity, so this drops them even while
            // finding is off.
            Known.RemoveAll(rock => rock == null);
            Player player = Player.m_localPlayer;
            if (Finds == null || !Finds.Value || player == null || !Wears(player)) return;
            float reach = Reach != null ? Reach.Value : 50f;
            foreach (Component rock in Rocks())
            {
                ZNetView view = rock.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Known.Contains(rock)) continue;
                if (Vector3.Distance(rock.transform.position, player.transform.position) <= reach && OrePins.Marks(rock)) Known.Add(rock);
            }
        }

        private static bool Wears(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_dropPrefab != null && item.m_dropPrefab.name == Wishbone) return true;
            return false;
        }

        private static IEnumerable<Component> Rocks()
        {
            foreach (MineRock5 rock in Object.FindObjectsOfType<MineRock5>()) yield return rock;
            foreach (MineRock rock in Object.FindObjectsOfType<MineRock>()) yield return rock;
            foreach (DropOnDestroyed rock in Object.FindObjectsOfType<DropOnDestroyed>()) yield return rock;
            foreach (Destructible rock in Object.FindObjectsOfType<Destructible>()) yield return rock;
        }
    }
}
