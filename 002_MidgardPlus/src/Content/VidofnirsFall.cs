/*
 * Two wand classes, keyed vidofnirs_fall and gates_of_death, that turn a definition's parameter
 * dictionary into a state object and later hand that state back. Attach builds a VidofnirsFall or
 * GatesOfDeath, reading each setting with the new object's own starting value as default and the
 * two numbers as its range. That object returns as state to Forge and Describe, which delegate to
 * it, or give an empty string when the state is null or of another type.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    // Vidofnir's Fall, the wand, war form.
    // `life` and `most` are read from the definition and clamped.
    internal sealed class VidofnirsFallClass : WandClass
    {
        internal const string Key = "vidofnirs_fall";

        internal override string Name { get { return Key; } }

        /// <summary>
        /// No Shipped check here, unlike GatesOfDeathClass, so a state object is built for any
        /// legend using this class.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            VidofnirsFall fall = new VidofnirsFall();
            // Chain stays within 1..12 and peel within 1..4; life is the only fractional setting
            // of this wand.
            fall.Chain = Int(p, "chain", fall.Chain, 1, 12);
            fall.Peel = Int(p, "peel", fall.Peel, 1, 4);
            fall.Life = Num(p, "life", fall.Life, 1f, 30f);
            fall.Most = Int(p, "most", fall.Most, 1, 8);
            // Text settings are read without bounds.
            fall.Look = LegendDefinitions.Str(p, "look", fall.Look);
            fall.Sound = LegendDefinitions.Str(p, "sound", fall.Sound);
            return fall;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            // `as` yields null for a missing or foreign state, which turns into an empty string.
            VidofnirsFall fall = state as VidofnirsFall;
            return fall == null ? "" : fall.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            VidofnirsFall fall = state as VidofnirsFall;
            return fall == null ? "" : fall.Describe(item);
        }
    }

    // Gates of Death, play form.
    internal sealed class GatesOfDeathClass : WandClass
    {
        internal const string Key = "gates_of_death";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped fails, Attach returns null, so Forge and Describe give empty strings
            // for this legend.
            if (!Shipped(legend, Key, problems)) return null;
            GatesOfDeath god = new GatesOfDeath();
            // Each numeric setting has its own range, for example hold 0.2 to 4 and speed 10 to
            // 150.
            god.Hold = Num(p, "hold", god.Hold, 0.2f, 4f);
            god.Radius = Num(p, "radius", god.Radius, 2f, 24f);
            god.Range = Num(p, "range", god.Range, 4f, 80f);
            god.Lasts = Num(p, "lasts", god.Lasts, 1f, 20f);
            god.Gain = Num(p, "gain", god.Gain, 0f, 1.5f);
            god.Share = Num(p, "share", god.Share, 0f, 4f);
            god.Speed = Num(p, "speed", god.Speed, 10f, 150f);
            god.Push = Num(p, "push", god.Push, 0f, 300f);
            god.Stamina = Num(p, "stamina", god.Stamina, 0f, 100f);
            god.Cooldown = Num(p, "cooldown", god.Cooldown, 1f, 120f);
            god.Source = LegendDefinitions.Str(p, "source", god.Source);
            god.Gate = LegendDefinitions.Str(p, "gate", god.Gate);
            god.Charge = LegendDefinitions.Str(p, "charge", god.Charge);
            god.Burst = LegendDefinitions.Str(p, "burst", god.Burst);
            god.Sound = LegendDefinitions.Str(p, "sound", god.Sound);
            return god;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            GatesOfDeath god = state as GatesOfDeath;
            return god == null ? "" : god.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            GatesOfDeath god = state as GatesOfDeath;
            // Describe also stays empty while the state's Made is null.
            return god == null || god.Made == null ? "" : god.Describe(item);
        }
    }
}
