// Stand-in for the game's SpawnArea: SpawnArea, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnArea : MonoBehaviour { }
