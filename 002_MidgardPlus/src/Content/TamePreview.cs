using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class TamePreview
    {
        private readonly UnityEngine.UI.RawImage _image;
        public TamePreview(UnityEngine.UI.RawImage image) { _image = image; }
        public void Drop() {  }
        public void Show(Character tame, object traits) {  }
        public void Tick() {  }
        public static Color[] TraitColours = new Color[0];
    }
}
