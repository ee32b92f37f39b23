using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The legendaries' shared kit: prefabs by name, tinted copies of the game's projectiles and
    /// looks, energy materials, the weapon's might and a rolled share of it, shots loosed for a
    /// power, and the player's messages.
    /// </summary>
    internal static partial class LegendKit
    {
        private static readonly string[] Shaders = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended Premultiply", "Sprites/Default", "Unlit/Color" };
        private static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };
        private static readonly Dictionary<Color, Material> Energies = new Dictionary<Color, Material>();
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Whether a window has the keyboard, so a held key is not a power's.</summary>
        public static bool Busy(Player player) => Ui.Busy();

        /// <summary>
        /// A copy of a game prefab under the legend's name, painted in its colour and registered;
        /// the copy already made is reused. Null (with a warning once) when the game lacks the source.
        /// </summary>
        public static GameObject Clone(string name, string source, Color colour, float glow, float lamp)
        {
            GameObject made = Prefab(name);
            if (made != null)
            {
                return made;
            }
            GameObject from = Prefab(source);
            if (from == null)
            {
                if (Warned.Add(source ?? ""))
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " to make " + name + " from, so that power goes without it. Everything else is unaffected.");
                }
                return null;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (made == null)
            {
                return null;
            }
            Paint(made, colour, glow, lamp);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        /// <summary>Soaks a look in one colour: its materials and its lights.</summary>
        public static void Drench(GameObject made, Color tint, float glow)
        {
            Paint(made, tint, glow, 0f);
        }

        /// <summary>A glowing material in one colour, shared by every caller asking for that colour.</summary>
        public static Material Energy(Color tone)
        {
            if (Energies.TryGetValue(tone, out Material known) && known != null)
            {
                return known;
            }
            Shader shader = null;
            for (int i = 0; i < Shaders.Length && shader == null; i++)
            {
                shader = Shader.Find(Shaders[i]);
            }
            Material material = new Material(shader ?? Shader.Find("Standard"));
            material.name = "MP_LegendEnergy";
            foreach (string slot in Tints)
            {
                if (material.HasProperty(slot))
                {
                    material.SetColor(slot, tone);
                }
            }
            material.EnableKeyword("_EMISSION");
            material.renderQueue = 3100;
            Energies[tone] = material;
            return material;
        }

        /// <summary>The spot raised to the ground where it would sit below it.</summary>
        public static Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance != null)
            {
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            }
            return at;
        }

        /// <summary>The weapon's might: its eight combat damage types summed, grown and balanced.</summary>
        public static float Might(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            HitData.DamageTypes damage = item.GetDamage();
            return damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        /// <summary>Paints a look: every material tinted and glowing, every light in the colour, and a lamp of that range when asked.</summary>
        public static void Paint(GameObject made, Color colour, float glow, float lamp)
        {
            if (made == null)
            {
                return;
            }
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials ?? new Material[0])
                {
                    if (material != null)
                    {
                        Tint(material, colour, glow);
                    }
                }
            }
            Light[] lights = made.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                light.color = colour;
            }
            if (lamp > 0f && lights.Length == 0)
            {
                Light light = made.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = colour;
                light.range = lamp;
                light.intensity = 1.5f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>A prefab by name, the mod's own or the game's; null when there is none.</summary>
        public static GameObject Prefab(string name)
        {
            return string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>Paints a shown look again in a new colour.</summary>
        public static void Repaint(GameObject shown, Color colour, float glow)
        {
            Paint(shown, colour, glow, 0f);
        }

        /// <summary>A rolled share of the weapon's might, by the wielder's skill with it.</summary>
        public static float Roll(Player player, ItemDrop.ItemData held, float share)
        {
            if (player == null || held == null)
            {
                return 0f;
            }
            return Might(held) * share * player.GetRandomSkillFactor(held.m_shared.m_skillType);
        }

        /// <summary>A line in the corner for the local player.</summary>
        public static void Say(Player player, string key, params object[] args)
        {
            if (player != null && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(key, args));
            }
        }

        /// <summary>A line in the middle of the screen for the local player.</summary>
        public static void Shout(Player player, string key)
        {
            if (player != null && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(key));
            }
        }

        /// <summary>Looses one shot of a power's prefab from a spot along the aim, with its damage, push and life.</summary>
        public static Projectile Shoot(GameObject made, Player player, ItemDrop.ItemData item, Vector3 from, Vector3 aim, float speed, HitData.DamageTypes damage, float push, float ttl)
        {
            if (made == null || player == null)
            {
                return null;
            }
            Vector3 toward = aim.sqrMagnitude > 0.0001f ? aim.normalized : player.transform.forward;
            GameObject shot = UnityEngine.Object.Instantiate(made, from, Quaternion.LookRotation(toward));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile == null)
            {
                UnityEngine.Object.Destroy(shot);
                return null;
            }
            projectile.m_ttl = ttl;
            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_pushForce = push;
            hit.SetAttacker(player);
            projectile.Setup(player, toward * speed, -1f, hit, item, null);
            return projectile;
        }

        /// <summary>Tints one material in a colour, its glow that colour times the strength.</summary>
        public static void Tint(Material material, Color colour, float glow)
        {
            if (material == null)
            {
                return;
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", colour);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", colour);
            }
            if (glow > 0f && material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", colour * glow);
                material.EnableKeyword("_EMISSION");
            }
        }

        /// <summary>The projectile's flight, to be read and turned in place; null when the game has no such field.</summary>
        public static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Vector3> Velocity = SafeAccess.FieldRef<Projectile, Vector3>("m_vel");

        /// <summary>A power that failed, said once in the log for each kind of failure.</summary>
        public static void Warn(string what, Exception ex)
        {
            if (Warned.Add(what ?? ""))
            {
                Plugin.Log.LogWarning(what + ": " + (ex != null ? ex.Message : "") + ". Everything else carries on.");
            }
        }

        /// <summary>The character a collider belongs to, or null.</summary>
        public static Character Struck(Collider met)
        {
            return met != null ? met.GetComponentInParent<Character>() : null;
        }
    }
}
