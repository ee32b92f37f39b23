// Stand-in for the game's CharacterDrop: CharacterDrop, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour { }
