using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The barracks house piece: using it opens the barracks window on the companions of whoever
    /// used it. It stands while its object is alive and not broken down.
    /// </summary>
    internal partial class CompanionBarracksPiece : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private WearNTear _wear;

        public ZDOID Id => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

        public bool Standing => this != null && _nview != null && _nview.IsValid() && (_wear == null || _wear.GetHealthPercentage() > 0f);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _wear = GetComponent<WearNTear>();
        }

        public string GetHoverText() => Loc.T("barr_title") + "\n[<color=yellow><b>E</b></color>] " + Loc.T("barr_hover_open");

        /// <summary>The local player used the house: the window opens, if companions are on.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || !CompanionBarracks.On) return false;
            AdminPanel.OpenBarracks(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
