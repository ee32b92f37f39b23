/*
 * Buffers combat observations from CombatHooks and sends them to the server in batches over RPC.
 * Initialize points the static CombatHooks delegates at this component. The Harmony hooks
 * therefore enqueue into _queue only while the patches are installed, the setting is on and a
 * client connection exists. Update announces the enabled state every 10 seconds, takes up to 32
 * queued observations as one batch with a fresh id, and resends it every 2 seconds until the
 * matching ack arrives. A connection change drops the queue and any pending batch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRILETIA.Valheim.Combat;
using Newtonsoft.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using UnityEngine;

namespace PRILETIA.Valheim.SkillReporter {
/// <summary>Sends bounded opt-out combat observations in the independent adventure/combat schema.</summary>
public sealed class CombatReporter : MonoBehaviour {
    private readonly Queue<CombatObservation> _queue = new Queue<CombatObservation>();
    private ConfigEntry<bool> _enabled;
    private ManualLogSource _logger;
    private Harmony _harmony;
    private ZRpc _rpc;
    private string _pending;
    private string _batch;
    private List<CombatObservation> _pendingObservations;
    private float _nextSend;
    private float _nextHello;
    /// <summary>
    /// Becomes true only after the patches install; a hook error or a full buffer sets it false,
    /// and nothing in this class sets it true again.
    /// </summary>
    private bool _hooksReady;

    public void Initialize(ConfigFile config, ManualLogSource logger) {
        _logger = logger;
        _enabled = config.Bind("AdventureReporting", "Enabled", true, "Share aggregated adventure and combat observations with TXP. Toggle in F7 settings. No coordinates, chat or inventory contents.");
        _harmony = new Harmony("dk.priletia.valheim.skillreporter.combat");
        CombatHooks.Enabled = () => _hooksReady && _enabled.Value && _rpc != null && ZNet.instance != null && !ZNet.instance.IsServer() && Player.m_localPlayer != null;
        // With 1024 queued items the new observation is dropped and the hooks are switched off, so
        // Enabled returns false from then on.
        CombatHooks.Emit = observation => { if (_queue.Count >= 1024) { _hooksReady = false; _logger.LogError("Combat buffer full; ranking capability disabled. Reconnect after checking server support."); } else { _queue.Enqueue(observation); } };
        CombatHooks.Error = message => { _hooksReady = false; logger.LogWarning("Combat observation disabled: " + message); };
        try { CombatHooks.Install(_harmony); _hooksReady = true; }
        catch (Exception ex) { logger.LogError("Combat hooks unavailable: " + ex); }
    }

    private void Update() {
        ZNet net = ZNet.instance;
        ZRpc rpc = net != null && !net.IsServer() && Player.m_localPlayer != null ? net.GetServerPeer()?.m_rpc : null;
        float now = Time.realtimeSinceStartup;
        if (!ReferenceEquals(rpc, _rpc)) {
            // A new connection starts with an empty queue, and the hello and the first send are
            // due at once.
            _rpc = rpc; _queue.Clear(); _pending = null; _batch = null; _nextHello = now; _nextSend = now;
            rpc?.Register<string>("PRILETIA_CombatAck_v1", Ack);
        }
        if (rpc == null) return;
        try {
            if (now >= _nextHello) { _nextHello = now + 10f; rpc.Invoke("PRILETIA_CombatHello_v1",
                new object[] { !_hooksReady || !(_enabled?.Value ?? false) ? "disabled" : "enabled" }); }
            if (!_hooksReady || _enabled?.Value != true) { _queue.Clear(); _pending = null; _batch = null; return; }
            if (now < _nextSend) return;
            if (_pending == null) {
                if (_queue.Count == 0) return;
                List<CombatObservation> items = new List<CombatObservation>();
                while (_queue.Count > 0 && items.Count < 32) items.Add(_queue.Dequeue());
                _batch = Guid.NewGuid().ToString("N");
                // The dequeued items stay in _pendingObservations so the batch can be rebuilt on
                // each retry.
                _pendingObservations = items;
            }
            // AgeSeconds is recomputed from LocalTime on every send, so a resend carries the
            // current age, e.g. observed at 100 s and sent at 104.5 s gives 4.5.
            foreach (CombatObservation item in _pendingObservations) item.AgeSeconds = Math.Max(0f, now - item.LocalTime);
            _pending = JsonConvert.SerializeObject(new { v = 1, batch = _batch, observations = _pendingObservations });
            _nextSend = now + 2f;
            rpc.Invoke("PRILETIA_CombatReport_v1", _pending);
        } catch (Exception ex) { _nextSend = now + 5f; _logger?.LogWarning("Combat report: " + ex.GetType().Name); }
    }

    private void Ack(ZRpc rpc, string batch) {
        // After a matching ack the next batch may go out after 0.25 seconds.
        if (ReferenceEquals(rpc, _rpc) && batch == _batch) { _pending = null; _batch = null; _nextSend = Time.realtimeSinceStartup + 0.25f; }
    }

    /// <summary>
    /// With the delegates cleared, Observe returns null, so the hooks stop emitting once this
    /// component is gone.
    /// </summary>
    private void OnDestroy() { _harmony?.UnpatchSelf(); CombatHooks.Enabled = null; CombatHooks.Emit = null; CombatHooks.Error = null; }
}
}
