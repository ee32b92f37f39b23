// Stand-in for the game's Fermenter: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter
{
    public string GetHoverText()
    {
        bool full = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) != 0;
        return Localization.instance.Localize(m_name + (full ? " ( $piece_fermenter_fermenting )" : " ( $piece_container_empty )"));
    }
}
