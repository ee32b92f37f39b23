using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class SkjoldrEyes : MonoBehaviour
    {
        public Renderer[] Glows = new Renderer[0];
        public Light Lamp;
        public Renderer Rim;
        public float[] Sizes = new float[0];
        public Color Tone;
    }
}
