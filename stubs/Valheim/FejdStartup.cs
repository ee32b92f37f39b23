// Stand-in for the game's FejdStartup: FejdStartup, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour { }

public partial class FejdStartup
{
    public GameObject m_characterSelectScreen;
    public GameObject m_loading;
    public GameObject m_mainMenu;
}
