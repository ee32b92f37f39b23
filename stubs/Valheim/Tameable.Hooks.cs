// Stand-in for the game's Tameable: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable
{
    /// <summary>The creature's name, then whether it is tame or how it feels about being tamed.</summary>
    public string GetHoverText()
    {
        if (m_character == null) return "";
        return Localization.instance.Localize(m_character.m_name + "\n" + (m_character.IsTamed() ? "( $hud_tame )" : "( $hud_wild )"));
    }
    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) Tame();
    }
}
