/*
 * Five values CastSpec.Aim can take; Aim is 0, so an unset spec uses it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public enum CastAim
    {
        Aim, Target, Self, Attacker, Sky
    }
}
