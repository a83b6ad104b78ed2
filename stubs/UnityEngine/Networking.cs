// Stand-in for Unity's UnityWebRequest module, handed on to HttpClient. Results follow Unity:
// 4xx/5xx are ProtocolError with the body kept, no answer is ConnectionError with responseCode 0.
// UNITY_HOST_MAP ("host=http://127.0.0.1:PORT;...") sends requests for a named host to another
// address, the way a hosts file would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<Action<MultipartFormDataContent>> parts = new List<Action<MultipartFormDataContent>>();

        public void AddField(string fieldName, string value)
        {
            parts.Add(content => content.Add(new StringContent(value ?? "", Encoding.UTF8), fieldName));
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            parts.Add(content =>
            {
                var file = new ByteArrayContent(contents);
                file.Headers.ContentType = new MediaTypeHeaderValue(mimeType ?? "application/octet-stream");
                content.Add(file, fieldName, fileName);
            });
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] payload;
        public string text => payload == null ? null : Encoding.UTF8.GetString(payload);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private static readonly HttpClient clientWithoutRedirects = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private static readonly List<UnityWebRequestAsyncOperation> pending = new List<UnityWebRequestAsyncOperation>();
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HttpContent formContent;
        private Task sending;

        static UnityWebRequest()
        {
            Engine.FrameStart += CompleteFinishedRequests;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var content = new MultipartFormDataContent();
            foreach (var part in formData.parts) part(content);
            return new UnityWebRequest(uri, kHttpVerbPOST) { formContent = content, downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string value) ? value : null;

        /// <summary>
        /// A second call on the same request starts a second send here, whereas Unity throws
        /// InvalidOperationException.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            sending = Task.Run(SendAsync);
            lock (pending) pending.Add(operation);
            return operation;
        }

        public void Dispose()
        {
            // Only the form body is released. Unlike Unity, disposing neither aborts a request
            // still in flight nor disposes the upload and download handlers, and its operation
            // still completes on a later frame.
            formContent?.Dispose();
        }

        private async Task SendAsync()
        {
            using (var cancel = new CancellationTokenSource())
            {
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(method), MapHost(url));
                    HttpContent content = formContent ?? (uploadHandler?.payload != null ? new ByteArrayContent(uploadHandler.payload) : null);
                    foreach (var header in requestHeaders)
                    {
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (content != null) content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                        }
                        else
                        {
                            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    message.Content = content;

                    // Only a redirectLimit of 0 is honoured. Any other value falls back on
                    // HttpClientHandler's own limit, whereas Unity fails the request once the
                    // given number of redirects is passed.
                    using (HttpResponseMessage response = await (redirectLimit == 0 ? clientWithoutRedirects : client).SendAsync(message, cancel.Token).ConfigureAwait(false))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        foreach (var header in response.Headers.Concat(response.Content.Headers))
                        {
                            responseHeaders[header.Key] = string.Join(", ", header.Value);
                        }
                        if (downloadHandler != null) downloadHandler.payload = body;
                        responseCode = (long)response.StatusCode;
                        if (responseCode >= 400)
                        {
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                            result = Result.ProtocolError;
                        }
                        else
                        {
                            result = Result.Success;
                        }
                    }
                }
                catch (Exception e)
                {
                    responseCode = 0;
                    error = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host";
                    result = Result.ConnectionError;
                }
            }
        }

        private static void CompleteFinishedRequests()
        {
            List<UnityWebRequestAsyncOperation> done;
            lock (pending)
            {
                done = pending.Where(op => op.webRequest.sending.IsCompleted).ToList();
                foreach (var op in done) pending.Remove(op);
            }
            foreach (var op in done) op.Complete();
        }

        /// <summary>Rewrites the scheme, host and port for a host named in UNITY_HOST_MAP.</summary>
        private static string MapHost(string address)
        {
            string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
            if (string.IsNullOrWhiteSpace(map) || !Uri.TryCreate(address, UriKind.Absolute, out Uri uri)) return address;
            foreach (string entry in map.Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                var target = new Uri(entry.Substring(eq + 1).Trim());
                return new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
            }
            return address;
        }
    }
}
