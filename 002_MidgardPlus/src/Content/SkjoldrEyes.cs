using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The wolf's eyes, lamp and rim on one Animus Skjoldr model, following each frame how grown the
    /// shield is: the one its holder carries, else the item the model belongs to.
    /// </summary>
    internal partial class SkjoldrEyes : MonoBehaviour
    {
        public Renderer[] Glows = new Renderer[0];
        public Light Lamp;
        public Renderer Rim;
        public float[] Sizes = new float[0];
        public Color Tone;

        private void Update()
        {
            Player holder = GetComponentInParent<Player>();
            ItemDrop dropped = holder == null ? GetComponentInParent<ItemDrop>() : null;
            ItemDrop.ItemData shield = holder != null ? AnimusSkjoldr.Carried(holder) : dropped != null ? dropped.m_itemData : null;
            float grown = AnimusSkjoldr.Grown(shield);
            float size = AnimusSkjoldr.Size(grown);
            for (int i = 0; i < Glows.Length && i < Sizes.Length; i++)
            {
                if (Glows[i] == null) continue;
                Glows[i].transform.localScale = Vector3.one * Sizes[i] * size;
                LegendLit.Emit(Glows[i], Tone * AnimusSkjoldr.Glow(grown));
            }
            if (Lamp != null)
            {
                Lamp.intensity = AnimusSkjoldr.BrightLamp * grown;
            }
            if (Rim != null)
            {
                float heat = AnimusSkjoldr.Heat(grown);
                Rim.enabled = heat > 0f;
                if (heat > 0f) LegendLit.Emit(Rim, Tone * heat * AnimusSkjoldr.RimBright);
            }
        }
    }
}
