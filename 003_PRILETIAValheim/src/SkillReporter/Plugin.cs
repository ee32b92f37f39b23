/*
 * Registers the BepInEx plugin, attaches three reporter components to its own GameObject, and
 * sends the local player's skill levels to the server itself. While connected as a client with a
 * local player, Update sends the first snapshot 10 seconds after each new server connection and
 * then one every 60 seconds, as JSON over an RPC.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace PRILETIA.Valheim.SkillReporter
{
    [BepInPlugin("dk.priletia.valheim.skillreporter", "PRILETIA Skill Reporter", "1.4.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private float _nextSend;
        private ZRpc _lastConnection;

        private void Awake() {
            // All reporters share this plugin's config file and logger.
            gameObject.AddComponent<ScreenshotReporter>().Initialize(Config, Logger);
            gameObject.AddComponent<AdventureReporter>().Initialize(Config, Logger);
            gameObject.AddComponent<CombatReporter>().Initialize(Config, Logger);
        }

        private void Update()
        {
            ZNet znet = ZNet.instance;
            Player player = Player.m_localPlayer;
            // Resetting _lastConnection makes the next connection count as new, so it gets the 10
            // second delay again.
            if (znet == null || znet.IsServer() || player == null) {
                _lastConnection = null;
                return;
            }

            ZRpc connection = znet.GetServerPeer()?.m_rpc;
            if (connection == null) {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (!ReferenceEquals(connection, _lastConnection)) {
                _lastConnection = connection;
                _nextSend = now + 10.0f;
            }
            if (now < _nextSend) {
                return;
            }

            // The next time is set before sending, so a failure waits the full 60 seconds instead
            // of retrying every frame.
            _nextSend = now + 60.0f;
            try {
                List<object> skills = new List<object>();
                foreach (Skills.Skill skill in player.GetSkills().GetSkillList()) {
                    // At most 128 skills per snapshot; each entry holds the skill enum as an int,
                    // the level and the value of GetLevelPercentage.
                    if (skills.Count >= 128) {
                        break;
                    }
                    skills.Add(new {
                        type = (int)skill.m_info.m_skill,
                        level = skill.m_level,
                        percent = skill.GetLevelPercentage()
                    });
                }
                string json = JsonConvert.SerializeObject(new {
                    v = 1,
                    skills = skills
                });
                connection.Invoke("PRILETIA_SkillSnapshot_v1", json);
            } catch (Exception ex) {
                Logger.LogWarning("Could not send skills: " + ex.GetType().Name);
            }
        }
    }
}
