/*
 * Ten values with None first, so a default JobStep is None; nine named steps follow in declaration
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public enum JobStep
    {
        None, Plant, Harvest, Collect, Fill, Fuel, Load, Brew, Tap, Store
    }
}
