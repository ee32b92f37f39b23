using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>The Household board: its hover lists the companions about it, their jobs and what they do.</summary>
    internal partial class HouseholdBoard : MonoBehaviour, Hoverable
    {
        public string GetHoverName()
        {
            Piece piece = GetComponent<Piece>();
            string name = piece != null ? piece.m_name : gameObject.name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        public string GetHoverText()
        {
            return GetHoverName() + "\n" + CompanionJobs.BoardText(transform.position, Player.m_localPlayer);
        }
    }
}
