// Stand-in for Jotunn's Jotunn.Managers.GUIManager: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        public Color ValheimBeige;
    }
}
