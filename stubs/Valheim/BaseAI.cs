// Stand-in for the game's BaseAI: a creature's own thinking, in plain form. It knows its body (m_character) and
// whether it is alerted, and walks its body straight toward a point at the character's walk or run speed (no
// pathing: that is the host's). SetAlerted, MoveTo and LookAt are not public, as the mods reach them by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour { }

public partial class BaseAI
{
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The time since the creature was spawned, from the spawn time in its ZDO (none kept: none passed).</summary>
    public TimeSpan GetTimeSinceSpawned()
    {
        long spawned = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) : 0L;
        return spawned == 0L || ZNet.instance == null ? TimeSpan.Zero : ZNet.instance.GetTime() - new DateTime(spawned);
    }
    public bool IsAggravatable() {  return default; }
    public bool IsAlerted() => m_alerted;
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.GetFaction() != b.GetFaction();
    public void StopMoving() { }

    protected void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>One step toward the point; true once within dist of it (flat distance).</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 from = transform.position;
        Vector3 flat = new Vector3(point.x - from.x, 0f, point.z - from.z);
        float left = flat.magnitude;
        if (left <= Mathf.Max(dist, 0.05f)) return true;
        float speed = m_character == null ? 0f : (run ? m_character.m_runSpeed : m_character.m_speed);
        float step = Mathf.Min(speed * dt, left);
        Vector3 dir = flat / left;
        transform.position = from + dir * step + new Vector3(0f, (point.y - from.y) * (step / left), 0f);
        transform.rotation = Quaternion.LookRotation(dir);
        return left - step <= Mathf.Max(dist, 0.05f);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    /// <summary>One frame's step along a direction.</summary>
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f || m_character == null) return;
        float speed = run ? m_character.m_runSpeed : m_character.m_speed;
        transform.position += dir.normalized * speed * Time.deltaTime;
    }
}
