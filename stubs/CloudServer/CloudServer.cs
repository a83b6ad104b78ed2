// Stand-in for the maker's web service, served on loopback: `CloudServer.exe PORT`.
// The licence endpoints always refuse: activate.php answers license_invalid and validate.php
// answers valid=false. The AI endpoints do the work with what this machine has: transcribe.php
// recognises the uploaded WAV with pocketsphinx against a small grammar of driver phrases
// (driver.gram); engineer.php answers from what it is sent: a prompt that says "Reply exactly: X"
// gets X, a question gets the context line with values that shares most words with it (not a
// "[...]" heading, not the "Response length:" line), or "I have no data on that." when no such
// line shares a word. Each request is logged.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudServer
{
    public sealed class Server : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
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
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            int status = 200;
            object answer;
            if (path.EndsWith("/api/license/activate.php"))
            {
                answer = new { ok = false, error = "license_invalid" };
            }
            else if (path.EndsWith("/api/license/validate.php"))
            {
                answer = new { ok = true, valid = false };
            }
            else if (path.EndsWith("/api/ai/engineer.php"))
            {
                string text = Engineer(Encoding.UTF8.GetString(body));
                answer = text != null ? (object)new { ok = true, text } : new { ok = false, error = "invalid_request" };
                status = text != null ? 200 : 400;
            }
            else if (path.EndsWith("/api/ai/transcribe.php"))
            {
                Dictionary<string, byte[]> form = ReadMultipart(context.Request.ContentType, body);
                string text = Has(form, "file") && Has(form, "license_key") && Has(form, "device_id") ? Transcribe(form["file"]) : null;
                answer = text != null ? (object)new { ok = true, text } : new { ok = false, error = "invalid_request" };
                status = text != null ? 200 : 400;
            }
            else
            {
                status = 404;
                answer = new { ok = false, error = "not_found" };
            }

            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The engineer's line, or null when a required field is missing.</summary>
        private static string Engineer(string body)
        {
            Dictionary<string, object> request;
            try { request = Json.Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { return null; }
            string Field(string name) => request != null && request.TryGetValue(name, out object v) ? v as string ?? "" : "";
            string context = Field("context"), question = Field("question");
            if (Field("license_key").Length == 0 || Field("device_id").Length == 0 || Field("kind").Length == 0 ||
                context.Trim().Length + question.Trim().Length == 0)
            {
                return null;
            }

            Match exact = Regex.Match(context + "\n" + question, @"Reply exactly:\s*(.+)");
            if (exact.Success) return exact.Groups[1].Value.Trim().Trim('\'', '"').Trim();

            HashSet<string> asked = Words(question);
            (string line, int shared) best = context.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^\[.*\]$") && !l.StartsWith("Response length:"))
                .Select(l => (l, Words(l).Count(asked.Contains)))
                .OrderByDescending(c => c.Item2).FirstOrDefault();
            return best.shared > 0 ? best.line : "I have no data on that.";
        }

        private static HashSet<string> Words(string text) =>
            new HashSet<string>(Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Cast<Match>().Select(m => m.Value));

        /// <summary>Recognises a 16 kHz mono WAV with pocketsphinx; empty text when nothing is heard.</summary>
        private static string Transcribe(byte[] wav)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, wav);
                string grammar = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "driver.gram");
                var start = new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{file}\" -jsgf \"{grammar}\" -logfn /dev/null")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                using (Process process = Process.Start(start))
                {
                    string text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return string.Join(" ", text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static bool Has(Dictionary<string, byte[]> form, string name) => form.TryGetValue(name, out byte[] v) && v.Length > 0;

        /// <summary>The parts of a multipart/form-data body by field name.</summary>
        private static Dictionary<string, byte[]> ReadMultipart(string contentType, byte[] body)
        {
            var parts = new Dictionary<string, byte[]>();
            Match boundaryMatch = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundaryMatch.Success) return parts;
            byte[] boundary = Encoding.ASCII.GetBytes("--" + boundaryMatch.Groups[1].Value);
            int position = IndexOf(body, boundary, 0);
            while (position >= 0)
            {
                int headerStart = position + boundary.Length + 2;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
                int next = IndexOf(body, boundary, headerStart);
                if (headerEnd < 0 || next < 0) break;
                string headers = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
                Match name = Regex.Match(headers, "name=\"?([^\";\\r\\n]+)\"?");
                int dataStart = headerEnd + 4;
                if (name.Success) parts[name.Groups[1].Value] = body.Skip(dataStart).Take(Math.Max(0, next - 2 - dataStart)).ToArray();
                position = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = Math.Max(0, start); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
