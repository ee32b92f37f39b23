// Stand-in for the game's Player placement status: the ghost of the selected piece is judged each update
// (its spot taken as valid; patches may narrow it); a piece is placed only where the status is Valid, and
// the ghost is marked valid or not.
using UnityEngine;

public partial class Player
{
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;

    public bool IsPlacementGhostValid() => m_placementGhostValid;

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>Takes the ghost's spot as valid; patches may narrow it after.</summary>
    private void JudgePlacement()
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }
}
