// Stand-in for Jotunn's Jotunn.Managers.PrefabManager: PrefabManager, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager { }
}

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static object Instance;
        public static object OnVanillaPrefabsAvailable;
    }
}
