// Stand-in for the game's Interactable: Interactable, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Interactable { }
