// Stand-in for the Unity engine's AssetBundle: bundles are built for a graphics platform the stand-in
// does not have, so a bundle read from a stream holds no assets.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : new AssetBundle { name = "bundle" };
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
