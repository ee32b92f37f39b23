// Stand-in for the Unity engine's UnityEngine.Networking.UploadHandler and UploadHandlerRaw: the bytes a request sends.
using System;

namespace UnityEngine.Networking
{
    public abstract partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
