// Stand-in for Unity's engine: UnityWebRequest (a real HTTP GET through HttpClient, yieldable from a coroutine).
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] _data;
        public byte[] data { get { return _data; } }
        public string text { get { return _data == null ? null : System.Text.Encoding.UTF8.GetString(_data); } }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly string _url;
        UnityWebRequestAsyncOperation _op;

        /// <summary>Seconds; 0 means no time-out.</summary>
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes { get { return downloadHandler?.data == null ? 0UL : (ulong)downloadHandler.data.Length; } }

        UnityWebRequest(string url) { _url = url; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandler() };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _op = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            Task.Run(Run);
            return _op;
        }

        async Task Run()
        {
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, _url))
                using (HttpResponseMessage resp = await _http.SendAsync(req, _cts.Token))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(_cts.Token);
                    if (downloadHandler != null) downloadHandler._data = body;
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + (long)resp.StatusCode + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
                // Any other failure, a host name that cannot be resolved included, gets this
                // message; Unity reports that case as Cannot resolve destination host.
                error = "Cannot connect to destination host";
            }
            _op.Finish();
        }

        public void Dispose()
        {
            // The cancelled token ends Run in the OperationCanceledException branch, so a request
            // disposed while in flight reports Request timeout, where Unity reports Request
            // aborted.
            if (_op != null && !_op.isDone) _cts.Cancel();
        }
    }
}
