// Stand-in for Discord's webhook endpoint (https://discord.com/api/webhooks/<id>/<token>): an HTTP receiver on
// 127.0.0.1 that keeps each JSON body posted to a webhook path and answers 204, or 429 with a retry_after for the
// next posts when told to (TooManyRequests), as Discord does. A web request the code sends to discord.com reaches
// it through the engine stand-in's UnityWebRequest.Redirects.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DiscordWebhook
{
    public sealed class Receiver : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private int refuseNext;

        /// <summary>Each body posted to a webhook path, with the path.</summary>
        public readonly ConcurrentQueue<(string path, string body)> Posts = new ConcurrentQueue<(string, string)>();

        public int Port { get; }
        public string BaseAddress => "http://127.0.0.1:" + Port;

        public Receiver(int port)
        {
            Port = port;
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "Discord webhook receiver" };
            thread.Start();
        }

        /// <summary>The next posts are refused with 429 and a retry_after of the given seconds.</summary>
        public void TooManyRequests(int posts) => Interlocked.Exchange(ref refuseNext, posts);

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    if (context.Request.HttpMethod != "POST" || !path.StartsWith("/api/webhooks/"))
                    {
                        context.Response.StatusCode = 404;
                    }
                    else if (Interlocked.Decrement(ref refuseNext) >= 0)
                    {
                        byte[] answer = Encoding.UTF8.GetBytes("{\"message\":\"You are being rate limited.\",\"retry_after\":0.5,\"global\":false}");
                        context.Response.StatusCode = 429;
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                    }
                    else
                    {
                        Posts.Enqueue((path, body));
                        context.Response.StatusCode = 204;
                    }
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }
}
