/*
 * Collects a per-connection aggregate of the local player's travel and sends it to the server as
 * JSON over a Valheim RPC. Update samples the player once per second for on-foot distance and
 * newly entered biomes. Harmony postfixes on the crafting statistic and on player death feed Craft
 * and Death. When a send is due, Update freezes the totals into a pending JSON batch with a fresh
 * id, clears the counters, and resends that same batch every 30 seconds until the server's ack
 * echoes the id. A change of server connection or local player, or the setting being off, discards
 * all collected and pending data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using UnityEngine;

namespace PRILETIA.Valheim.SkillReporter {
/// <summary>
/// Opt-out aggregate of biome visits, approximate on-foot distance, crafted item counts
/// and death categories. No coordinates, inventory contents or chat text are sent.
/// </summary>
public sealed class AdventureReporter : MonoBehaviour {
    /// <summary>
    /// Static handle the patch classes use to reach the live component; OnDestroy clears it.
    /// </summary>
    internal static AdventureReporter Instance;
    private static readonly HashSet<string> AllowedBiomes = new HashSet<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
    private ConfigEntry<bool> _enabled;
    private ManualLogSource _logger;
    private Harmony _harmony;
    private ZRpc _connection;
    private Player _player;
    private Vector3 _position;
    private bool _hasPosition;
    private float _nextSample;
    private float _lastSample;
    private float _nextSend;
    private float _lastDeath = -100f;
    private double _distance;
    private readonly HashSet<string> _biomes = new HashSet<string>();
    /// <summary>
    /// Remembers every biome already reported on this connection and is not touched by ClearBatch,
    /// so each biome is sent at most once per connection; _biomes holds only the ones new in the
    /// current batch.
    /// </summary>
    private readonly HashSet<string> _knownBiomes = new HashSet<string>();
    private readonly Dictionary<string, int> _crafted = new Dictionary<string, int>();
    private readonly Dictionary<string, int> _deaths = new Dictionary<string, int>();
    private string _pending;
    private string _pendingId;

    public void Initialize(ConfigFile config, ManualLogSource logger) {
        Instance = this;
        // CombatReporter binds the same section and key, so this one setting controls both
        // reporters.
        _enabled = config.Bind("AdventureReporting", "Enabled", true,
            "Share aggregated biome visits, approximate distance on foot, crafted items and death categories with the connected TXP server. No coordinates, inventory or chat. Toggle in F7 menu.");
        _logger = logger;
        _harmony = new Harmony("dk.priletia.valheim.skillreporter.adventure");
        // Each patch is applied on its own, so a game method that cannot be patched disables only
        // that one observation.
        foreach (Type type in new[] { typeof(CraftPatch), typeof(DeathPatch) }) {
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception ex) { logger.LogWarning("Adventure hook unavailable: " + type.Name + " " + ex.GetType().Name); }
        }
    }

    private void ClearBatch() { _distance = 0; _biomes.Clear(); _crafted.Clear(); _deaths.Clear(); }
    private bool CanReport => _enabled?.Value == true && _connection != null && _player != null;

    private void Update() {
        ZNet net = ZNet.instance;
        Player local = Player.m_localPlayer;
        ZRpc connection = net != null && !net.IsServer() && local != null ? net.GetServerPeer()?.m_rpc : null;
        float now = Time.realtimeSinceStartup;
        // A new server peer or a new local player starts fresh: counters, the pending batch and
        // known biomes are dropped, and the first report waits 15 seconds.
        if (!ReferenceEquals(connection, _connection) || !ReferenceEquals(local, _player)) {
            _connection = connection; _player = local; _hasPosition = false; _knownBiomes.Clear();
            ClearBatch(); _pending = null; _pendingId = null; _nextSend = now + 15f; _nextSample = now;
            connection?.Register<string>("PRILETIA_AdventureAck_v1", Ack);
        }
        // With reporting off, nothing is kept, so turning it back on starts from empty totals.
        if (!CanReport) { ClearBatch(); _knownBiomes.Clear(); _pending = null; _pendingId = null; _hasPosition = false; return; }
        try {
            if (now >= _nextSample) {
                _nextSample = now + 1f;
                Vector3 point = _player.transform.position;
                bool eligible = !_player.IsDead() &&
                    !_player.IsTeleporting() && !_player.IsAttached() &&
                    _player.GetStandingOnShip() == null && !_player.IsSwimming();
                // Distance is added only between two consecutive eligible samples at most 2.5 s
                // apart, and steps over 25 m are skipped, e.g. moving from (0,0,0) to (3,0,4) adds
                // 5 m; the total is capped at 100000 m.
                if (_hasPosition && eligible && now - _lastSample <= 2.5f) {
                    float delta = Vector3.Distance(_position, point);
                    if (delta <= 25f) _distance = Math.Min(100000d, _distance + delta);
                }
                // _hasPosition follows eligibility, so a sample taken on a ship, while swimming or
                // while attached is never the start of a counted step.
                _position = point; _lastSample = now; _hasPosition = eligible;
                if (!_player.IsDead() &&
                    !_player.IsTeleporting()) {
                    string biome = _player.GetCurrentBiome().ToString();
                    if (AllowedBiomes.Contains(biome) && _knownBiomes.Add(biome)) _biomes.Add(biome);
                }
            }
            if (now < _nextSend) return;
            if (_pending == null) {
                // Under 1 m with nothing else collected counts as empty, and the check repeats in
                // 10 seconds.
                if (_distance < 1 && _biomes.Count == 0 && _crafted.Count == 0 && _deaths.Count == 0) {
                    _nextSend = now + 10f; return;
                }
                _pendingId = Guid.NewGuid().ToString("N");
                // distanceM is truncated to whole metres; the collections are serialized before
                // ClearBatch, so new activity goes into the next batch while this one waits for
                // its ack.
                _pending = JsonConvert.SerializeObject(new { v = 1, batch = _pendingId, distanceM = (int)_distance,
                    biomes = _biomes, crafted = _crafted, deaths = _deaths });
                ClearBatch();
            }
            // The same _pending string is resent every 30 seconds until Ack clears it.
            _nextSend = now + 30f;
            connection.Invoke("PRILETIA_AdventureReport_v1", _pending);
        } catch (Exception ex) {
            // Any failure backs off sending for 60 seconds; the pending batch is kept.
            _nextSend = now + 60f;
            _logger?.LogWarning("Adventure report: " + ex.GetType().Name);
        }
    }

    private void Ack(ZRpc rpc, string batch) {
        // Acks from another connection or for an older batch id are ignored.
        if (!ReferenceEquals(rpc, _connection) || batch != _pendingId) return;
        _pending = null; _pendingId = null; _nextSend = Time.realtimeSinceStartup + 60f;
    }

    private void Craft(string name, float amount, bool cheated) {
        // Cheated crafts, non-finite amounts and amounts below 1 are ignored.
        if (!CanReport || cheated || float.IsNaN(amount) || float.IsInfinity(amount) || amount < 1f) return;
        string label = Localization.instance == null ? name : Localization.instance.Localize(name);
        // Removes tag markup in angle brackets and control characters from the localized name
        // before it becomes a key.
        label = Regex.Replace(label, "<[^>]*>|[\\x00-\\x1f]", "").Trim();
        // A label must have 1 to 100 characters, and a batch holds at most 64 distinct labels,
        // though labels already present keep counting.
        if (label.Length == 0 || label.Length > 100 || (_crafted.Count >= 64 && !_crafted.ContainsKey(label))) return;
        _crafted.TryGetValue(label, out int current);
        // Each count is capped at 10000, and fractional amounts are truncated, e.g. 2.7 adds 2.
        _crafted[label] = Math.Min(10000, current + (int)Math.Min(10000f, amount));
    }

    private void Death(Player player, HitData hit) {
        float now = Time.realtimeSinceStartup;
        // Only the local player's death counts, and a second report within 3 seconds is dropped as
        // a duplicate.
        if (!CanReport || !ReferenceEquals(player, Player.m_localPlayer) || !player.IsDead() || now - _lastDeath < 3f) return;
        _lastDeath = now;
        // The category is the hit type name, or Undefined when there is no last hit; each category
        // is capped at 100.
        string type = hit?.m_hitType.ToString() ?? "Undefined";
        _deaths.TryGetValue(type, out int count);
        _deaths[type] = Math.Min(100, count + 1);
    }

    private void OnDestroy() {
        _harmony?.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    [HarmonyPatch(typeof(PlayerProfile), "IncrementStatItemCraft")]
    private static class CraftPatch {
        private static void Postfix(PlayerProfile __instance, string __0, float __1, bool __2) {
            // Only crafts recorded on the active game profile are passed on; __0, __1 and __2 are
            // the name, amount and cheat flag by argument position.
            try { if (Game.instance != null && ReferenceEquals(__instance, Game.instance.GetPlayerProfile())) Instance?.Craft(__0, __1, __2); }
            catch (Exception ex) { Instance?._logger?.LogWarning("Craft observation: " + ex.GetType().Name); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class DeathPatch {
        /// <summary>
        /// m_lastHit is read by reflection; if the field is not found, LastHit is null and the
        /// death is recorded as Undefined.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        private static void Postfix(Player __instance) {
            try { Instance?.Death(__instance, LastHit?.GetValue(__instance) as HitData); }
            catch (Exception ex) { Instance?._logger?.LogWarning("Death observation: " + ex.GetType().Name); }
        }
    }
}
}
