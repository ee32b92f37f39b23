// Stand-in for the Unity engine's UnityEngine.EventSystems.IBeginDragHandler: IBeginDragHandler, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public partial interface IBeginDragHandler { }
}
