using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The ground under the local player's feet changes how they move, through a hidden status effect the game
    /// applies: paved roads and dirt paths are faster, easier on stamina and carry more, and carts on them are
    /// lighter; stone and wood floors are a little quicker; tilled fields are soft going; snow, the Deep North's deep
    /// snow and swamp mud slow, cut the jump and tire; ash wears stamina down. Rain turns dirt and fields to mud.
    /// The numbers below are at strength 1 and scale with it.
    /// </summary>
    [HarmonyPatch]
    internal static partial class GroundEffects
    {
        public static Synced<float> Strength;

        private const string EffectName = "MP_GroundEffect";
        private static SE_Stats _template;
        private static float _next;

        /// <summary>Per ground: speed, run stamina, jump stamina, jump height, carry weight and stamina regen changes.</summary>
        private static readonly Dictionary<string, float[]> Grounds = new Dictionary<string, float[]>
        {
            { "road", new[] { 0.10f, -0.20f, 0f, 0f, 50f, 0f } },
            { "floor", new[] { 0.05f, 0f, 0f, 0f, 0f, 0f } },
            { "field", new[] { -0.05f, 0.10f, 0f, 0f, 0f, 0f } },
            { "snow", new[] { -0.10f, 0.20f, 0.20f, -0.20f, 0f, 0f } },
            { "deep snow", new[] { -0.20f, 0.40f, 0.40f, -0.40f, 0f, 0f } },
            { "mud", new[] { -0.15f, 0.30f, 0.30f, -0.30f, 0f, 0f } },
            { "ash", new[] { 0f, 0f, 0f, 0f, 0f, -0.20f } },
        };

        private static float Now => Mathf.Max(0f, Strength?.Value ?? 0f);

        /// <summary>The ground at a spot: a built floor under it, else the paint of the land, else its biome.</summary>
        internal static string Ground(Vector3 at)
        {
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1f, LayerMask.GetMask("piece")) && hit.collider.GetComponentInParent<WearNTear>() is WearNTear piece)
            {
                return piece.m_materialType is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood or WearNTear.MaterialType.Stone or WearNTear.MaterialType.Marble ? "floor" : null;
            }
            bool wet = EnvMan.instance != null && EnvMan.instance.IsWet();
            Heightmap land = Heightmap.FindHeightmap(at);
            Color paint = land != null ? land.GetPaintMask(at) : Color.black;
            if (paint.b > 0.5f) return "road";
            if (paint.r > 0.5f) return wet ? "mud" : "road";
            if (paint.g > 0.5f) return wet ? "mud" : "field";
            switch (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None)
            {
                case Heightmap.Biome.Mountain: return "snow";
                case Heightmap.Biome.DeepNorth: return "deep snow";
                case Heightmap.Biome.Swamp: return "mud";
                case Heightmap.Biome.AshLands: return "ash";
                default: return null;
            }
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.5f;
            SEMan effects = player.GetSEMan();
            string ground = Now > 0f ? Ground(player.transform.position) : null;
            if (ground == null)
            {
                effects.RemoveStatusEffect(EffectName.GetStableHashCode());
                return;
            }
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<SE_Stats>();
                _template.name = EffectName;
            }
            float[] on = Grounds[ground];
            SE_Stats effect = (SE_Stats)effects.AddStatusEffect(_template);
            effect.m_speedModifier = on[0] * Now;
            effect.m_runStaminaDrainModifier = on[1] * Now;
            effect.m_jumpStaminaUseModifier = on[2] * Now;
            effect.m_jumpModifier = new Vector3(0f, on[3] * Now, 0f);
            effect.m_addMaxCarryWeight = on[4] * Now;
            effect.m_staminaRegenMultiplier = 1f + on[5] * Now;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "UpdateMass")]
        private static void LighterOnRoads(Vagon __instance)
        {
            if (Now > 0f && __instance.m_body != null && Ground(__instance.transform.position) == "road")
            {
                __instance.m_body.mass *= Mathf.Max(0.1f, 1f - 0.2f * Now);
            }
        }
    }
}
