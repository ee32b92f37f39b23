// Stand-in for the game's Ship at the helm: its speed settings (the sail's stages, as the helmsman sets them), the
// setting it is at, and the player holding its helm (the stand-in has no helm to grab: a run sets it).
using System;
using UnityEngine;

public partial class Ship
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public Speed m_speed = Speed.Stop;

    private void Awake() { }
}

public partial class Player
{
    /// <summary>The ship whose helm this player holds, or null.</summary>
    public Ship m_controlledShip;
}
