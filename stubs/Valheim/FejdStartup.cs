// Stand-in for the game's FejdStartup: FejdStartup, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour { }

public partial class FejdStartup
{
    public object m_characterSelectScreen;
    public object m_loading;
    public object m_mainMenu;
}
