using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// A blast furnace takes the ore a smelter takes, not only the metals for
    /// alloys, and gives what the smelter would give.
    ///
    /// The other way round, asking the shared smelter to take an alloy's
    /// ingredients, would have been the wrong change.
    /// </summary>
    internal static class OneFurnace
    {
        /// <summary>
        /// Shared from the host through Synced, as BlastFurnaceSpeed is.
        /// </summary>
        internal static Synced<bool> Enabled;
        // The blast furnace's own speed, on top of the smelter speed
        // multiplier: 1 keeps the two the same speed, 1.25 makes ore and fuel
        // run a quarter faster there, and smaller than 1 slows it down.
        internal static Synced<float> BlastFurnaceSpeed;

        private const string Furnace = "blastfurnace";
        private const string Smelter = "smelter";

        private static bool _done;
        private static HashSet<string> _gameOre;
        /// <summary>
        /// Makes the speed message appear once, or every time while detailed logging is on.
        /// </summary>
        private static bool _toldSpeed;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static void Init()
        {
            ConfigSync.Changed += Follow;
        }

        /// <summary>
        /// The game makes a new scene for a new world, and its prefabs are new
        /// each time: so the ore is added once per scene rather than once per run.
        /// </summary>
        internal static void Forget()
        {
            _done = false;
        }

        private static bool IsFurnace(Smelter smelter)
        {
            if (smelter == null) return false;
            // Cached by instance id; the cache is emptied whole once it reaches 4096 entries, so
            // it cannot grow forever.
            int id = smelter.GetInstanceID();
            bool old;
            if (!Furnaces.TryGetValue(id, out old))
            {
                // True only when the prefab name is exactly "blastfurnace".
                old = Utils.GetPrefabName(smelter.gameObject) == Furnace;
                if (Furnaces.Count >= 4096) Furnaces.Clear();
                Furnaces[id] = old;
            }
            return old;
        }

        /// <summary>The speed every ore and fuel step in that building runs at.</summary>
        internal static float SpeedFor(Smelter smelter)
        {
            if (BlastFurnaceSpeed == null || smelter == null || !IsFurnace(smelter)) return 1f;
            // Never below 0.01, so zero or a negative setting cannot stop the furnace or run it
            // backwards.
            float percent = Mathf.Max(0.01f, BlastFurnaceSpeed.Value);
            if (percent != 1f && (!_toldSpeed || (Plugin.DetailedLog != null && Plugin.DetailedLog.Value)))
            {
                _toldSpeed = true;
                Plugin.Detail("Blast furnace speed multiplier is " + percent.ToString("0.00") + ", on top of the smelter speed multiplier, so the blast furnace runs that much faster than the other smelters.");
            }

            // Read where it is used, so there is nothing to keep in step with
            // the config the way the smelter's list of what it takes has to be.
            return percent;
        }

        private static void Follow()
        {
            Follow(ZNetScene.instance);
        }

        internal static void Follow(ZNetScene scene)
        {
            if (scene == null) return;
            // Run on each config change, so turning the option off in play removes the added ore
            // straight away.
            if (On) Teach(scene);
            else Unteach(scene);
        }

        internal static void Teach(ZNetScene scene)
        {
            if (!On || _done || scene == null) return;

            GameObject furnace = scene.GetPrefab(Furnace);
            GameObject smelter = scene.GetPrefab(OneFurnace.Smelter);
            if (furnace == null || smelter == null) return;

            Smelter target = furnace.GetComponent<Smelter>();
            Smelter source = smelter.GetComponent<Smelter>();
            if (target == null || source == null || target.m_conversion == null || source.m_conversion == null) return;

            // The furnace's own ore list is read once, the first time, before anything is added,
            // so later scenes still know which kinds were added here.
            if (_gameOre == null) _gameOre = Names(target);
            // Set before copying, so a second Teach in the same scene does nothing even if the
            // copy adds none.
            _done = true;
            int given = TeachOne(target, source);

            // Every blast furnace already standing, not only the prefab.
            foreach (Smelter station in StationRegistry.Smelters())
            {
                if (IsFurnace(station)) TeachOne(station, source);
            }

            if (given > 0) Plugin.Log.LogInfo("The blast furnace now takes " + given + " more kind(s) of ore, the ones only the smelter took. It still gives what the smelter would give, so nothing is worth more for going in the bigger building.");
        }

        private static void Unteach(ZNetScene scene)
        {
            if (scene == null) return;

            // Off turns whatever was added back off, on every blast furnace,
            // and lets a later turn-on add it again.
            _done = false;
            // Nothing was added, so nothing needs removing.
            if (Given.Count == 0) return;

            GameObject furnace = scene.GetPrefab(Furnace);
            int removed = UnteachOne(furnace != null ? furnace.GetComponent<Smelter>() : null);
            foreach (Smelter station in StationRegistry.Smelters())
            {
                if (IsFurnace(station)) UnteachOne(station);
            }
            // Emptied only after every furnace has been cleared, because UnteachOne matches
            // against this set.
            Given.Clear();
            if (removed > 0) Plugin.Log.LogInfo("The blast furnace is back to the ore the game gives it, and the " + removed + " kind(s) only the smelter takes go in the smelter again.");
        }

        /// <summary>
        /// Copies the kinds of ore the blast furnace does not already take,
        /// from the smelter, and reports how many went over.
        /// </summary>
        private static int TeachOne(Smelter furnace, Smelter source)
        {
            if (furnace == null || source == null || furnace.m_conversion == null || source.m_conversion == null) return 0;

            HashSet<string> have = Names(furnace);
            int given = 0;
            foreach (Smelter.ItemConversion conversion in source.m_conversion)
            {
                if (conversion == null || conversion.m_from?.m_itemData?.m_shared == null || conversion.m_to == null) continue;

                string name = conversion.m_from.m_itemData.m_shared.m_name;
                // A smelter kind the furnace did not take to begin with is remembered even when
                // this furnace already has it, so Unteach removes it from standing furnaces as
                // well.
                if (_gameOre != null && !_gameOre.Contains(name)) Given.Add(name);
                if (have.Add(name))
                {
                    // A new conversion entry that points at the smelter's own items, so the
                    // furnace gives what the smelter gives.
                    furnace.m_conversion.Add(new Smelter.ItemConversion { m_from = conversion.m_from, m_to = conversion.m_to });
                    Given.Add(conversion.m_from.m_itemData.m_shared.m_name);
                    given++;
                }
            }
            return given;
        }

        private static HashSet<string> Names(Smelter furnace)
        {
            HashSet<string> names = new HashSet<string>();
            foreach (Smelter.ItemConversion conversion in furnace.m_conversion)
            {
                if (conversion != null && conversion.m_from?.m_itemData?.m_shared != null) names.Add(conversion.m_from.m_itemData.m_shared.m_name);
            }
            return names;
        }

        private static int UnteachOne(Smelter furnace)
        {
            if (furnace == null || furnace.m_conversion == null) return 0;
            // Removes by ore name, so an entry the game gave the furnace with the same name would
            // go too; _gameOre keeps those names out of Given.
            return furnace.m_conversion.RemoveAll(had => had != null
                && had.m_from?.m_itemData?.m_shared != null
                && Given.Contains(had.m_from.m_itemData.m_shared.m_name));
        }

        /// <summary>
        /// Names of ore added to blast furnaces, to be taken away again when the option is off.
        /// </summary>
        private static readonly HashSet<string> Given = new HashSet<string>();
        // Whether each smelter, by its instance id, is a blast furnace.
        private static readonly Dictionary<int, bool> Furnaces = new Dictionary<int, bool>();
    }

    [HarmonyPatch]
    internal static class OneFurnacePatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void TeachTheFurnace(ZNetScene __instance)
        {
            // Prefabs are new in each scene, so the done flag is reset before teaching runs again.
            OneFurnace.Forget();
            OneFurnace.Follow(__instance);
        }

        /// <summary>The blast furnace works the time that passed at its own speed.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
        private static void FurnaceSpeed(Smelter __instance, ref double __result)
        {
            __result *= OneFurnace.SpeedFor(__instance);
        }
    }
}
