using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal partial class FenrirBreath
    {
        public float AngleOf(ItemDrop.ItemData item) {  return default; }
        public string Blast;
        public float BlastOf(ItemDrop.ItemData held) {  return default; }
        public float BlastRadius;
        public float BlastShare;
        public object Burn;
        public string End;
        public float Every;
        public Color Eyes;
        public Color Flame;
        public UnityEngine.Color Fur;
        public float Glow;
        public float Growth(ItemDrop.ItemData held) {  return default; }
        public float Health;
        public float Hold;
        public string Howl;
        public string Jet;
        public float Lamp;
        public float Lasts;
        public string Look;
        public float LookOf(ItemDrop.ItemData held) {  return default; }
        public object Made;
        public float Push;
        public float RangeOf(ItemDrop.ItemData held) {  return default; }
        public float Reach;
        public string Rise;
        public float Seek;
        public float Share;
        public float Size;
        public string Start;
        public string Vanish;
        public string Wolf;
    }
}
