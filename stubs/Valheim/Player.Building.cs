// Stand-in for the game's Player as a builder and gatherer: the hotbar (keys 1-8 use the items of the
// first inventory row), the equipped tool and its build pieces, the placement ghost in front of the
// player, placing (requirements, stamina, the tool's durability) and removing pieces, the hovered
// object (the nearest object with a collider the player looks at, within reach), and stamina.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public float m_maxInteractDistance = 5f;
    public float m_placeDistance = 2f;
    public float m_maxStamina = 100f;
    public float m_buildStamina = 10f;
    public bool m_noPlacementCost;
    public bool m_inCutscene;
    private float m_stamina = 100f;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private int m_removeRayMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    public void Update()
    {
        if (this != m_localPlayer) return;
        // The player's ZDO names the player, so other peers can tell whose character it is.
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) != GetPlayerID())
            m_nview.GetZDO().Set(ZDOVars.s_playerID, GetPlayerID());
        UpdateHover();
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
        if (InPlaceMode()) UpdatePlacement(true, Time.deltaTime);
        else if (ZInput.GetButtonDown("Use") && m_hovering != null)
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    public override bool InCutscene() => m_inCutscene;
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    public override float GetStamina() => m_stamina;
    public void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public void AddStamina(float stamina) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + stamina);

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name) || m_inventory.HaveItem(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    /// <summary>Hotbar key 1-8: uses the item in that column of the first inventory row.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        UseItem(m_inventory, item, false);
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item)) return false;
        // A worn trinket or utility item leaves the hands, and building, as they are.
        if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.Utility) return true;
        SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        if (m_rightItem == null) SetPlaceMode(null);
    }

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        SetupPlacementGhost();
    }

    public override bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    /// <summary>Stand-in control: selects a piece of the tool's table, as the build menu does.</summary>
    public void SetSelectedPiece(int index) { if (m_buildPieces == null) return; m_buildPieces.SetSelected(index); SetupPlacementGhost(); }

    /// <summary>Makes the ghost of the selected piece: a shown, inert copy (no ZDO, no terrain stroke, colliders off).</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        bool init = ZNetView.m_forceDisableInit, terrain = TerrainOp.m_forceDisableTerrainOps;
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
            m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject, PlacementPoint(), transform.rotation);
            m_placementGhost.name = piece.gameObject.name;
            foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }
        finally
        {
            ZNetView.m_forceDisableInit = init;
            TerrainOp.m_forceDisableTerrainOps = terrain;
        }
    }

    private Vector3 PlacementPoint() => transform.position + transform.forward * m_placeDistance;

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost != null) m_placementGhost.transform.SetPositionAndRotation(PlacementPoint(), transform.rotation);
        JudgePlacement();
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        Piece piece = GetSelectedPiece();
        if (ZInput.GetButtonDown("Attack") && piece != null) TryPlacePiece(piece);
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
        EndUpdateRemovePiece();
    }

    /// <summary>Places the piece when the player has its requirements and the stamina; then pays, tires and wears the tool.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost != null && m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.MoreSpace ? "$msg_needspace" : "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return false;
        }
        ItemDrop.ItemData tool = m_rightItem;
        // The piece goes where the ghost stands, turned as it is (patches may have moved it after the game posed it).
        Vector3 at = m_placementGhost != null ? m_placementGhost.transform.position : PlacementPoint();
        Quaternion turn = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        if (!PlacePiece(piece, at, turn, true, false)) return false;
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(stamina);
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool);
        return true;
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool instant)
    {
        GameObject placed = UnityEngine.Object.Instantiate<GameObject>(piece.gameObject, pos, rot);
        Piece made = placed.GetComponent<Piece>();
        if (made != null) made.SetCreator(GetPlayerID());
        return true;
    }

    public float GetBuildStamina() => m_buildStamina;

    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown)
            {
                if (!IsKnownMaterial(name)) return false;
                continue;
            }
            if (NoCostCheat()) continue;
            if (mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_inventory.HaveItem(name)) return false;
                continue;
            }
            if (m_inventory.CountItems(name, -1, true) < requirement.GetAmount(0)) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
            {
                int amount = requirement.GetAmount(qualityLevel) * multiplier;
                if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
    }

    /// <summary>Removes the hovered piece the remove ray may hit, if the player may remove it.</summary>
    public bool RemovePiece()
    {
        if (m_hovering == null) return false;
        Piece piece = m_hovering.GetComponentInParent<Piece>();
        if (piece == null || (m_removeRayMask & (1 << piece.gameObject.layer)) == 0) return false;
        if (!CheckCanRemovePiece(piece) || !PrivateArea.CheckAccess(piece.transform.position)) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        view.ClaimOwnership();
        view.Destroy();
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!piece.m_canBeRemoved) return false;
        PieceTable tool = GetBuildTool();
        return tool != null && tool.m_canRemovePieces;
    }

    /// <summary>Ends the frame's build input.</summary>
    public void EndUpdateRemovePiece() { }

    public void OnInventoryChanged() { }

    /// <summary>The nearest object with a collider within reach that lies within a few degrees of the look direction.</summary>
    private void UpdateHover()
    {
        GameObject best = null;
        float bestDistance = float.MaxValue;
        Vector3 eye = transform.position, look = transform.forward;
        foreach (Collider collider in UnityEngine.Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || collider.gameObject == gameObject || collider.transform.IsChildOf(transform)) continue;
            Vector3 to = collider.transform.position - eye;
            float distance = to.magnitude;
            if (distance > m_maxInteractDistance || distance < 0.001f) continue;
            if (Vector3.Dot(to / distance, look) < 0.98f) continue;
            if (distance < bestDistance) { bestDistance = distance; best = collider.gameObject; }
        }
        m_hovering = best;
    }
}
