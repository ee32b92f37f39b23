// Stand-in for the Unity engine's AssetBundle: bundles are built for a graphics platform the stand-in
// does not have, so a bundle read from a stream holds no assets; a blank placeholder bundle (a text
// manifest starting "#placeholder-bundle", one "Type name" a line) holds a blank asset of each listed
// type and name.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly System.Collections.Generic.HashSet<string> placeholders = new System.Collections.Generic.HashSet<string>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            AssetBundle bundle = new AssetBundle { name = "bundle" };
            string text = new StreamReader(stream).ReadToEnd();
            if (!text.StartsWith("#placeholder-bundle", StringComparison.Ordinal)) return bundle;
            foreach (string line in text.Split('\n'))
            {
                string entry = line.Trim();
                if (entry.Length > 0 && !entry.StartsWith("#", StringComparison.Ordinal)) bundle.placeholders.Add(entry);
            }
            return bundle;
        }

        /// <summary>The blank asset the placeholder lists under that type and name, else none.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !placeholders.Contains(typeof(T).Name + " " + name)) return null;
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
