// Stand-in for the Unity engine's UnityEngine.UI.InputField: a text field. Setting its text fires
// onValueChanged when the text changes; focus and ending an edit are set by whoever drives it.

namespace UnityEngine.UI
{
    public partial class InputField : Selectable { }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        private string _text = "";
        public int characterLimit;
        public void DeactivateInputField() { isFocused = false; }
        public bool isFocused;
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which moves the caret to the end of the
        /// text and, when the argument is true, extends the selection.
        /// </summary>
        public void MoveTextEnd(bool p0) {  }
        public UnityEngine.Events.UnityEvent<string> onValueChanged = new UnityEngine.Events.UnityEvent<string>();
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', v.Length) : v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public UnityEngine.Events.UnityEvent<string> onEndEdit = new UnityEngine.Events.UnityEvent<string>();
        public Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
    }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber, Password }
    }
}
