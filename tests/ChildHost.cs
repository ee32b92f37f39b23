// Test helper: the host program in a child process (plugins load once per process, so a run with other
// plugins beside the four, or a second game, is a child), the lines it prints, and the "RESULT key=value"
// lines a driver plugin's scenario prints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public sealed class ChildHost : IDisposable
    {
        private static readonly string Mods = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mods"));
        private readonly Process process;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        private ChildHost(Process process) { this.process = process; }

        /// <summary>A new root: the named plugins from the mods folder in its plugins folder, the ServerBridge stand-in
        /// of a host or server on its own free port, and the files written under its config folder by their relative path.</summary>
        public static string NewRoot(string prefix, IEnumerable<string> plugins, params (string file, string text)[] configs)
        {
            string root = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "plugins"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            foreach (string plugin in plugins) File.Copy(Path.Combine(Mods, plugin + ".dll"), Path.Combine(root, "plugins", plugin + ".dll"));
            File.WriteAllText(Path.Combine(root, "config", "dk.priletia.valheim.serverbridge.cfg"), "[Upload]\nPort = " + Game.FreePort() + "\n");
            foreach ((string file, string text) in configs)
            {
                string path = Path.Combine(root, "config", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            return root;
        }

        /// <summary>Starts the host program on the root for 20000 frames at most, with the environment variables set.</summary>
        public static ChildHost Start(string role, string root, int port, string player = null, params (string name, string value)[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false,
            };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--role", role, "--port", port.ToString(), "--root", root, "--frames", "20000" })
                start.ArgumentList.Add(a);
            if (player != null) { start.ArgumentList.Add("--player"); start.ArgumentList.Add(player); }
            foreach ((string name, string value) in environment) start.Environment[name] = value;
            ChildHost child = new ChildHost(Process.Start(start));
            child.process.OutputDataReceived += (s, e) => { if (e.Data != null) child.lines.Enqueue(e.Data); };
            child.process.ErrorDataReceived += (s, e) => { if (e.Data != null) child.lines.Enqueue(e.Data); };
            child.process.BeginOutputReadLine();
            child.process.BeginErrorReadLine();
            return child;
        }

        public List<string> Lines => lines.ToList();

        public bool WaitFor(string text, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && !process.HasExited)
            {
                if (lines.Any(l => l.Contains(text))) return true;
                System.Threading.Thread.Sleep(20);
            }
            return lines.Any(l => l.Contains(text));
        }

        /// <summary>Waits for the driver's scenario to end (it quits the process) and reads its results.</summary>
        public ScenarioRun Finish(double seconds = 120)
        {
            if (!process.WaitForExit((int)(seconds * 1000))) process.Kill(true);
            process.WaitForExit();
            ScenarioRun run = new ScenarioRun(Lines);
            Assert.True(run.Has("SCENARIO DONE"), "the scenario did not finish:\n" + string.Join("\n", run.Lines));
            Assert.False(run.Results.ContainsKey("error"), "the scenario failed:\n" + string.Join("\n", run.Lines));
            return run;
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited) { process.StandardInput.WriteLine("quit"); if (!process.WaitForExit(5000)) process.Kill(true); }
            }
            catch (Exception) { }
            process.Dispose();
        }

        public static void Delete(params string[] roots)
        {
            foreach (string root in roots) try { Directory.Delete(root, true); } catch (Exception) { }
        }
    }

    /// <summary>The lines of a finished scenario, and its results by key.</summary>
    public sealed class ScenarioRun
    {
        public readonly List<string> Lines;
        public readonly Dictionary<string, string> Results = new Dictionary<string, string>();
        public ScenarioRun(List<string> lines)
        {
            Lines = lines;
            foreach (string line in lines.Where(l => l.StartsWith("RESULT ")))
            {
                int eq = line.IndexOf('=');
                Results[line.Substring(7, eq - 7)] = line.Substring(eq + 1);
            }
        }
        public string this[string key] => Results.TryGetValue(key, out string v) ? v : throw new KeyNotFoundException(key + " not reported:\n" + string.Join("\n", Lines));
        public bool Has(string text) => Lines.Any(l => l.Contains(text));
    }
}
