// Stand-in for Jotunn's Jotunn.Managers.RenderManager: RenderManager, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class RenderManager { }
}

namespace Jotunn.Managers
{
    public partial class RenderManager
    {
        public static object Instance;
        public static object IsometricRotation;
    }
}
