// Stand-in for Unity's engine: UnityWebRequest (a real HTTP GET through HttpClient, yieldable from a coroutine).
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] _data;
        public byte[] data { get { return _data; } }
        public string text { get { return _data == null ? null : System.Text.Encoding.UTF8.GetString(_data); } }
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;

        public string url;
        public string method;
        /// <summary>Seconds; 0 means no time-out.</summary>
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get { return _op != null && _op.isDone; } }
        public float downloadProgress { get { return isDone ? 1f : 0f; } }
        public ulong downloadedBytes { get { return downloadHandler?.data == null ? 0UL : (ulong)downloadHandler.data.Length; } }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            result = Result.InProgress;
            Task.Run(Run);
            return _op;
        }

        async Task Run()
        {
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                using (HttpResponseMessage resp = await _http.SendAsync(req, _cts.Token))
                {
                    responseCode = (long)resp.StatusCode;
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(_cts.Token);
                    if (downloadHandler != null) { downloadHandler._data = body; downloadHandler.isDone = true; }
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = _aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            _op.Finish();
        }

        volatile bool _aborted;

        public void Abort()
        {
            _aborted = true;
            _cts.Cancel();
        }


        public void Dispose()
        {
            if (_op != null && !_op.isDone) Abort();
            downloadHandler?.Dispose();
        }
    }
}
