using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Whether a chest is open for anyone, on this machine or another: the chest this player has open is marked on its
    /// ZDO with this session, which takes the chest as the game does when it is opened, and the mark is taken off
    /// when it is closed. A mark counts while its session still holds the chest, so a player who left leaves none.
    /// </summary>
    internal static partial class SharedChests
    {
        /// <summary>The chest's ZDO: the session that has it open, or 0.</summary>
        private const string OpenKey = "MP_ChestOpenBy";

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");

        /// <summary>The chest this machine marked open, until it is closed.</summary>
        private static ZNetView _marked;

        /// <summary>Open for anyone: in this game's inventory window, or marked open by the session that holds it.</summary>
        public static bool InUseAnywhere(Container container)
        {
            if (container == null) return false;
            if (container.IsInUse()) return true;
            ZNetView view = container.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            long by = zdo != null ? zdo.GetLong(OpenKey, 0L) : 0L;
            return by != 0L && by != ZDOMan.GetSessionID() && zdo.GetOwner() == by;
        }

        /// <summary>Each frame: the mark follows the chest open in this game's inventory window.</summary>
        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            Container open = gui != null && InventoryGui.IsVisible() && Current != null ? Current(gui) : null;
            ZNetView view = open != null ? open.GetComponent<ZNetView>() : null;
            if (view != null && !view.IsValid()) view = null;
            if (view == _marked) return;
            if (_marked != null && _marked.IsValid() && _marked.IsOwner()) _marked.GetZDO().Set(OpenKey, 0L);
            _marked = view;
            if (view == null) return;
            view.ClaimOwnership();
            if (view.IsOwner()) view.GetZDO().Set(OpenKey, ZDOMan.GetSessionID());
        }
    }
}
