// Stand-in for Jotunn's Jotunn.Managers.PieceManager: PieceManager, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager { }
}

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        public static object Instance;
        public static object OnPiecesRegistered;
    }
}
