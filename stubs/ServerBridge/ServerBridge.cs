// Stand-in for the server side that 003_PRILETIAValheim reports to ("ServerBridge"), which is not in
// the tree: a plug-in of the dedicated server. On the server it registers the PRILETIA_* handlers on
// each peer, keeps what it receives, answers the acks, and issues saga-photo tickets (64 lowercase
// hex) that its upload receiver, listening on 127.0.0.1, accepts once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ServerBridge
{
    [BepInPlugin("dk.priletia.valheim.serverbridge", "ServerBridge", "0.7.0")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        private ConfigEntry<int> _uploadPort;
        private HttpListener _listener;
        private readonly ConcurrentDictionary<string, string> _tickets = new ConcurrentDictionary<string, string>();

        /// <summary>What was received, by message name, in order of arrival.</summary>
        public static readonly ConcurrentQueue<(string message, string player, string payload)> Received = new ConcurrentQueue<(string, string, string)>();

        private void Awake()
        {
            Instance = this;
            _uploadPort = Config.Bind("Upload", "Port", 8766, "Port of the saga-photo upload receiver on 127.0.0.1.");
            new Harmony("dk.priletia.valheim.serverbridge").PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            if (_listener == null && ZNet.instance != null && ZNet.instance.IsServer()) StartReceiver();
        }

        private void OnDestroy() { try { _listener?.Stop(); } catch (Exception) { } }

        internal void OnPeer(ZNetPeer peer)
        {
            ZRpc rpc = peer.m_rpc;
            rpc.Register<string>("PRILETIA_SkillSnapshot_v1", (r, json) => Keep("PRILETIA_SkillSnapshot_v1", peer, json));
            rpc.Register<string>("PRILETIA_CombatHello_v1", (r, state) => Keep("PRILETIA_CombatHello_v1", peer, state));
            rpc.Register<string>("PRILETIA_AdventureReport_v1", (r, json) =>
            {
                Keep("PRILETIA_AdventureReport_v1", peer, json);
                r.Invoke("PRILETIA_AdventureAck_v1", (string)JObject.Parse(json)["batch"]);
            });
            rpc.Register<string>("PRILETIA_CombatReport_v1", (r, json) =>
            {
                Keep("PRILETIA_CombatReport_v1", peer, json);
                r.Invoke("PRILETIA_CombatAck_v1", (string)JObject.Parse(json)["batch"]);
            });
            rpc.Register<string>("PRILETIA_SagaPhotoRequest_v1", (r, what) =>
            {
                Keep("PRILETIA_SagaPhotoRequest_v1", peer, what);
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                _tickets[token] = peer.m_playerName;
                r.Invoke("PRILETIA_SagaPhotoTicket_v1", new JObject { ["Token"] = token }.ToString(Newtonsoft.Json.Formatting.None));
            });
        }

        private void Keep(string message, ZNetPeer peer, string payload)
        {
            Received.Enqueue((message, peer.m_playerName, payload));
            Logger.LogInfo(message + " from " + peer.m_playerName + ": " + payload);
        }

        private void StartReceiver()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + _uploadPort.Value + "/");
            _listener.Start();
            Logger.LogInfo("Saga-photo receiver on http://127.0.0.1:" + _uploadPort.Value + "/api/saga-photo.php");
            Task.Run(ReceiveLoop);
        }

        private async Task ReceiveLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string token = ctx.Request.Headers["X-Saga-Token"] ?? "";
                using MemoryStream body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                // A ticket is good for one upload; a JPEG starts with FF D8.
                bool ok = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == "/api/saga-photo.php"
                    && _tickets.TryRemove(token, out string player) && body.Length > 2 && body.GetBuffer()[0] == 0xFF && body.GetBuffer()[1] == 0xD8;
                ctx.Response.StatusCode = ok ? 200 : 403;
                ctx.Response.Close();
                if (ok)
                {
                    Received.Enqueue(("SagaPhoto", token, body.Length.ToString()));
                    Logger.LogInfo("SagaPhoto accepted: " + body.Length + " bytes of JPEG");
                }
                else Logger.LogWarning("SagaPhoto refused (" + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + ")");
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static partial class ZNet_OnNewConnection_Patch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer()) Plugin.Instance?.OnPeer(peer);
        }
    }
}
