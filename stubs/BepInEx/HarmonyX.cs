// Stand-in for the one HarmonyX member the code calls that Lib.Harmony lacks (the mod loader ships
// HarmonyX; this build uses the served Lib.Harmony package).
namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
