/*
 * Names five roles, Warrior, Gatherer, Builder, Gardener and Healer, numbered 0 to 4 in that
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
    public enum Role
    {
        Warrior, Gatherer, Builder, Gardener, Healer
    }
}
