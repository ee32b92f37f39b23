using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The state of one legend's Vidofnir's Fall power, read from its definition by <see cref="VidofnirsFallClass"/>.
    /// Declared with the fields and calls its class uses; the legends' own work completes what forging and
    /// describing it do.
    /// </summary>
    internal sealed class VidofnirsFall
    {
        public int Chain = 4;
        public int Peel = 1;
        public float Life = 6f;
        public int Most = 3;
        public string Look = "";
        public string Sound = "";

        public string Forge(Legend legend) => "";

        public string Describe(ItemDrop.ItemData item) => "";
    }
}
