// Stand-in for the game's ZSyncTransform: ZSyncTransform, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour { }
