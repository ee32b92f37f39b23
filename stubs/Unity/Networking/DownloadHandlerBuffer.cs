// Stand-in for the Unity engine's UnityEngine.Networking.DownloadHandler and DownloadHandlerBuffer: the bytes a request received.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract partial class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
