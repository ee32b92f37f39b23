using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The mod's asset bundles, opened once from the plugin's folder (or from the assembly's resources) and
    /// unloaded when registration is done with them.
    /// </summary>
    public static class Bundles
    {
        private static readonly Dictionary<string, AssetBundle> Open_ = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The bundle of that file name, or null when the part does not ship it.</summary>
        public static AssetBundle Open(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Open_.TryGetValue(name, out AssetBundle bundle) && bundle != null) return bundle;
            Stream stream = null;
            try
            {
                string folder = Path.GetDirectoryName(typeof(Bundles).Assembly.Location) ?? "";
                string path = Path.Combine(folder, name);
                stream = File.Exists(path)
                    ? File.OpenRead(path)
                    : typeof(Bundles).Assembly.GetManifestResourceStream("MidgardPlus.Bundles." + name);
                bundle = stream == null ? null : AssetBundle.LoadFromStream(stream);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Could not open the bundle " + name + ": " + ex.Message);
                bundle = null;
            }
            finally
            {
                stream?.Dispose();
            }
            if (bundle == null)
            {
                Plugin.Detail("The bundle " + name + " is not there.");
                return null;
            }
            Open_[name] = bundle;
            return bundle;
        }

        /// <summary>Unloads a bundle once what was taken from it is registered; the taken assets stay.</summary>
        public static void Release(string file)
        {
            if (file != null && Open_.TryGetValue(file, out AssetBundle bundle))
            {
                Open_.Remove(file);
                if (bundle != null) bundle.Unload(false);
            }
        }
    }
}
