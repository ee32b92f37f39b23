// Stand-in for the Unity engine's UnityEngine.UI.Slider: Slider, with the members the mods call.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Slider : Selectable
    {
        private float _value;
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers here leaves the stored value as it is,
        /// unlike Unity, which applies the new limits to the current value at once.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();
    }
}

namespace UnityEngine.UI
{
    public partial class Slider
    {
        public void SetValueWithoutNotify(float value) { float v = Mathf.Clamp(value, minValue, maxValue); _value = wholeNumbers ? Mathf.Round(v) : v; }
    }
}
