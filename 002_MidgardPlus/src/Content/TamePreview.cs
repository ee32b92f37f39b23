using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class TamePreview
    {
        public void Drop() {  }
        public void Show(Character tame, object traits) {  }
        public void Tick() {  }
        public static object TraitColours;
    }
}
