// Stand-in for the Unity SDK's UnityWebRequestAdapter, which NakamaClient lacks: it hands every
// request on to the package's own HttpRequestAdapter.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nakama
{
    public class UnityWebRequestAdapter : IHttpAdapter
    {
        public static UnityWebRequestAdapter Instance { get; } = new UnityWebRequestAdapter();

        readonly IHttpAdapter inner = HttpRequestAdapter.WithGzip();

        public ILogger Logger { get => inner.Logger; set => inner.Logger = value; }
        public TransientExceptionDelegate TransientExceptionDelegate => inner.TransientExceptionDelegate;

        public Task<string> SendAsync(string method, Uri uri, IDictionary<string, string> headers, byte[] body,
            int timeoutSec = 3, CancellationToken? userCancelToken = null) =>
            inner.SendAsync(method, uri, headers, body, timeoutSec, userCancelToken);
    }
}
