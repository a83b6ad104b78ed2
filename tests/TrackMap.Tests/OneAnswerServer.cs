using System;
using System.Net;
using System.Text;
using System.Threading;

namespace TrackMap.Tests
{
    /// <summary>The cloud stand-in on a free loopback port, shared by a test class.</summary>
    public sealed class CloudFixture : IDisposable
    {
        public readonly int Port = AppHarness.FreePort();
        private readonly CloudServer.Server server;

        public CloudFixture()
        {
            server = new CloudServer.Server(Port);
        }

        public void Dispose() => server.Dispose();
    }

    /// <summary>A loopback server that answers the first request with a fixed status and body.</summary>
    public sealed class OneAnswerServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly int Port = AppHarness.FreePort();

        public OneAnswerServer(int status, string body, string retryAfter = null)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = status;
                if (retryAfter != null) context.Response.AddHeader("Retry-After", retryAfter);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
        }

        public string Url => "http://127.0.0.1:" + Port + "/";

        public void Dispose() => listener.Close();
    }
}
