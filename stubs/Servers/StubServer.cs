// Base of the loopback HTTP stand-ins for servers that are not to be had here (RCPayServer,
// TransportServer): an HttpListener that answers one request at a time with the status and the
// body (JSON, or plain text for a string) that Handle returns, and the bearer tokens it gave out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();

        protected StubServer(string url)
        {
            Url = url.TrimEnd('/') + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>Answers a request; path is relative to Url.</summary>
        protected abstract (int status, object body) Handle(HttpListenerRequest request, string path, string body);

        protected string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return token;
        }

        /// <summary>The tokens given out so far expire.</summary>
        public void ExpireTokens() => _tokens.Clear();

        protected bool Authorized(HttpListenerRequest request) =>
            _tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", ""));

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                (int status, object body) reply;
                try
                {
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    reply = Handle(context.Request, context.Request.Url.AbsolutePath.Substring(new Uri(Url).AbsolutePath.Length), body);
                }
                catch (Exception e)
                {
                    reply = (500, new { message = e.Message });
                }
                var bytes = Encoding.UTF8.GetBytes(reply.body as string ?? JsonConvert.SerializeObject(reply.body));
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = reply.body is string ? "text/plain; charset=utf-8" : "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
