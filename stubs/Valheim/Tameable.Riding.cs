// Stand-in for the game's Tameable as a mount: the use key on a tame commands it (follow or stay), a saddle used on
// it is put on (kept in the ZDO, its Sadle shown), and taking the saddle off drops the saddle item beside it.
using UnityEngine;

public partial class Tameable : Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || user is not Player player) return false;
        if (alt && HaveSaddle())
        {
            DropSaddle(user.transform.position);
            return true;
        }
        Command(player, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || !IsTamed() || item?.m_shared == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle()) return true;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        SetSaddle(true);
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    /// <summary>Takes the saddle off and throws its item away from the one who took it.</summary>
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        SetSaddle(false);
        SpawnSaddle(transform.position - userPoint);
        return true;
    }

    private void SpawnSaddle(Vector3 flyDirection)
    {
        GameObject item = Object.Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body != null) body.AddForce((Vector3.up + flyDirection.normalized) * m_dropItemVel, ForceMode.VelocityChange);
    }

    private void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    private void Start()
    {
        SetSaddle(HaveSaddle());
    }
}
