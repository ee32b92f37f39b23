/*
 * Adjusts player vitals through Harmony patches on game methods, each of which falls back to the
 * game's own behaviour when its setting is absent or at its neutral value. The patches cover regen
 * multipliers, base stat bonuses, comfort and rested duration, a full restore on waking, workbench
 * extension reach, two wet-effect modes and a double-tap dodge. Prefix and postfix pairs hand
 * saved values across each call through __state and put them back afterwards, so a change never
 * builds up across calls. Smooth healing, the dodge detector and the comfort list keep their state
 * in static fields. Extension reach also re-applies on ConfigSync.Changed, but only once Init has
 * subscribed to it.
 */
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Content;
using System.Runtime.CompilerServices;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Player vitals, food timing, resting, station reach, status-effect
    /// behaviour, and the double-tap dodge. All switchable in configuration.
    /// </summary>
    [HarmonyPatch]
    internal static class VitalsPatches
    {
        /// <summary>
        /// Divides the food regen over its interval: with 20 regen from food and a frame dt of 0.5
        /// s, 20 * 0.5 / 10 = 1 health joins the pending heal.
        /// </summary>
        private const float FoodRegenInterval = 10f;
        private const float SmoothHealStep = 1f;
        /// <summary>
        /// There is one pair of accumulators, not one per player, which holds because SmoothRegen
        /// returns early for anyone but the local player; both are always reset together.
        /// </summary>
        private static float _smoothPending;
        private static float _smoothElapsed;

        /// <summary>
        /// Compared ordinally with the WetEffect setting; any other value, including an empty or
        /// missing setting, leaves the wet effect as the game has it.
        /// </summary>
        private const string WetNoPenalty = "No penalty";
        private const string WetNever = "Never applied";

        /// <summary>
        /// Each call adds another subscription, but a repeated run gives the same reach because
        /// ApplyExtension always scales from the stored original distance.
        /// </summary>
        internal static void Init()
        {
            ConfigSync.Changed += ApplyExtensions;
        }

        /// <summary>
        /// Reads SEMan's private owner through a field ref and returns false when that ref could
        /// not be resolved, so the regen and wet patches then leave creatures alone as well.
        /// </summary>
        private static bool ForPlayer(SEMan seman)
        {
            Character owner = seman != null && SemanOwner != null ? SemanOwner(seman) : null;
            return owner != null && owner.IsPlayer();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static void ScaleHealthRegen(SEMan __instance, ref float regenMultiplier)
        {
            // A negative setting is floored to 0, which stops regen rather than inverting it; the
            // result stacks with other effects, e.g. an existing 0.5 with a setting of 1.5 gives
            // 0.75.
            if (Plugin.HealthRegenMultiplier == null || !ForPlayer(__instance)) return;
            regenMultiplier *= Mathf.Max(0f, Plugin.HealthRegenMultiplier.Value);
        }

        // Heals the food regen in small steps instead of in one lump every ten
        // seconds. The vanilla timer is held at zero while this is on.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        private static void SmoothRegen(Player __instance, float dt, bool forceUpdate)
        {
            // A forced update and every player but the local one go straight to the game's own
            // food update untouched.
            if (forceUpdate || __instance == null || FoodRegenTimer == null ||
                __instance != Player.m_localPlayer ||
                Plugin.SmoothHealthRegen == null || !Plugin.SmoothHealthRegen.Value) return;

            // The prefix returns void, so UpdateFood always runs after it; zeroing its timer first
            // each frame is what keeps the one-lump heal from firing on top of the smooth one.
            FoodRegenTimer(__instance) = 0f;
            // Dropping the accumulators at full health or death means a stored heal is never
            // dumped later on.
            if (dt <= 0f || __instance.IsDead() || __instance.GetHealth() >= __instance.GetMaxHealth())
            {
                _smoothPending = 0f;
                _smoothElapsed = 0f;
                return;
            }

            // Starting at 1 and passing through ModifyHealthRegen brings in every regen modifier,
            // ScaleHealthRegen included, so smooth healing honours the same multiplier.
            float eaten = 0f, modified = 1f;
            foreach (Player.Food food in __instance.GetFoods())
                eaten += food.m_item.m_shared.m_foodRegen;
            if (eaten <= 0f)
            {
                _smoothPending = 0f;
                _smoothElapsed = 0f;
                return;
            }
            __instance.GetSEMan().ModifyHealthRegen(ref modified);
            // Example: foods giving 6 and 4 regen sum to 10; with a modifier of 1.5 and dt of
            // 0.02, each frame adds 10 * 1.5 * 0.02 / 10 = 0.03, about 1.5 health per flush.
            _smoothPending += Mathf.Max(0f, eaten * modified * dt / FoodRegenInterval);
            _smoothElapsed += dt;
            // Flush at most once per second.
            if (_smoothElapsed < SmoothHealStep) return;
            // The accumulators are cleared before Heal is called, so each pending amount is
            // applied only once.
            float pending = _smoothPending;
            _smoothPending = 0f;
            _smoothElapsed = 0f;
            if (pending > 0f) __instance.Heal(pending, false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static void ScaleEitrRegen(SEMan __instance, ref float eitrMultiplier)
        {
            // Same rule as health regen: a negative setting is floored to 0 and the result
            // multiplies into the existing eitr multiplier.
            if (Plugin.EitrRegenMultiplier == null || !ForPlayer(__instance)) return;
            eitrMultiplier *= Mathf.Max(0f, Plugin.EitrRegenMultiplier.Value);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static void AddBaseStats(ref float hp, ref float stamina, ref float eitr)
        {
            // There is no instance check, so this applies to every player's totals; health and
            // stamina never drop below 1 and eitr never below 0, e.g. 25 hp with a bonus of -40
            // gives 1.
            if (Plugin.BaseHealthBonus != null) hp = Mathf.Max(1f, hp + Plugin.BaseHealthBonus.Value);
            if (Plugin.BaseStaminaBonus != null) stamina = Mathf.Max(1f, stamina + Plugin.BaseStaminaBonus.Value);
            if (Plugin.BaseEitrBonus != null) eitr = Mathf.Max(0f, eitr + Plugin.BaseEitrBonus.Value);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.GetNearbyComfortPieces))]
        private static bool WiderComfort(Vector3 point, ref System.Collections.Generic.List<Piece> __result)
        {
            // The multiplier is clamped to 0.5 to 10 and scales a 10 m radius, so 2 searches 20 m;
            // at about 1 the game's own search runs instead.
            if (Plugin.ComfortRangeMultiplier == null) return true;
            float multiplier = Mathf.Clamp(Plugin.ComfortRangeMultiplier.Value, 0.5f, 10f);
            if (Mathf.Approximately(multiplier, 1f)) return true;
            // The returned list is the same static instance every time, so the next call clears
            // what an earlier caller was handed.
            ComfortPieces.Clear();
            Piece.GetAllComfortPiecesInRadius(point, 10f * multiplier, ComfortPieces);
            __result = ComfortPieces;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel),
            new[] { typeof(bool), typeof(Vector3) })]
        private static void ExtraComfort(ref int __result)
        {
            // Only a positive bonus counts, and it is capped at 20: 35 adds 20, while 0 or less
            // adds nothing.
            if (Plugin.ComfortLevelBonus != null && Plugin.ComfortLevelBonus.Value > 0)
                __result += Mathf.Clamp(Plugin.ComfortLevelBonus.Value, 0, 20);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        private static void LongerRest(SE_Rested __instance, out float[] __state)
        {
            // Scales both durations only for the length of UpdateTTL: a base of 100 with a
            // multiplier of 2 reads 200 inside the call, and RestoreRest puts back 100.
            __state = null;
            if (__instance == null || Plugin.RestedDurationMultiplier == null) return;
            float multiplier = Mathf.Clamp(Plugin.RestedDurationMultiplier.Value, 0.1f, 10f);
            if (Mathf.Approximately(multiplier, 1f)) return;
            __state = new[] { __instance.m_baseTTL, __instance.m_TTLPerComfortLevel };
            __instance.m_baseTTL *= multiplier;
            __instance.m_TTLPerComfortLevel *= multiplier;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        private static void RestoreRest(SE_Rested __instance, float[] __state)
        {
            // A null state means the prefix changed nothing, so there is nothing to restore.
            if (__instance != null && __state != null)
            {
                __instance.m_baseTTL = __state[0];
                __instance.m_TTLPerComfortLevel = __state[1];
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static void RememberSleep(Player __instance, out bool __state)
        {
            // Captures the sleeping flag before SetSleeping changes it, so the postfix can tell a
            // real wake-up, asleep before and sleep now false, from any other call.
            __state = __instance != null && Sleeping != null && Sleeping(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static void WakeRestored(Player __instance, bool sleep, bool __state)
        {
            if (!__state || sleep || __instance == null || __instance != Player.m_localPlayer ||
                Plugin.WakeFullyRestored == null || !Plugin.WakeFullyRestored.Value) return;
            // Heals only the missing amount, floored at 0, then fills stamina and eitr by their
            // maximums.
            __instance.Heal(Mathf.Max(0f, __instance.GetMaxHealth() - __instance.GetHealth()), false);
            __instance.AddStamina(__instance.GetMaxStamina());
            __instance.AddEitr(__instance.GetMaxEitr());
            Plugin.Log.LogInfo("Woke up fully restored.");
        }

        // --- Workbench extension reach ------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.Awake))]
        private static void WiderExtension(StationExtension __instance)
        {
            ApplyExtension(__instance);
        }

        /// <summary>
        /// The first value seen for each extension is stored, so every apply scales from that
        /// original: a range of 5 set to 3 gives 15, and a later setting of 2 gives 10, not 30.
        /// </summary>
        private static void ApplyExtension(StationExtension extension)
        {
            if (extension == null || Plugin.WorkbenchExtensionRangeMultiplier == null) return;
            var original = ExtensionBase.GetValue(extension, e => new Original { Value = e.m_maxStationDistance });
            extension.m_maxStationDistance = original.Value *
                Mathf.Clamp(Plugin.WorkbenchExtensionRangeMultiplier.Value, 1f, 10f);
        }

        private static void ApplyExtensions()
        {
            // Skips the full scene scan unless ConfigSync.Touches reports the reach setting.
            if (!ConfigSync.Touches(Plugin.WorkbenchExtensionRangeMultiplier)) return;
            foreach (var extension in Object.FindObjectsOfType<StationExtension>())
                ApplyExtension(extension);
        }

        // --- Wet effect behaviour -----------------------------------------

        private static string WetMode() { return Plugin.WetEffect == null ? "" : Plugin.WetEffect.Value ?? ""; }

        /// <summary>
        /// True only for an SE_Wet on a player while the mode is "No penalty"; the three SE_Stats
        /// prefixes below use this to skip their methods.
        /// </summary>
        private static bool WetPenaltyOff(StatusEffect effect)
        {
            if (!(effect is SE_Wet) ||
                !string.Equals(WetMode(), WetNoPenalty, System.StringComparison.Ordinal)) return false;
            Character owner = effect.m_character;
            return owner != null && owner.IsPlayer();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static bool NeverWet(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            // Only a wet effect added to a player in "Never applied" mode is stopped; the caller
            // then receives null and the game's method is skipped.
            if (statusEffect == null ||
                !string.Equals(WetMode(), WetNever, System.StringComparison.Ordinal) ||
                !ForPlayer(__instance)) return true;
            if (statusEffect.NameHash() != SEMan.s_statusEffectWet) return true;
            __result = null;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Stats), "ModifySpeed")]
        private static bool WetDoesNotSlow(SE_Stats __instance) { return !WetPenaltyOff(__instance); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
        private static bool WetDoesNotHoldStaminaBack(SE_Stats __instance) { return !WetPenaltyOff(__instance); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Stats), "ModifyRunStaminaDrain")]
        private static bool WetDoesNotCostStamina(SE_Stats __instance) { return !WetPenaltyOff(__instance); }

        // --- Double-tap dodge ----------------------------------------------

        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");
        /// <summary>
        /// A ref or delegate here can be null when its member cannot be found, which is why every
        /// use checks for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> Sleeping =
            SafeAccess.FieldRef<Player, bool>("m_sleeping");
        private static readonly AccessTools.FieldRef<Player, float> FoodRegenTimer =
            SafeAccess.FieldRef<Player, float>("m_foodRegenTimer");
        private static readonly System.Action<Player, Vector3> DodgeToward =
            SafeAccess.Call<System.Action<Player, Vector3>>(typeof(Player), "Dodge");
        private static readonly System.Collections.Generic.List<Piece> ComfortPieces =
            new System.Collections.Generic.List<Piece>();
        /// <summary>
        /// Holds each extension's original reach without keeping the extension alive; an entry goes
        /// away with its extension.
        /// </summary>
        private static readonly ConditionalWeakTable<StationExtension, Original> ExtensionBase =
            new ConditionalWeakTable<StationExtension, Original>();

        /// <summary>
        /// The order matters: the direction switch maps index 0 to forward, 1 to back, 2 to left
        /// and 3 to right, and the four arrays below are parallel to it.
        /// </summary>
        private static readonly string[] DodgeButtons = { "Forward", "Backward", "Left", "Right" };
        /// <summary>
        /// -1 means no tap is waiting; taps are only counted when this value is above 0.
        /// </summary>
        private static readonly float[] LastTap = { -1f, -1f, -1f, -1f };
        private static readonly bool[] Held = new bool[4];
        private static readonly float[] PressedAt = new float[4];
        private static readonly float[] ReleasedAt = new float[4];

        private static readonly int DoubleTapDodgeTiming = Timing.Part("Double tap dodge after Player.Update");
        /// <summary>
        /// A tap must be held at most 0.25 s, and a gap shorter than 0.04 s between release and
        /// press is treated as bounce.
        /// </summary>
        private const float TapLongest = 0.25f;
        private const float ReleaseShortest = 0.04f;
        // Widest gap between two clean taps, plus any skill bonus.
        private static float DoubleTapWindow {
            // With no skill bonus, the second press must come within 0.3 s of the first tap's
            // release.
            get { return 0.3f + MidgardPlus.Content.CombatSkills.TapWindowBonus(); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void DoubleTapDodge(Player __instance)
        {
          // The finally block records the timing on every early return as well.
          long t0 = Timing.Begin();
          try
          {
            if (Plugin.DoubleTapDodge == null || !Plugin.DoubleTapDodge.Value ||
                DodgeToward == null || __instance == null || __instance != Player.m_localPlayer) return;

            if (Ui.Busy() || GameCamera.InFreeFly() || __instance.IsDead() || __instance.IsAttached()) return;

            float now = Time.time;
            for (int i = 0; i < DodgeButtons.Length; i++)
            {
                // Only changes of button state are handled, so holding a button does nothing after
                // its first frame.
                bool down = ZInput.GetButton(DodgeButtons[i]);
                if (down == Held[i]) continue;
                Held[i] = down;

                if (!down)
                {
                    ReleasedAt[i] = now;
                    // Example: pressed at 1.00 and released at 1.20 gives 0.20, within 0.25, so
                    // the tap is kept at 1.20; a release at 1.40 drops it.
                    LastTap[i] = (now - PressedAt[i]) <= TapLongest ? now : -1f;
                    continue;
                }

                // A press 0.02 s after a release is not fresh, so it clears any waiting tap.
                bool freshPress = (now - ReleasedAt[i]) >= ReleaseShortest;
                PressedAt[i] = now;
                if (!freshPress) { LastTap[i] = -1f; continue; }

                // Example: a tap kept at 1.20 and a fresh press at 1.40 is 0.20 apart, inside 0.3,
                // so the player dodges; the logged gap measures the same interval.
                if (LastTap[i] > 0f && (now - LastTap[i]) <= DoubleTapWindow)
                {
                    // Clearing the tap means a third press needs a new pair of taps.
                    LastTap[i] = -1f;

                    // Escape the way the camera is facing, or the way the
                    // character is, when there is no camera.
                    Transform look = GameCamera.instance != null
                        ? GameCamera.instance.transform
                        : __instance.transform;
                    // Both axes are flattened to the ground; when a view straight up or down
                    // leaves them near zero, no dodge happens, and the tap is already used up.
                    Vector3 forward = look.forward; forward.y = 0f;
                    Vector3 right = look.right; right.y = 0f;
                    if (forward.sqrMagnitude < 0.01f || right.sqrMagnitude < 0.01f) return;
                    forward.Normalize(); right.Normalize();

                    Vector3 direction;
                    switch (i)
                    {
                        case 0: direction = forward; break;
                        case 1: direction = -forward; break;
                        case 2: direction = -right; break;
                        default: direction = right; break;
                    }

                    // Returning after the first dodge allows only one direction per frame.
                    DodgeToward(__instance, direction);
                    Plugin.Log.LogInfo("Double tap to dodge: " + DodgeButtons[i] +
                        ", taps " + (now - ReleasedAt[i]).ToString("0.00") + " s apart.");
                    return;
                }
            }
          }
          finally { Timing.Add(DoubleTapDodgeTiming, t0); }
        }
        /// <summary>
        /// A class wrapper, because ConditionalWeakTable accepts only reference-type values and
        /// cannot hold a bare float.
        /// </summary>
        private sealed class Original { public float Value; }
    }
}
