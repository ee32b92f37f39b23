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
        public UnityEngine.EventSystems.PointerEventData.InputButton button;
        public int clickCount;
        public Vector2 delta;
        public enum InputButton { Left, Right, Middle }
        public object position;
        public object pressEventCamera;
        public void Use() {  }
    }
}
