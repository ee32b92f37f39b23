// Stand-in for the game's ZSyncAnimation parameters: the ones the body's animator has (from content.json) and the
// bools set on them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZSyncAnimation
{
    private Dictionary<string, bool> m_bools;

    private bool AnimatorHas(string name, object type)
    {
        Animator animator = GetComponentInChildren<Animator>();
        return animator != null && animator.parameters.Any(p => p.name == name && Equals(p.type, type));
    }

    public bool GetBool(string name) => m_bools != null && m_bools.TryGetValue(name, out bool value) && value;
}
