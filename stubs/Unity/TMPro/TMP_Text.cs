// Stand-in for TextMesh Pro's TMP_Text: TMP_Text, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        public string text;
    }
}
