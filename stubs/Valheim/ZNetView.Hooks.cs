// Stand-in for the game's ZNetView: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView
{
    /// <summary>Lets go of the view's world entry.</summary>
    public void ResetZDO()
    {
        ZNetScene.instance?.RemoveInstance(m_zdo);
        m_zdo = null;
    }
}
