// Stand-in for Jotunn's Jotunn.Entities.CustomStatusEffect: CustomStatusEffect, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomStatusEffect { }
}
