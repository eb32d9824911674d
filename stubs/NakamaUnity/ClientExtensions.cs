// Stand-in for the Unity SDK's IClient.NewSocket() extension, which NakamaClient lacks: the package's
// Socket over its WebSocketAdapter, with every socket event handed to the engine's main thread, as in
// Unity.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nakama
{
    public static class ClientExtensions
    {
        public static ISocket NewSocket(this IClient client) =>
            Socket.From(client, new MainThreadSocketAdapter(new WebSocketAdapter(), SynchronizationContext.Current));
    }

    /// <summary>Posts the adapter's events to the main thread's context; received bytes are copied first.</summary>
    class MainThreadSocketAdapter : ISocketAdapter
    {
        readonly ISocketAdapter inner;
        readonly SynchronizationContext main;

        public MainThreadSocketAdapter(ISocketAdapter inner, SynchronizationContext main)
        {
            this.inner = inner;
            this.main = main;
            inner.Connected += () => Post(() => Connected?.Invoke());
            inner.Closed += reason => Post(() => Closed?.Invoke(reason));
            inner.ReceivedError += e => Post(() => ReceivedError?.Invoke(e));
            inner.Received += buffer =>
            {
                var copy = new ArraySegment<byte>(buffer.ToArray());
                Post(() => Received?.Invoke(copy));
            };
        }

        void Post(Action a)
        {
            if (main == null) a();
            else main.Post(_ => a(), null);
        }

        public event Action Connected;
        public event Action<string> Closed;
        public event Action<Exception> ReceivedError;
        public event Action<ArraySegment<byte>> Received;
        public bool IsConnected => inner.IsConnected;
        public bool IsConnecting => inner.IsConnecting;
        public Task CloseAsync() => inner.CloseAsync();
        public Task ConnectAsync(Uri uri, int timeout) => inner.ConnectAsync(uri, timeout);
        public Task SendAsync(ArraySegment<byte> buffer, bool reliable = true, CancellationToken canceller = default) =>
            inner.SendAsync(buffer, reliable, canceller);
    }
}
