// Stand-in for the game's BaseAI: the methods the mods hook with Harmony, with the parameter names the patches inject.
// Follow walks to the followed object until 3 m from it (running beyond 10 m); IdleMovement stands still.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI
{
    public void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance > 3f) MoveTo(dt, go.transform.position, 3f, distance > 10f);
        else StopMoving();
    }

    public void IdleMovement(float dt) { }
}
