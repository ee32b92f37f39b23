// The host example: loads the plugins the way the mod loader does (BepInEx stand-in's Chainloader),
// starts the game as a dedicated server, a client of one, or a host with a local player, over
// loopback TCP, and runs frames until stopped (Ctrl+C, "quit" on standard input) or a frame count; as it quits, a
// server or a host saves its world, as the game does, and finds it again at the next start with the same root and world.
//
//   dotnet run --project host -- --role server|client|host [--port 2456] [--player NAME]
//                                [--world NAME] [--frames N] [--root DIR]
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        GameStart.Role role = GameStart.Role.Host;
        int port = 2456, frames = -1;
        string player = "Stranger", world = "StandInWorld", root = null;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--role": role = Enum.Parse<GameStart.Role>(value, true); i++; break;
                case "--port": port = int.Parse(value); i++; break;
                case "--player": player = value; i++; break;
                case "--world": world = value; i++; break;
                case "--frames": frames = int.Parse(value); i++; break;
                case "--root": root = value; i++; break;
                default: System.Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }

        if (root != null) { Paths.SetRoot(root); Application.persistentDataPath = Path.Combine(Path.GetFullPath(root), "save"); }
        // A dedicated server has no graphics device.
        if (role == GameStart.Role.Server) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;

        // The plugins in the build, and any dropped into <root>/plugins (as the mod loader's plugins folder).
        foreach (PluginInfo info in Chainloader.LoadFrom(AppContext.BaseDirectory, Paths.PluginPath))
            System.Console.WriteLine("Loaded plugin " + info.Metadata.GUID + " " + info.Metadata.Version + " (" + info.Metadata.Name + ")");

        GameStart.Start(role, port, player, world);
        System.Console.WriteLine("Started as " + role.ToString().ToLowerInvariant() + " on 127.0.0.1:" + port);

        bool stop = false;
        System.Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) if (line.Trim() == "quit") { stop = true; break; } }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        for (int frame = 0; !stop && !Application.Quitting && (frames < 0 || frame < frames); frame++)
        {
            Engine.Frame();
            // Frames run at the pace of the game clock.
            double ahead = Time.time - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        ZNet.instance?.SaveWorld(true);
        GameStart.Stop();
        Engine.Frame();
        System.Console.WriteLine("Stopped");
        return 0;
    }
}
