using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class BossStage : MonoBehaviour
    {
        public void Died() {  }
        public static int Guarded;
        public bool Invulnerable;
        public BossProfile Profile;
    }
}
