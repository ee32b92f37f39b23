// Stand-in for TextMesh Pro's TextMeshProUGUI: a UI text (see TMP_Text).
using System;
using UnityEngine;

namespace TMPro
{
    public partial class TextMeshProUGUI : TMP_Text { }
}
