// Stand-in for the Unity engine's UnityEngine.Networking.UnityWebRequest: UnityWebRequest, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest { }
}

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest
    {
        public void Dispose() {  }
        public DownloadHandlerBuffer downloadHandler;
        public string error;
        public string GetResponseHeader(string p0) {  return default; }
        public long responseCode;
        public object SendWebRequest() {  return default; }
        public void SetRequestHeader(string p0, string p1) {  }
        public int timeout;
        public UploadHandlerRaw uploadHandler;
    }
}
