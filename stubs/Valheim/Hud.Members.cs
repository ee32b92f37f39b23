// Stand-in for the game's Hud: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Hud
{
    public static bool InRadial() {  return default; }
    public static bool IsPieceSelectionVisible() {  return default; }
    public static bool IsUserHidden() {  return default; }
    public TMPro.TMP_Text m_hoverName;
    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root;
    public void StaminaBarEmptyFlash() {  }
}
