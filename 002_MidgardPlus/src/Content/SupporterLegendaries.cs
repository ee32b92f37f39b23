using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The supporter legendaries: weapons, bows and shields named in honour of the mod's supporters.
    /// Each is cloned from a game item, given its stats, model and powers, and registered; the
    /// finds, casts, shield looks and crescents are then set up for the lot. They come from loot
    /// (rolled by the server while "Supporter legendaries in loot" is on) or from an admin.
    /// </summary>
    [HarmonyPatch]
    internal static partial class SupporterLegendaries
    {
        /// <summary>The server setting "Supporter legendaries in loot".</summary>
        internal static Synced<bool> LootOn;

        public static List<Legend> All = new List<Legend>();
        public static Color HaloRed = new Color(0.92f, 0.08f, 0.12f, 1f);

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Legend> ByShared = new Dictionary<ItemDrop.ItemData.SharedData, Legend>();
        private static readonly Dictionary<string, Legend> ByPrefab = new Dictionary<string, Legend>(StringComparer.Ordinal);
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>Whether legendaries drop from creatures and chests in this world.</summary>
        public static bool Loot => LootOn != null && LootOn.Value;

        /// <summary>
        /// The legendaries matching a word: "all" (or nothing) for every one, else those whose id,
        /// prefab or name holds it, an exact id or prefab first.
        /// </summary>
        public static List<Legend> Find(string wanted)
        {
            List<Legend> found = new List<Legend>();
            string word = (wanted ?? "").Trim();
            if (word.Length == 0 || word.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                found.AddRange(All);
                return found;
            }
            foreach (Legend legend in All)
            {
                if (string.Equals(legend.Id, word, StringComparison.OrdinalIgnoreCase) || string.Equals(legend.Prefab, word, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(legend);
                    return found;
                }
            }
            string plain = Plain(word);
            foreach (Legend legend in All)
            {
                if (Plain(legend.Id).Contains(plain) || Plain(legend.Prefab).Contains(plain) || Plain(NameOf(legend)).Contains(plain))
                {
                    found.Add(legend);
                }
            }
            return found;
        }

        private static string Plain(string text)
        {
            StringBuilder plain = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (char.IsLetterOrDigit(c))
                {
                    plain.Append(char.ToLowerInvariant(c));
                }
            }
            return plain.ToString();
        }

        /// <summary>The legendary's name in the player's language, its English name where the table has none.</summary>
        public static string NameOf(Legend legend)
        {
            if (legend == null)
            {
                return "";
            }
            string name = Loc.T(legend.NameKey);
            return name == legend.NameKey && !string.IsNullOrEmpty(legend.NameEnglish) ? legend.NameEnglish : name;
        }

        public static Legend Of(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null && ByShared.TryGetValue(shared, out Legend legend) ? legend : null;
        }

        public static Legend Of(ItemDrop.ItemData item) => item == null ? null : Of(item.m_shared);

        /// <summary>The legendary of a prefab name, or null.</summary>
        internal static Legend OfPrefab(string prefab)
        {
            return prefab != null && ByPrefab.TryGetValue(prefab, out Legend legend) ? legend : null;
        }

        /// <summary>
        /// Builds every legendary from its definition, arms its powers and registers it; then indexes
        /// the finds and the casts and sets up the shield looks and the crescents.
        /// </summary>
        public static void Register()
        {
            List<string> problems = new List<string>();
            List<Legend> loaded = LegendDefinitions.Load(problems);
            foreach (string problem in problems)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + problem);
            }
            foreach (Legend legend in loaded)
            {
                try
                {
                    if (Make(legend))
                    {
                        All.Add(legend);
                    }
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("Supporter legendaries: " + legend.Prefab + " could not be made, so it is left out", ex);
                }
            }
            LegendFinds.Rebuild(All);
            LegendCasts.Allow(All);
            CrescentPowers.Listen();
            Plugin.Log.LogInfo("Supporter legendaries: " + All.Count.ToString(CultureInfo.InvariantCulture) + " registered.");
        }

        private static bool Make(Legend legend)
        {
            if (ByPrefab.ContainsKey(legend.Prefab))
            {
                return false;
            }
            GameObject source = PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop sourceDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (sourceDrop == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Base + " to make " + legend.Prefab + " from, so it is left out. Everything else is unaffected.");
                return false;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(legend.Prefab, source);
            if (made == null)
            {
                return false;
            }
            ItemDrop drop = made.GetComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = made;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Loc.Token(legend.NameKey);
            shared.m_description = Loc.Token(legend.DescKey);
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;
            Stats(shared, legend);
            Sprite icon = SpriteOf(legend.IconBundle, legend.Icon ?? legend.Prefab);
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
            Shape(made, legend);
            legend.Made = made;
            ByShared[shared] = legend;
            ByPrefab[legend.Prefab] = legend;

            StringBuilder powers = new StringBuilder();
            LegendWaking.BeginForge();
            try
            {
                powers.Append(LegendPowers.Arm(shared, legend));
                powers.Append(LegendLibrary.Forge(legend, made, shared));
            }
            finally
            {
                LegendWaking.EndForge();
            }
            AnimusSkjoldr.Dress(legend, made);

            if (!ItemManager.Instance.AddItem(new CustomItem(made, false, new ItemConfig())))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be added to the game's items.");
            }
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " from " + legend.Base + powers + ".");
            return true;
        }

        /// <summary>The stats of the legend's tier: its physical share in the base item's kind of blow, its element, durability and block.</summary>
        private static void Stats(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            LegendTier tier = legend.Tier;
            if (tier == null)
            {
                return;
            }
            HitData.DamageTypes damage = default(HitData.DamageTypes);
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Bow:
                    damage.m_pierce = tier.Physical;
                    break;
                case ItemDrop.ItemData.ItemType.Shield:
                    damage.m_blunt = tier.Physical;
                    break;
                default:
                    damage.m_slash = tier.Physical;
                    break;
            }
            switch (legend.Element)
            {
                case HitData.DamageType.Fire: damage.m_fire += tier.Element; break;
                case HitData.DamageType.Frost: damage.m_frost += tier.Element; break;
                case HitData.DamageType.Poison: damage.m_poison += tier.Element; break;
                case HitData.DamageType.Spirit: damage.m_spirit += tier.Element; break;
                case HitData.DamageType.Lightning: damage.m_lightning += tier.Element; break;
                case HitData.DamageType.Blunt: damage.m_blunt += tier.Element; break;
                case HitData.DamageType.Pierce: damage.m_pierce += tier.Element; break;
                default: damage.m_slash += tier.Element; break;
            }
            damage.m_chop = tier.Chop;
            shared.m_damages = damage;
            shared.m_useDurability = true;
            shared.m_maxDurability = tier.Durability;
            shared.m_blockPower = tier.Block;
            if (tier.BlockForce >= 0f) shared.m_deflectionForce = tier.BlockForce;
            if (tier.Parry >= 0f) shared.m_timedBlockBonus = tier.Parry;
            if (tier.Weight >= 0f) shared.m_weight = tier.Weight;
            if (tier.Armor >= 0f) shared.m_armor = tier.Armor;
        }

        /// <summary>
        /// A legend's icon from its bundle. The bundle is not shipped, so every icon is a blank
        /// placeholder of its own name.
        /// </summary>
        public static Sprite SpriteOf(string iconBundle, object icon)
        {
            string name = icon as string ?? (icon as UnityEngine.Object)?.name;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string key = (iconBundle ?? "") + "/" + name;
            if (!Sprites.TryGetValue(key, out Sprite sprite))
            {
                Texture2D blank = new Texture2D(2, 2);
                sprite = Sprite.Create(blank, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                Sprites[key] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// Puts a legend's own model from its bundle on the item, turned by its <see cref="Legend.ModelTurn"/>.
        /// The bundle is not shipped, so the model is a blank placeholder of its own name: the part's placeholder
        /// model where it ships one (the Skjoldr's carries its eyes and rim), else an empty mesh.
        /// </summary>
        private static void Shape(GameObject made, Legend legend)
        {
            if (string.IsNullOrEmpty(legend.Model))
            {
                return;
            }
            string key = (legend.ModelBundle ?? "") + "/" + legend.Model;
            if (!Models.TryGetValue(key, out Mesh mesh))
            {
                mesh = PlaceholderModels.Read(legend.Model) ?? new Mesh { name = legend.Model, isReadable = true };
                Models[key] = mesh;
            }
            GameObject model = new GameObject(legend.Model);
            model.transform.SetParent(made.transform, false);
            model.transform.localRotation = Quaternion.Euler(legend.ModelTurn);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
        }

        private static readonly Dictionary<string, Mesh> Models = new Dictionary<string, Mesh>();

        /// <summary>A line for the log, said once for each key.</summary>
        public static void Tell(string key, string text)
        {
            if (Told.Add(key ?? ""))
            {
                Plugin.Log.LogInfo("Supporter legendaries: " + text);
            }
        }

        /// <summary>A legendary's tooltip: its growth and stage, its glow, and the lines of its powers.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            Legend legend = Of(item);
            if (legend == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder(__result);
            if (legend.Grow != null)
            {
                text.Append('\n').Append(LegendWaking.Line(item, legend));
            }
            string glow = LegendGlow.Line(item);
            if (!string.IsNullOrEmpty(glow))
            {
                text.Append('\n').Append(glow);
            }
            string powers = LegendPowers.Describe(item, legend);
            if (powers.Length > 0)
            {
                text.Append('\n').Append(powers);
            }
            __result = text.ToString();
        }
    }
}
