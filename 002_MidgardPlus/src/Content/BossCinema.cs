using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class BossCinema
    {
        public void Death(BossProfile profile, ZDOID boss, Vector3 at) {  }
        public static BossCinema Instance;
        public void Intro(BossProfile profile, ZDOID boss, Vector3 at) {  }
        public static void Shot(GameCamera instance) {  }
        public void Stage(BossProfile profile, ZDOID boss, Vector3 at, int p3) {  }
        public void Strikes(BossProfile profile, ZDOID boss, Vector3 at, int second, bool super, ZPackage pkg) {  }
    }
}
