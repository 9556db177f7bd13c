// Stand-in plumbing shared by the service replacements: an HttpListener on 127.0.0.1 that hands each request to the service.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Services
{
    public abstract class ServiceBase : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected ServiceBase(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(Loop);
        }

        public int Port { get; }

        /// <summary>Answers one request: returns the status code and the body to send.</summary>
        protected abstract (int status, string body) Handle(string method, string path, string query, WebHeaderCollection headers, string body);

        protected virtual string ContentType => "application/json; charset=utf-8";

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                string request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = reader.ReadToEnd();
                (int status, string body) answer;
                try
                {
                    lock (this)
                        answer = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Url.Query, (WebHeaderCollection)context.Request.Headers, request);
                }
                catch (Exception e)
                {
                    answer = (500, e.Message);
                }
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {answer.status}");
                var bytes = Encoding.UTF8.GetBytes(answer.body ?? "");
                context.Response.StatusCode = answer.status;
                context.Response.ContentType = ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
