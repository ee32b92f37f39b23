// Stand-in for the game's CharacterDrop: the methods the mods hook with Harmony, with the parameter names the patches inject.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop
{
    public void GenerateDropList() { }
}
