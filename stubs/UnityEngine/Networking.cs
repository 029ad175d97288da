// Stand-in for Unity: UnityWebRequest over real HTTP (System.Net.Http). Not Unity; only the
// members TowerTime's client calls. A coroutine yields on SendWebRequest's operation while frames
// go on; the answer is taken in on the main thread when the operation is polled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal Func<bool> poll;
        public bool isDone => poll();
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        // No proxy: the stand-in only talks to servers on this machine.
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<Task> Pending = new List<Task>();

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        Task<(long code, string body, string error)> _task;
        bool _done;

        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>Form-style escaping, as Unity: a space becomes '+'.</summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");

        public void SetRequestHeader(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        internal static int InFlight
        {
            get { lock (Pending) { Pending.RemoveAll(t => t.IsCompleted); return Pending.Count; } }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _task = Send();
            lock (Pending) Pending.Add(_task);
            return new UnityWebRequestAsyncOperation { webRequest = this, poll = Poll };
        }

        async Task<(long, string, string)> Send()
        {
            using var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
            foreach (var h in _headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var resp = await Http.SendAsync(msg, cts.Token).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ((long)resp.StatusCode, body, (int)resp.StatusCode < 400 ? null : $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }
            catch (OperationCanceledException) { return (0, null, "Request timeout"); }
            catch (Exception e) when (e is HttpRequestException || e is System.IO.IOException)
            { return (0, null, "Cannot connect to destination host"); }
        }

        // Takes the answer in on the caller's (main) thread once the request has finished.
        bool Poll()
        {
            if (_done) return true;
            if (_task == null || !_task.IsCompleted) return false;
            var (code, body, err) = _task.Result;
            responseCode = code;
            error = err;
            result = code == 0 ? Result.ConnectionError : code < 400 ? Result.Success : Result.ProtocolError;
            if (downloadHandler != null && body != null) downloadHandler.text = body;
            _done = true;
            return true;
        }

        public void Dispose() { }
    }
}
