// Stand-in for the Jotunn mod library's Jotunn.Utils.NetworkCompatibilityAttribute: a plugin's declared
// network compatibility, held as data on the plugin class.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness)
        {
            Level = level;
            Strictness = versionStrictness;
        }
    }
}
