// Stand-in for the Unity engine's UnityEngine.UI.InputField: code asking for the field to take the
// keyboard, which focuses it.

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public void ActivateInputField() { isFocused = true; }
    }
}
