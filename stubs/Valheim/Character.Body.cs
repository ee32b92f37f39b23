// Stand-in for the game's Character body: its centre (a metre above its feet) and its radius (its capsule's, else half a metre).
using UnityEngine;

public partial class Character
{
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null && capsule.radius > 0f ? capsule.radius : 0.5f;
    }
}
