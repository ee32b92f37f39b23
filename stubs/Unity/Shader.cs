// Stand-in for the Unity engine's Shader: Shader, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object { }
}

namespace UnityEngine
{
    public partial class Shader
    {
        public static Shader Find(string p0) => Builtin(p0);
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> idNames = new List<string>();

        /// <summary>A number for a property name, the same for the same name; <see cref="NameOfID"/> turns it back.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name ?? "", out int id)) return id;
                idNames.Add(name ?? "");
                return ids[name ?? ""] = idNames.Count;
            }
        }

        internal static string NameOfID(int id)
        {
            lock (ids) return id >= 1 && id <= idNames.Count ? idNames[id - 1] : "";
        }
    }
}
