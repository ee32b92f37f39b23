// Test helpers: the plugins loaded once in this process as the host loads them (this process plays a
// client or a host), and a dedicated server started from the host program in a child process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<PluginInfo> Plugins;
        public readonly int Port = FreePort();
        public readonly int UploadPort = FreePort();
        public readonly ConcurrentQueue<string> ServerLines = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
        private Process server;
        /// <summary>The one player on the dedicated server's admin list.</summary>
        public const string ServerAdmin = "ServerAdmin";

        public Game()
        {
            Paths.SetRoot(Path.Combine(Root, "client"));
            Application.persistentDataPath = Path.Combine(Root, "client", "save");
            BepInEx.Logging.ManualLogSource.Logged += (source, level, text) => Logs.Enqueue(source + ": " + text);
            Plugins = Chainloader.LoadFrom(AppContext.BaseDirectory);
        }

        /// <summary>The in-process game's save of the world of that name.</summary>
        public static string SavedWorld(string world) => Path.Combine(Application.persistentDataPath, "worlds_local", world + ".db");

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The dedicated server, started once: MoreStacks multiplier 8, the upload receiver on UploadPort.</summary>
        public void EnsureServer()
        {
            if (server != null) return;
            string root = Path.Combine(Root, "server");
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "obvoria.morestacks.cfg"), "[General]\nMultiplier = 8\n");
            File.WriteAllText(Path.Combine(root, "config", "dk.priletia.valheim.serverbridge.cfg"), "[Upload]\nPort = " + UploadPort + "\n");
            // The server's admin list (its save folder): the player called ServerAdmin.
            Directory.CreateDirectory(Path.Combine(root, "save"));
            File.WriteAllText(Path.Combine(root, "save", "adminlist.txt"), "// admins\n" + UserInfo.IdFor(ServerAdmin) + "\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false,
            };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", "server", "--port", Port.ToString(), "--root", root })
                start.ArgumentList.Add(a);
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { if (e.Data != null) ServerLines.Enqueue(e.Data); };
            server.ErrorDataReceived += (s, e) => { if (e.Data != null) ServerLines.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            Assert.True(WaitForServer(l => l.StartsWith("Started as server"), 30), "server did not start:\n" + string.Join("\n", ServerLines));
        }

        /// <summary>Waits (real time) for a server line that matches.</summary>
        public bool WaitForServer(Func<string, bool> match, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (ServerLines.Any(match)) return true;
                System.Threading.Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>Runs frames here until a server line matches; returns it.</summary>
        public string RunUntilServer(Func<string, bool> match, double seconds = 20)
        {
            string found = null;
            Engine.RunUntil(() => (found = ServerLines.FirstOrDefault(match)) != null, seconds);
            return found;
        }

        /// <summary>Joins the dedicated server as a client with a local player.</summary>
        /// <summary>The game time at which the last JoinServer connected.</summary>
        public float JoinedAt;

        public void JoinServer(string player)
        {
            EnsureServer();
            GameStart.Start(GameStart.Role.Client, Port, player);
            Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null, 20), "client did not connect");
            JoinedAt = Time.time;
            // The plugins see the connection from their next Update on.
            Engine.Run(2);
        }

        public void Dispose()
        {
            GameStart.Stop();
            if (server != null && !server.HasExited) { server.StandardInput.WriteLine("quit"); if (!server.WaitForExit(5000)) server.Kill(); }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
