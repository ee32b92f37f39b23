using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The Garden sign: it marks a garden plot. Its hover names it, tells how many plots wait and
    /// who tends them, and offers to set or end a gardener's job; using it does that.
    /// </summary>
    internal partial class GardenSign : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            Piece piece = GetComponent<Piece>();
            string name = piece != null ? piece.m_name : gameObject.name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        public string GetHoverText()
        {
            Vector3 at = CompanionJobs.SpotOf(this);
            return GetHoverName() + "\n" + CompanionGarden.Summary(at)
                + CompanionJobs.HoverLines(JobKind.Gardener, this, Player.m_localPlayer);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }
            return CompanionJobs.TryBindOrRelease(user as Player, gameObject);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
