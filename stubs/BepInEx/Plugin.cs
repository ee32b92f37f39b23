// Stand-in for BepInEx's plugin surface: BaseUnityPlugin, the BepInPlugin and BepInDependency
// attributes, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>The version text as a System.Version; null when it does not parse.</summary>
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        internal static BepInPlugin Of(Type type) => type.GetCustomAttribute<BepInPlugin>(false);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        internal bool Hard => (Flags & DependencyFlags.HardDependency) != 0;
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        /// <summary>Path of the assembly the plugin type lives in.</summary>
        public string Location { get; internal set; }

        internal static PluginInfo For(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes<BepInDependency>(true).ToArray(),
            Location = type.Assembly.Location
        };

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>
    /// A plugin component. Its Config, Logger and Info are made in the constructor from the type's
    /// [BepInPlugin], so they are ready when Awake runs.
    /// </summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>The plugin's settings, in &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }
        /// <summary>A log source named after the plugin.</summary>
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.Of(GetType())
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no [BepInPlugin] attribute.");
            // The Chainloader records the PluginInfo before it adds the component; a plugin added
            // some other way gets its own record, which is listed unless another live instance holds the GUID.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance)
            {
                bool taken = info != null;
                info = PluginInfo.For(GetType(), metadata);
                if (!taken) Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }

    /// <summary>The BepInEx folders, under a root that the host picks.</summary>
    public static partial class Paths
    {
        private static string root;

        /// <summary>
        /// Stand-in control, not BepInEx API: sets the BepInEx root folder. Without it the root is
        /// the environment variable BEPINEX_ROOT, or else the folder "BepInEx" under the current
        /// directory. Set it before plugins load: a plugin's config path is fixed when it is made.
        /// </summary>
        public static void SetRoot(string path) { root = Path.GetFullPath(path); }

        /// <summary>The BepInEx folder; it is created when missing.</summary>
        public static string BepInExRootPath => Ensure(root ?? Path.GetFullPath(Environment.GetEnvironmentVariable("BEPINEX_ROOT") is string env && env.Length > 0 ? env : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx")));
        /// <summary>&lt;root&gt;/config; it is created when missing.</summary>
        public static string ConfigPath => Ensure(Path.Combine(BepInExRootPath, "config"));
        /// <summary>&lt;root&gt;/plugins.</summary>
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        private static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }
    }
}
