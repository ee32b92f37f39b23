// Stand-in for Jotunn's Jotunn.Entities.CustomPiece: CustomPiece, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece { }
}

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public Piece Piece;
    }
}
