// Stand-in for the Unity engine's UnityEngine.EventSystems.IDeselectHandler: IDeselectHandler, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public partial interface IDeselectHandler { }
}
