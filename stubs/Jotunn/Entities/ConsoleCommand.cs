// Stand-in for Jotunn's Jotunn.Entities.ConsoleCommand: ConsoleCommand, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand { }
}
