// Stand-in for the game's PrivateArea: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea
{
    /// <summary>The ward's name and whether it is on.</summary>
    public string GetHoverText() => Localization.instance.Localize((m_piece != null ? m_piece.m_name : "$piece_guardstone") + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )"));
}
