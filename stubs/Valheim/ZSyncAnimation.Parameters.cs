// Stand-in for the game's ZSyncAnimation parameters: the ones the body's animator has (from content.json) and the
// bools set on them.
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation
{
    public Dictionary<string, AnimatorControllerParameterType> m_parameters = new Dictionary<string, AnimatorControllerParameterType>();
    private Dictionary<string, bool> m_bools;

    public bool GetBool(string name) => m_bools != null && m_bools.TryGetValue(name, out bool value) && value;
}
