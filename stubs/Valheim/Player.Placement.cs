// Stand-in for the game's Player placement status: the ghost of the selected piece is judged each update
// (its spot taken as valid; patches may narrow it); a piece is placed only where the status is Valid, and
// the ghost is marked valid or not. A piece that may not stand on wood (m_notOnWood) is refused over a wooden piece.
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
        Piece piece = GetSelectedPiece();
        bool valid = piece == null || !piece.m_notOnWood || !OnWood(m_placementGhost.transform.position);
        m_placementStatus = valid ? PlacementStatus.Valid : PlacementStatus.Invalid;
        SetPlacementGhostValid(valid);
    }

    /// <summary>The piece under the spot (within a metre and a half below it) is of wood or core wood.</summary>
    private static bool OnWood(Vector3 at) =>
        Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f, LayerMask.GetMask("piece"))
        && hit.collider.GetComponentInParent<WearNTear>() is WearNTear wear
        && (wear.m_materialType == WearNTear.MaterialType.Wood || wear.m_materialType == WearNTear.MaterialType.HardWood);
}
