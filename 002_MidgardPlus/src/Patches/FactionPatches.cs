/*
 * Keeps characters moving and settles who fights whom among factions. A finalizer swallows
 * exceptions from MidgardPlus bodies in the character update, and ZNet's update drives a timed
 * faction tick. Non-player characters rejoin their factions on Awake and are rearmed on Start.
 * IsEnemy is overridden whenever a faction, the hearthguard or a raider is involved. Player damage
 * is reported back to Factions, and faction state is reset when the network shuts down.
 */
namespace MidgardPlus.Patches
{
    using System.Collections.Generic;
    using HarmonyLib;
    using MidgardPlus.Content;
    using UnityEngine;

    [HarmonyPatch]
    internal static class FactionPatches
    {
        /// <summary>
        /// Reference to the humanoid's current attack; it may come back null, which is why the
        /// finalizer checks it before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack?> Swinging =
            SafeAccess.FieldRef<Humanoid, Attack?>("m_currentAttack");

        /// <summary>
        /// Names that have already been logged, so each body name produces one error line.
        /// </summary>
        private static readonly HashSet<string> Tripped = new HashSet<string>();

        // A throw from one character's update is caught here, its swing is dropped, and the
        // rest of the characters carry on.
        [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
        [HarmonyFinalizer]
        private static System.Exception? KeepEveryoneMoving(Humanoid __instance, System.Exception? __exception)
        {
            // Exceptions from bodies that are not MidgardPlus ones, or from no body at all, are
            // passed through unchanged.
            if (__exception is null || __instance == null || !VikingBody.IsViking(__instance))
            {
                return __exception;
            }

            if (Swinging is not null)
            {
                // Clearing the current attack drops the swing that was under way.
                Swinging(__instance) = null;
            }

            string who = __instance.name ?? "a MidgardPlus body";
            if (Tripped.Add(who))
            {
                Plugin.Log.LogError($"A {who} threw while it was swinging. Valheim runs every character from one loop, so that would have stopped every other character on this machine for the frame, the player included. Its swing was dropped and everything else carries on. {__exception}");
            }

            // Returning null swallows the exception.
            return null;
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPostfix]
        private static void FactionTick()
        {
            // Timing brackets every Factions.Tick, once per ZNet update.
            long stamp = Timing.Begin();
            Factions.Tick();
            Timing.Check(stamp, "factions on their tick");
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void FighterRejoins(Character __instance)
        {
            if (__instance != null && !__instance.IsPlayer())
            {
                Factions.Rejoin(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "Start")]
        [HarmonyPostfix]
        private static void FighterRearms(Humanoid __instance)
        {
            if (__instance != null && !__instance.IsPlayer())
            {
                Factions.RearmFighter(__instance);
            }
        }

        /// <summary>
        /// Faction state is cleared before ZNet shuts down.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void ForgetFactions() => Factions.Reset();

        /// <summary>
        /// Both the group and an ordinal "MP_Villager" name prefix must match.
        /// </summary>
        private static bool IsVillager(Character character)
        {
            return character != null
                && character.m_group == "MidgardPlusHearthguard"
                && character.name != null
                && character.name.StartsWith("MP_Villager", System.StringComparison.Ordinal);
        }

        // IsEnemy is how everything else decides who fights whom. With a faction on either
        // side the answer is settled here.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        [HarmonyPrefix]
        private static bool HearthguardRecognizePlayers(Character a, Character b, ref bool __result)
        {
            // With factions off, the game's own IsEnemy decides.
            if (!Factions.On)
            {
                return true;
            }

            int fa = Factions.FactionOf(a);
            int fb = Factions.FactionOf(b);

            // && binds tighter than ||, so this reads as a faction-3 member on either side paired
            // with a villager on the other; such a pair is never enemies.
            if (fa == 3 && IsVillager(b) || fb == 3 && IsVillager(a))
            {
                __result = false;
                return false;
            }

            if (fa != 0 && fb != 0)
            {
                // Both sides have factions: they are enemies only when the factions differ and
                // their relation is 0. Faction 4 against faction 5 with relation 0 gives enemies,
                // while 4 against 4 never does.
                __result = fa != fb && FactionBook.Relation(fa, fb) == 0;
                return false;
            }

            Character? hearthguard = Factions.IsHearthguard(a) ? a : (Factions.IsHearthguard(b) ? b : null);
            Player? person = (a as Player) ?? (b as Player);
            if (hearthguard != null && person != null)
            {
                // Against a player, the hearthguard (faction 1) is hostile on war, and otherwise
                // unless there is peace or the player is friendly to the hearthguard.
                __result = Diplomacy.WarWith(person, 1) || (!Diplomacy.PeaceWith(person, 1) && !Factions.IsFriendlyToHearthguard(person));
                return false;
            }

            if (person == null)
            {
                // With diplomacy on, a raider and a creature without a faction are enemies.
                if (Diplomacy.On && (fa != 0) != (fb != 0)
                    && Diplomacy.IsRaider(fa != 0 ? b : a))
                {
                    __result = true;
                    return false;
                }

                return true;
            }

            // Past this point a player is involved, and other is the nonzero faction, or 0 when
            // neither side has one.
            int other = fa != 0 ? fa : fb;
            if (other == 2)
            {
                // A player sworn friendly to faction 2 is never its enemy; otherwise the game
                // decides.
                if (FactionBook.FriendTo(2, Oaths.Of(person)))
                {
                    __result = false;
                    return false;
                }

                return true;
            }

            if (FactionBook.IsNew(other))
            {
                // For a new faction, war makes enemies; without war, they are enemies unless the
                // player is a friend by oath or at peace.
                __result = Diplomacy.WarWith(person, other) || (!FactionBook.FriendTo(other, Oaths.Of(person)) && !Diplomacy.PeaceWith(person, other));
                return false;
            }

            return true;
        }

        // A player who deals real damage is reported as having struck this character.
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void HearthguardStruck(Character __instance, HitData hit)
        {
            if (!Factions.On || hit is null || __instance == null)
            {
                return;
            }

            Character? attacker = hit.GetAttacker();
            // Only a player attacker whose hit deals a positive total damage counts.
            if (attacker is Player striker && hit.GetTotalDamage() > 0f)
            {
                Factions.ReportStruck(striker, __instance);
            }
        }
    }
}
