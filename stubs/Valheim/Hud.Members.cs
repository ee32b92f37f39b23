// Stand-in for the game's Hud: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Hud
{
    public static bool InRadial() {  return default; }
    /// <summary>Whether the build menu is open.</summary>
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeSelf;
    public static bool IsUserHidden() {  return default; }
    public TMPro.TMP_Text m_hoverName;
    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root;
    public void StaminaBarEmptyFlash() {  }
}
