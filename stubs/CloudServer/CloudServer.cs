// Stand-in for the maker's web service, served on loopback: `CloudServer.exe PORT`.
// The licence endpoints always refuse: activate.php answers license_invalid and validate.php
// answers valid=false. Each request is logged.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        public Server(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (new Server(port))
            {
                Console.WriteLine("[CloudServer] Listening on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine("[CloudServer] " + context.Request.HttpMethod + " " + path);
            int status = 200;
            string body;
            if (path.EndsWith("/api/license/activate.php"))
            {
                body = "{\"ok\":false,\"error\":\"license_invalid\"}";
            }
            else if (path.EndsWith("/api/license/validate.php"))
            {
                body = "{\"ok\":true,\"valid\":false}";
            }
            else
            {
                status = 404;
                body = "{\"ok\":false,\"error\":\"not_found\"}";
            }
            using (context.Request.InputStream) { new StreamReader(context.Request.InputStream).ReadToEnd(); }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
