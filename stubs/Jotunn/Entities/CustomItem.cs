// Stand-in for Jotunn's Jotunn.Entities.CustomItem: CustomItem, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem { }
}

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        public ItemDrop ItemDrop;
        public object Recipe;
    }
}
