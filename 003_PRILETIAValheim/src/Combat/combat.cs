/*
 * Captures combat events for creatures this client owns and defines pure rules for judging them.
 * Harmony patches on Character.ApplyDamage and Character.OnDeath call Observe. Observe accepts
 * only owned, non-player, untamed bosses or hostile-faction creatures and builds a
 * CombatObservation, which the patch passes out through the static Emit delegate. Enabled gates
 * every hook and Error receives failures. The damage patch reads health in its prefix and hands it
 * to its postfix through Harmony's __state, so damage is measured as health actually lost.
 * CombatRules holds helpers for boss phase names, hit timing windows and eligibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace PRILETIA.Valheim.Combat {
/// <summary>One safe, player-damage observation or owner death report.</summary>
internal sealed class CombatObservation {
    /// <summary>
    /// A new random id per observation; the "N" format gives 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "";
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public long World { get; set; }
    public long EntityUser { get; set; }
    public uint EntityId { get; set; }
    public int Prefab { get; set; }
    public long ActorUser { get; set; }
    public uint ActorId { get; set; }
    /// <summary>
    /// Set by the damage prefix: PlayerDamage when the attacker is a player, UnknownDamage when the
    /// hit has no attacker at all.
    /// </summary>
    public bool PlayerDamage { get; set; }
    public bool UnknownDamage { get; set; }
    public double Damage { get; set; }
    public double AgeSeconds { get; set; }
    /// <summary>
    /// Realtime clock value at creation, left out of the JSON; the reporter turns it into
    /// AgeSeconds at send time.
    /// </summary>
    [JsonIgnore] public float LocalTime { get; set; }
}

public static class CombatRules {
    public const string DefaultBossFinals = "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,FrozenKing_p3,MP_Mosskin,MP_Vordr,MP_Gravejarl,MP_Ulfarr,MP_Bokr,MP_Thogn,MP_RedOne";
    /// <summary>
    /// FrozenKing and FrozenKing_p2 count as intermediate phases, while FrozenKing_p3 is the name
    /// in the default final list.
    /// </summary>
    public static bool Intermediate(string prefab) => prefab == "FrozenKing" || prefab == "FrozenKing_p2";
    /// <summary>
    /// Maps both later phase names to the base name, e.g. FrozenKing_p3 becomes FrozenKing; any
    /// other name is returned unchanged.
    /// </summary>
    public static string Canonical(string prefab) => prefab == "FrozenKing_p2" || prefab == "FrozenKing_p3" ? "FrozenKing" : prefab;
    /// <summary>
    /// A hit counts if it lies from 60 seconds (300 for a boss) before the death up to 1 second
    /// after it, e.g. death at 12:00:00 accepts non-boss hits from 11:59:00 to 12:00:01.
    /// </summary>
    public static bool Recent(DateTime hit, DateTime death, bool boss) => hit <= death.AddSeconds(1) && hit >= death.AddSeconds(boss ? -300 : -60);
    /// <summary>
    /// Requires an owner death, coverage, no unknown damage and 1 to 32 contributions, and every
    /// native entry must appear among the contributors; an empty native list passes that last
    /// check.
    /// </summary>
    public static bool Eligible(bool ownerDeath, bool covered, bool unknown, int count, IEnumerable<string> contributors, IEnumerable<string> native) =>
        ownerDeath && covered && !unknown && count > 0 && count <= 32 && native.All(contributors.Contains);
}

internal static class CombatHooks {
    /// <summary>
    /// The reporter sets these; while Enabled is null or returns false, Observe returns null and no
    /// hook emits anything.
    /// </summary>
    public static Func<bool> Enabled;
    public static Action<CombatObservation> Emit;
    public static Action<string> Error;
    /// <summary>
    /// Carries the pre-damage health and the partly filled observation from the prefix to the
    /// postfix of the same call.
    /// </summary>
    private sealed class Before { public float Health; public CombatObservation Observation; }

    private static CombatObservation Observe(Character character, string kind) {
        if (Enabled?.Invoke() != true || character == null || character.IsPlayer() || character.IsTamed()) return null;
        ZNetView view = character.GetComponent<ZNetView>();
        // Only the client that owns the creature's ZDO reports it, so other clients that see the
        // same creature stay silent.
        if (view == null || !view.IsOwner()) return null; ZDO zdo = view.GetZDO();
        if (zdo == null || !zdo.IsValid() || zdo.m_uid.IsNone()) return null;
        Character.Faction faction = character.GetFaction();
        // A non-boss must belong to one of the listed factions; any other faction is dropped.
        if (!character.IsBoss() && faction != Character.Faction.ForestMonsters && faction != Character.Faction.Undead &&
            faction != Character.Faction.Demon && faction != Character.Faction.PlainsMonsters &&
            faction != Character.Faction.MountainMonsters && faction != Character.Faction.AshlandsMonsters &&
            faction != Character.Faction.SeaMonsters && faction != Character.Faction.MistlandsMonsters) return null;
        // The lookup yields null if ZNetScene or the prefab is missing, and null simply passes the
        // dummy check below.
        string prefabName = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name;
        if (prefabName == "TrainingDummy") return null;
        return new CombatObservation { World = ZNet.instance.GetWorldUID(), EntityUser = zdo.m_uid.UserID, EntityId = zdo.m_uid.ID,
            Prefab = zdo.GetPrefab(), Kind = kind, LocalTime = Time.realtimeSinceStartup };
    }

    public static void Install(Harmony harmony) {
        harmony.CreateClassProcessor(typeof(DamagePatch)).Patch();
        harmony.CreateClassProcessor(typeof(DeathPatch)).Patch();
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class DamagePatch {
        /// <summary>
        /// Any early return or exception leaves __state null, so the postfix ignores this hit.
        /// </summary>
        private static void Prefix(Character __instance, HitData __0, out Before __state) {
            __state = null;
            try {
                CombatObservation observation = Observe(__instance, "hit"); if (observation == null) return;
                Character attacker = __0?.GetAttacker(); observation.UnknownDamage = attacker == null;
                if (attacker != null && attacker.IsPlayer()) {
                    ZDOID uid = attacker.GetZDOID(); observation.ActorUser = uid.UserID; observation.ActorId = uid.ID; observation.PlayerDamage = true;
                }
                // Health is read before the game applies the hit, so the postfix can take the
                // difference.
                __state = new Before { Health = __instance.GetHealth(), Observation = observation };
            } catch (Exception ex) { Error?.Invoke("damage prefix: " + ex.GetType().Name); }
        }

        private static void Postfix(Character __instance, Before __state) {
            if (__state == null) return;
            try {
                // Post-hit health is clamped at 0, so overkill counts only the remaining health,
                // e.g. 40 before and -15 after gives a delta of 40.
                float delta = __state.Health - Math.Max(0f, __instance.GetHealth());
                // Heals, zero-damage hits and non-finite results emit nothing.
                if (float.IsNaN(delta) || float.IsInfinity(delta) || delta <= 0f) return;
                __state.Observation.Damage = delta; Emit?.Invoke(__state.Observation);
            } catch (Exception ex) { Error?.Invoke("damage postfix: " + ex.GetType().Name); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class DeathPatch {
        private static void Prefix(Character __instance) {
            try {
                CombatObservation observation = Observe(__instance, "death");
                // The health check skips OnDeath calls made while the creature still has health
                // left.
                if (observation != null && __instance.GetHealth() <= 0f) Emit?.Invoke(observation);
            } catch (Exception ex) { Error?.Invoke("death: " + ex.GetType().Name); }
        }
    }
}
}
