// Stand-in for the Unity engine's UnityEngine.Networking.UnityWebRequest: a real HTTP request (HttpClient) that
// completes on the main thread. A web site the code names by a fixed address is reached on this machine instead
// through the stand-in's redirect setting: UnityWebRequest.Redirects maps a host (e.g. "discord.com") to a base
// address on 127.0.0.1, also read from the environment variable UNITY_WEBREQUEST_REDIRECTS ("host=url,host=url").
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Host → replacement base address (scheme, host and port), for sites reached on this machine.</summary>
        public static readonly Dictionary<string, string> Redirects = ReadRedirects();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>
        /// Names are stored without checks here, while Unity throws for empty or reserved header
        /// names.
        /// </summary>
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string v) ? v : null;

        public AsyncOperation SendWebRequest()
        {
            AsyncOperation op = new AsyncOperation();
            Task.Run(() => Send()).ContinueWith(_ => Engine.Post(() => { isDone = true; op.Complete(); }));
            return op;
        }

        private async Task Send()
        {
            try
            {
                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), Redirect(url));
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (KeyValuePair<string, string> h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && message.Content != null)
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    else
                        message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 100));
                using HttpResponseMessage response = await Client.SendAsync(message, cancel.Token);
                // In the send just above, a timeout of 0 waits up to 100 seconds, while Unity
                // treats 0 as no timeout.
                responseCode = (long)response.StatusCode;
                foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(",", h.Value);
                foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(",", h.Value);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.data = body;
                if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (Exception ex)
            {
                // Every failure other than a timeout gives the same message here, while Unity
                // reports cases such as an unresolved host separately.
                error = ex is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
            }
        }

        private static string Redirect(string address)
        {
            Uri uri = new Uri(address);
            if (!Redirects.TryGetValue(uri.Host, out string to)) return address;
            return to.TrimEnd('/') + uri.PathAndQuery;
        }

        private static Dictionary<string, string> ReadRedirects()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string raw = Environment.GetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECTS") ?? "";
            foreach (string pair in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = pair.IndexOf('=');
                if (at > 0) map[pair.Substring(0, at).Trim()] = pair.Substring(at + 1).Trim();
            }
            return map;
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
