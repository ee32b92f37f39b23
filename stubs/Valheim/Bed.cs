// Stand-in for the game's Bed: the first player to use a bed claims it, and it becomes their spawn point; its owner
// uses it again to lie down in it, when the game lets them sleep: in the afternoon or at night, with no enemy after
// them, a roof over the bed, a fire's heat at it, and dry. Also what a bed touches: the spawn point the player's
// profile keeps, the player lying down (attached to the bed) and getting up, and whether a creature is after them.
using System.Linq;
using UnityEngine;

public partial class Bed : MonoBehaviour, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spawnPoint == null) m_spawnPoint = transform;
    }

    public long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);
    private void SetOwner(long uid, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }
    public Vector3 GetSpawnPoint() => m_spawnPoint.position;
    private bool IsCurrent(PlayerProfile profile) => profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        long owner = GetOwner();
        if (owner == 0L)
        {
            if (!CheckExposure(player)) return false;
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (owner != player.GetPlayerID()) return false;
        if (!IsCurrent(profile))
        {
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (!EnvMan.CanSleep())
        {
            human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        if (!CheckEnemies(player) || !CheckExposure(player) || !CheckFire(player) || !CheckWet(player)) return false;
        player.AttachStart(m_spawnPoint, human.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private bool CheckEnemies(Player human)
    {
        if (!human.IsSensed()) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
        return false;
    }

    /// <summary>Something solid over the bed.</summary>
    private bool CheckExposure(Player human)
    {
        if (Physics.Raycast(GetSpawnPoint() + Vector3.up, Vector3.up, 30f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"))) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
        return false;
    }

    private bool CheckFire(Player human)
    {
        if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat) != null) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
        return false;
    }

    private bool CheckWet(Player human)
    {
        if (!human.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedwet");
        return false;
    }
}

public partial class PlayerProfile
{
    private Vector3? m_customSpawnPoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
}

public partial class Player
{
    private bool m_attachedToBed;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        m_attachPoint = null;
        m_attachedToBed = false;
    }

    /// <summary>A creature hostile to the player has it in sight.</summary>
    public bool IsSensed() => Character.s_characters.Any(c => c != null && c != this && !c.IsTamed() && BaseAI.IsEnemy(c, this) && c.GetComponent<MonsterAI>() is MonsterAI ai && ai.CanSeeTarget(this));
}

public static partial class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}
