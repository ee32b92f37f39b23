/*
 * Three public fields with no logic: a bool Fired, an int Hits, and a string Problem that starts
 * null.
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
    public partial class CastResult
    {
        public bool Fired;
        public int Hits;
        public string Problem;
    }
}
