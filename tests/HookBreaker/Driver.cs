// Test helper for tests/MidgardPatchReportTests.cs: another mod in the same game that breaks
// Humanoid.EquipBestWeapon, which MidgardPlus hooks. Its GUID sorts before "midgardplus", so the
// Chainloader (dependency order, then GUID order) loads it first. Its transpiler lets its own patch
// through and throws each time Harmony builds the method again, as when MidgardPlus patches it.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace HookBreaker
{
    [BepInPlugin("hookbreaker.tests", "Hook breaker", "1.0.0")]
    public sealed class Driver : BaseUnityPlugin
    {
        private static int runs;

        private void Awake()
        {
            new Harmony("hookbreaker.tests").Patch(AccessTools.Method(typeof(Humanoid), "EquipBestWeapon"), transpiler: new HarmonyMethod(typeof(Driver), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            if (++runs > 1) throw new InvalidOperationException("Humanoid.EquipBestWeapon is held by the hook breaker.");
            return code;
        }
    }
}
