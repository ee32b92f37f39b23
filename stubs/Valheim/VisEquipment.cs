// Stand-in for the game's VisEquipment: VisEquipment, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour { }
