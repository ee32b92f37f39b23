// Stand-in for the Unity engine's UnityEngine.EventSystems.PointerEventData: PointerEventData, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData : BaseEventData { }
}

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public object button;
        public int clickCount;
        public float delta;
        public static object InputButton;
        public object position;
        public object pressEventCamera;
        public void Use() {  }
    }
}
