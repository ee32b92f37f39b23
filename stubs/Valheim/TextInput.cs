// Stand-in for the game's TextInput: TextInput, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TextInput : MonoBehaviour { }

public partial class TextInput
{
    public static TextInput instance;
    public static bool IsVisible() {  return default; }
}

public partial class TextInput
{
    public void RequestText(TextReceiver receiver, string topic, int charLimit) {  }
}
