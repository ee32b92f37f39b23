using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class Role
    {
        public static Role Builder;
        public static Role Gardener;
        public static Role Gatherer;
        public static Role Healer;
        public static Role Warrior;
    }
}
