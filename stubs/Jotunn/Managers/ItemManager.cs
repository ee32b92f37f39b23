// Stand-in for Jotunn's Jotunn.Managers.ItemManager: ItemManager, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager { }
}

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        public static object Instance;
        public static object OnItemsRegistered;
    }
}
