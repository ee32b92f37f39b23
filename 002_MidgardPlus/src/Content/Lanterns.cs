/*
 * Adds a wearable hip lantern cloned from the game's Lantern and four placeable lanterns cloned
 * from the two dvergr lantern pieces, then keeps their recipes, piece availability and light
 * ranges in line with synced settings. Register builds the prefabs and, on its first call only,
 * hooks Apply to config changes and to item and piece registration, so availability is reapplied
 * after any of these. HipGlow and BrightLight run on spawned objects and scale their lights from a
 * shared table of each light's first-seen range and intensity, so repeated scaling does not
 * compound. Wisp fields are stretched by a Harmony postfix on Demister.OnEnable and by Tick, which
 * re-measures the Demisters at most once every two seconds.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MidgardPlus.Content
{
    // Lanterns: the hip lantern, the brighter lanterns and the wisp lanterns,
    // each behind its own synced switch.
    [HarmonyPatch]
    internal static class Lanterns
    {
        /// <summary>
        /// Any of these left null counts as off or falls back to a default in Apply and the
        /// properties below.
        /// </summary>
        internal static Synced<bool> HipLantern;
        internal static Synced<float> HipLight;
        internal static Synced<bool> BrightLanterns;
        internal static Synced<float> BrightReach;
        internal static Synced<float> WispRadius;

        /// <summary>
        /// Each source yields a bright and a wisp clone, named Pole or Wall by its _pole suffix.
        /// </summary>
        private static readonly string[] PieceBases = new string[] { "piece_dvergr_lantern", "piece_dvergr_lantern_pole" };

        internal const string HipName = "MP_HipLantern";

        // The game's hand lantern, the base the hip lantern is cloned from.
        private const string HandLantern = "Lantern";
        /// <summary>
        /// Prefab searched for the Demister component that AddWisp copies.
        /// </summary>
        private const string WispItem = "Demister";

        /// <summary>
        /// Recipes and pieces created here, kept so Apply can switch them without searching the
        /// game's lists.
        /// </summary>
        private static readonly List<Recipe> HipRecipes = new List<Recipe>();
        private static readonly List<Piece> BrightPieces = new List<Piece>();
        /// <summary>
        /// Time.time before which Tick does nothing; zero lets the next Tick run at once.
        /// </summary>
        private static float _nextWisp;
        /// <summary>
        /// Guards the subscriptions so repeated Register calls don't add duplicate Apply handlers.
        /// </summary>
        private static bool _hooked;

        internal static void Register()
        {
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += delegate { Apply(); };
                ItemManager.OnItemsRegistered += delegate { Apply(); };
                PieceManager.OnPiecesRegistered += delegate { Apply(); };
            }
            // Each Make method returns early when its prefab name already exists, so a second
            // Register adds nothing twice.
            MakeHipLantern();
            foreach (string source in PieceBases)
            {
                MakeLanternPiece(source, false);
                MakeLanternPiece(source, true);
            }
        }

        // The wearable lantern: a clone of the game's Lantern with a lit
        // copy of its model hung on a hip holder.
        private static void MakeHipLantern()
        {
            if (PrefabManager.Instance.GetPrefab(HipName) != null) return;
            GameObject lantern = PrefabManager.Instance.GetPrefab(HandLantern);
            if (lantern == null) { Plugin.Log.LogWarning("The game has no Lantern to make the hip lantern from, so it is left out."); return; }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(HipName, lantern);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Transform held = prefab != null ? prefab.transform.Find("attach") : null;
            if (item == null || held == null)
            {
                Plugin.Log.LogWarning("The lantern could not be reshaped into a hip lantern, so it is left out.");
                if (prefab != null) UnityEngine.Object.DestroyImmediate(prefab);
                return;
            }

            GameObject holder = new GameObject("attach_Hips");
            holder.transform.SetParent(prefab.transform, false);
            // The holder starts inactive, so the copy below it stays hidden until the holder
            // itself is activated.
            holder.SetActive(false);
            GameObject link = UnityEngine.Object.Instantiate(held.gameObject, holder.transform, false);
            link.name = "hip_lantern";
            link.transform.localPosition = new Vector3(0.2f, -0.05f, 0.08f);
            link.transform.localRotation = Quaternion.identity;
            // Position and rotation are set relative to the holder rather than copied, and the
            // size is 0.6 of the held model's.
            link.transform.localScale = held.localScale * 0.6f;
            link.SetActive(true);

            // The equiped child is switched on so the copy shows its lit state; without it the
            // copy keeps whatever state it had.
            Transform flame = link.transform.Find("equiped");
            if (flame != null) flame.gameObject.SetActive(true);
            else Plugin.Log.LogWarning("The hip lantern found no lit lantern inside the Lantern, so it may hang dark.");

            // HipGlow on the copy drives its lights' range and intensity.
            link.AddComponent<HipGlow>();

            // The clone becomes a trinket that takes half a second to equip, never wears out and
            // has a single quality level.
            ItemDrop.ItemData.SharedData data = item.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            data.m_name = Loc.Token("qol_hiplantern_name");
            data.m_description = Loc.Token("qol_hiplantern_desc");
            data.m_equipDuration = 0.5f;
            data.m_useDurability = false;
            data.m_maxQuality = 1;
            data.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            // Points the item data at the clone rather than at the Lantern it was copied from.
            item.m_itemData.m_dropPrefab = prefab;
            CustomItem cloned = new CustomItem(prefab, false, new ItemConfig { CraftingStation = CraftingStations.Forge, MinStationLevel = 1, Amount = 1, Requirements = new RequirementConfig[] { new RequirementConfig { Item = "Bronze", Amount = 2 }, new RequirementConfig { Item = "Resin", Amount = 4 }, new RequirementConfig { Item = "SurtlingCore", Amount = 1 } } });
            // The recipe is kept for Apply, which enables it only while HipLantern is on.
            if (cloned.Recipe?.Recipe != null) HipRecipes.Add(cloned.Recipe.Recipe);
            if (!ItemManager.Instance.AddItem(cloned))
                Plugin.Log.LogWarning("The hip lantern could not be added to the game's item list.");
        }

        // A pole or wall lantern cloned from the dvergr lantern, either
        // brighter or carrying a wisp field.
        private static void MakeLanternPiece(string source, bool wisp)
        {
            // For example piece_dvergr_lantern_pole gives MP_BrightLantern_Pole or
            // MP_WispLantern_Pole, and piece_dvergr_lantern gives the Wall names.
            string shape = source.EndsWith("_pole") ? "Pole" : "Wall";
            string name = (wisp ? "MP_WispLantern_" : "MP_BrightLantern_") + shape;
            // Skips when this clone already exists or the source piece is absent.
            if (PrefabManager.Instance.GetPrefab(name) != null || PrefabManager.Instance.GetPrefab(source) == null) return;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // Only clones carrying a Piece can be placed; any other clone is destroyed.
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                if (prefab != null) UnityEngine.Object.DestroyImmediate(prefab);
                return;
            }
            // Both kinds get BrightLight, so wisp lanterns also follow the reach setting.
            prefab.AddComponent<BrightLight>();
            if (wisp) AddWisp(prefab);

            // A wisp pole, for instance, uses qol_wisplantern_pole and qol_wisplantern_pole_desc.
            string token = (wisp ? "qol_wisplantern_" : "qol_brightlantern_") + shape.ToLowerInvariant();
            // Every requirement is recoverable; the third is 2 Wisp for the wisp kind or 1
            // Surtling core for the bright kind.
            List<RequirementConfig> needs = new List<RequirementConfig> { new RequirementConfig { Item = "Copper", Amount = 2, Recover = true }, new RequirementConfig { Item = "Crystal", Amount = 1, Recover = true } };
            if (wisp) needs.Add(new RequirementConfig { Item = "Wisp", Amount = 2, Recover = true });
            else needs.Add(new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true });

            CustomPiece placed = new CustomPiece(prefab, false, new PieceConfig { Name = Loc.Token(token), Description = Loc.Token(token + "_desc"), PieceTable = PieceTables.Hammer, Category = PieceCategories.Furniture, CraftingStation = CraftingStations.Forge, Requirements = needs.ToArray() });
            // Wisp pieces join BrightPieces too, so the BrightLanterns switch enables both kinds;
            // a piece the manager refused is not tracked.
            if (PieceManager.Instance.AddPiece(placed) && placed.Piece != null) BrightPieces.Add(placed.Piece);
        }

        // Copies the Demister's field from the game's Wisplight onto the piece.
        private static void AddWisp(GameObject piece)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(WispItem);
            // The true argument also finds a Demister on an inactive child.
            Demister demister = source != null ? source.GetComponentInChildren<Demister>(true) : null;
            if (demister == null) { Plugin.Log.LogWarning("No Wisplight field to copy, so the wisp lanterns light without clearing mist."); return; }
            // The whole object holding the Demister is copied with its children, half a unit above
            // the piece's origin, and activated even if inactive in the source.
            GameObject light = UnityEngine.Object.Instantiate(demister.gameObject, piece.transform, false);
            light.name = "wisp_field";
            light.transform.localPosition = Vector3.up * 0.5f;
            light.SetActive(true);
        }

        internal static void Apply()
        {
            // A null switch counts as off, so nothing is craftable or placeable before the
            // settings exist.
            bool hipOn = HipLantern != null && HipLantern.Value;
            foreach (Recipe recipe in HipRecipes)
                if (recipe != null) recipe.m_enabled = hipOn;
            bool refit = BrightLanterns != null && BrightLanterns.Value;
            foreach (Piece piece in BrightPieces)
                if (piece != null) piece.m_enabled = refit;
            // Zeroing the timer lets the next Tick re-measure wisp fields with the new multiplier
            // at once.
            _nextWisp = 0f;
        }

        internal static float Reach
        {
            // Unset gives 3; otherwise clamped to 1..6, so a setting of 10 becomes 6.
            get { return BrightReach == null ? 3f : Mathf.Clamp(BrightReach.Value, 1f, 6f); }
        }
        internal static bool HipOn { get { return HipLantern != null && HipLantern.Value; } }
        internal static float HipBrightness
        {
            // Unset gives 1; otherwise clamped to 0.25..3.
            get { return HipLight == null ? 1f : Mathf.Clamp(HipLight.Value, 0.25f, 3f); }
        }

        // A further quarter once the queen is defeated.
        internal static float WispMultiplier
        {
            get
            {
                float times = WispRadius != null ? Mathf.Clamp(WispRadius.Value, 1f, 4f) : 1f;
                // The bonus applies only when the setting stretches at all: 2 becomes 2.5 once the
                // defeated_queen global key is set, while 1 stays 1.
                if (times > 1.001f && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_queen")) times *= 1.25f;
                return times;
            }
        }

        // Re-measure the wisp fields every two seconds.
        internal static void Tick()
        {
            // Runs at most once per two seconds of Time.time.
            if (Time.time < _nextWisp) return;
            _nextWisp = Time.time + 2f;
            float times = WispMultiplier;
            // Until a multiplier other than 1 has been seen, fields are left untouched.
            if (!Rescaling(times)) return;
            foreach (Demister demister in Demister.GetDemisters()) Scale(demister, times);
        }

        /// <summary>
        /// Scales a Demister as soon as it enables, rather than waiting for the next Tick.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Demister), "OnEnable")]
        private static void WispOn(Demister __instance)
        {
            float times = WispMultiplier;
            if (!Rescaling(times)) return;
            Scale(__instance, times);
        }

        // Records whether anything has been stretched this session.
        private static bool _wispScaled;

        private static bool Rescaling(float times)
        {
            // Latches: once set it stays true, so a later return to 1 still rescales fields back
            // to their recorded base.
            if (times != 1f) _wispScaled = true;
            return _wispScaled;
        }

        private static void Scale(Demister demister, float times)
        {
            // Prefers the Demister's assigned force field, falling back to one on the same object.
            ParticleSystemForceField field = demister != null ? demister.m_forceField : null;
            if (field == null) field = demister != null ? demister.GetComponent<ParticleSystemForceField>() : null;
            if (field == null) return;
            // The first sight of a field records its endRange in Fields and later calls scale from
            // that record, so results never compound: base 6 at 2.5 gives 15, then 1 gives 6
            // again.
            float now = Fields.GetValue(field, delegate(ParticleSystemForceField f) { return new Original { Range = f.endRange }; }).Range * times;
            // Writes only on a real change, so repeated Ticks leave unchanged fields alone.
            if (!Mathf.Approximately(field.endRange, now)) field.endRange = now;
        }

        /// <summary>
        /// Keys are held weakly, so an entry goes away with its field instead of keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ParticleSystemForceField, Original> Fields = new ConditionalWeakTable<ParticleSystemForceField, Original>();

        /// <summary>
        /// Each light's first-seen range (x) and intensity (y), shared by Light and Glow so scaling
        /// starts from that base.
        /// </summary>
        private static readonly Dictionary<Light, Vector2> LightBase = new Dictionary<Light, Vector2>();

        internal static void Light(Light light, float times)
        {
            if (light == null) return;
            Vector2 original;
            if (!LightBase.TryGetValue(light, out original))
            {
                // Light empties the table once it holds more than 512 entries before recording a
                // new one; Glow never does.
                if (LightBase.Count > 512) LightBase.Clear();
                original = new Vector2(light.range, light.intensity);
                LightBase[light] = original;
            }
            // Only range changes here; intensity is left as it is.
            light.range = original.x * times;
        }

        internal static void Glow(Light light, float range, float intensity)
        {
            if (light == null) return;
            Vector2 original;
            if (!LightBase.TryGetValue(light, out original))
            {
                original = new Vector2(light.range, light.intensity);
                LightBase[light] = original;
            }
            // Range and intensity are each multiplied against the recorded base independently.
            light.range = original.x * range;
            light.intensity = original.y * intensity;
        }

        private sealed class Original { public float Range; }
    }

    // The light of the worn lantern, dimmed while its wearer crouches.
    internal sealed class HipGlow : MonoBehaviour
    {
        private Light[] _lights;
        private Character _owner;
        /// <summary>
        /// -1 can't match any computed value, so the first Update always applies.
        /// </summary>
        private float _range = -1f;
        private float _intensity = -1f;

        private void Start()
        {
            // Lights are collected once, inactive ones included, so lights added later are not
            // driven.
            _lights = GetComponentsInChildren<Light>(true);
            // The wearer is the nearest Character above this object; without one the lantern never
            // dims.
            _owner = GetComponentInParent<Character>();
            int active = 0;
            foreach (Light light in _lights)
                if (light != null && light.enabled && light.gameObject.activeInHierarchy) ++active;
            // Diagnostic line counting the lights found and how many are lit right now.
            Plugin.Detail("Hip lantern on " + (_owner != null ? _owner.name : "nothing") + ": " + _lights.Length + " lights, " + active + " shining.");
        }

        private void Update()
        {
            if (_lights == null || _lights.Length == 0) return;
            float times = Lanterns.HipBrightness;
            bool crouching = _owner != null && _owner.IsCrouching();
            // HipBrightness 2 gives range 2× and intensity 1× base standing, or range 0.9× and
            // intensity 0.35× crouching; the setting never raises intensity.
            float range = crouching ? 0.45f * times : times;
            float intensity = crouching ? 0.35f : 1f;
            // Glow runs only when crouch state or the setting changes the values.
            if (Mathf.Approximately(range, _range) && Mathf.Approximately(intensity, _intensity)) return;
            _range = range; _intensity = intensity;
            foreach (Light light in _lights) Lanterns.Glow(light, range, intensity);
        }
    }

    // Scales the range of a lantern piece's lights by the configured reach.
    internal sealed class BrightLight : MonoBehaviour
    {
        private Light[] _lights;
        /// <summary>
        /// -1 is below Reach's minimum of 1, so the first Refresh always applies.
        /// </summary>
        private float _applied = -1f;

        private void Start()
        {
            _lights = GetComponentsInChildren<Light>(true);
            // First Refresh after 0.2 s, then every 3 s, picking up reach changes without
            // per-frame work.
            InvokeRepeating(nameof(Refresh), 0.2f, 3f);
        }

        private void Refresh()
        {
            float times = Lanterns.Reach;
            if (Mathf.Approximately(times, _applied) || _lights == null) return;
            _applied = times;
            foreach (Light light in _lights) Lanterns.Light(light, times);
        }
    }
}
