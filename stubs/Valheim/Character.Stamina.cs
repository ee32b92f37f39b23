// Stand-in for the game's Character stamina (a character without a stamina pool always has enough),
// and the states that keep a character from acting: teleporting, in a cutscene.
using System;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public virtual float GetStamina() => float.PositiveInfinity;
    public bool HaveStamina(float amount = 0f) => GetStamina() >= amount;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
}
