// Stand-in for Jotunn's Jotunn.Entities.CustomPrefab: CustomPrefab, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab { }
}
