// Stand-in for the Unity engine: UnityWebRequest doing real HTTP with HttpClient; hosts ending in ".example" go to SAVEANYWHERE_SERVER.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data { get { return bytes; } }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data { get { return bytes; } }
        public string text { get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); } }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() }; }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }
        public string GetResponseHeader(string name) { string v; return responseHeaders.TryGetValue(name, out v) ? v : null; }

        // The request runs to the end here; the returned operation is already done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try { Send(); }
            catch (Exception e) { Fail(e.Message); }
            isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        void Fail(string message)
        {
            responseCode = 0;
            result = Result.ConnectionError;
            error = message;
        }

        void Send()
        {
            var uri = new Uri(url);
            // Unlike Unity, which resolves the host by DNS, a host ending in .example is sent to
            // the SAVEANYWHERE_SERVER base with the same path and query, so a request for
            // /v1/health on such a host goes to that base plus /v1/health; with the variable unset
            // the request fails as a ConnectionError.
            if (uri.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase))
            {
                string server = Environment.GetEnvironmentVariable("SAVEANYWHERE_SERVER");
                if (string.IsNullOrEmpty(server)) { Fail("Cannot resolve destination host"); return; }
                uri = new Uri(server.TrimEnd('/') + uri.PathAndQuery);
            }
            var msg = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler != null && uploadHandler.bytes != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.bytes);
                if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var kv in headers)
                if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content != null)
                {
                    msg.Content.Headers.Remove(kv.Key);
                    msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
            using (var cts = new CancellationTokenSource())
            {
                if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                HttpResponseMessage res;
                byte[] body;
                try
                {
                    res = client.Send(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    body = res.Content.ReadAsByteArrayAsync(cts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { Fail("Request timeout"); return; }
                catch (HttpRequestException) { Fail("Cannot connect to destination host"); return; }
                responseCode = (long)res.StatusCode;
                foreach (var h in res.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in res.Content.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase;
                }
                else result = Result.Success;
            }
        }

        public void Dispose()
        {
            if (uploadHandler != null) uploadHandler.Dispose();
            if (downloadHandler != null) downloadHandler.Dispose();
        }
    }
}
