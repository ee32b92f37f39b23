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
        public void DeactivateInputField() {  }
        public bool isFocused;
        public void MoveTextEnd(bool p0) {  }
        public UnityEngine.Events.UnityEvent<string> onValueChanged;
        public string text;
    }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public UnityEngine.Events.UnityEvent<string> onEndEdit;
    }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber, Password }
    }
}
