// Stand-in for Jotunn's Jotunn.Managers.CommandManager: CommandManager, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class CommandManager { }
}

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        public static object Instance;
    }
}
