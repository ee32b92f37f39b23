// Stand-in for the game's GameCamera: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameCamera
{
    public void UpdateCamera() { }
    /// <summary>The camera follows the local player: behind and above, looking the way the player faces.</summary>
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.rotation = player.transform.rotation;
        transform.position = player.transform.position + Vector3.up * 2f - player.transform.forward * 4f;
        KeepAboveWater();
        UpdateCamera();
    }
}
