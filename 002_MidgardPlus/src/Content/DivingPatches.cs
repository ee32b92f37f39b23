using HarmonyLib;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Hooks diving into the game: around the swim step (Diving steers the body after the game's step, easing from
    /// the vertical speed the step started with), the camera's hold above the water (skipped while diving keeps the
    /// camera under) and the weather's fog (tinted while the camera is under water).
    /// </summary>
    [HarmonyPatch]
    internal static class DivingPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void BeforeSwim(Character __instance, out float __state)
        {
            __state = Diving.BeforeSwim(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void AfterSwim(Character __instance, float __state, float dt)
        {
            Diving.AfterSwim(__instance, __state, dt);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "KeepAboveWater")]
        private static bool CameraAboveWater()
        {
            return !Diving.KeepCameraUnder();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment")]
        private static void Fog()
        {
            Diving.ApplyFog();
        }
    }
}
