// Stand-in for the Unity engine's UnityEngine.UI.InputField: InputField, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable { }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public int characterLimit;
        public static object ContentType;
        public void DeactivateInputField() {  }
        public bool isFocused;
        public void MoveTextEnd(bool p0) {  }
        public object onValueChanged;
        public string text;
    }
}
