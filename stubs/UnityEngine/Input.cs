// Stand-in for Unity's EventSystems, the Input System's pointer state and UI module, and
// UnityWebRequest (real HTTP through HttpClient, completing on the main thread).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData e); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData e); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is dropped here; Unity keeps it on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, pressPosition, delta;
        public GameObject pointerPress, pointerDrag;
        public bool dragging;
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>
        /// This is searched for on each read, so it can be any event system that is not destroyed,
        /// even an inactive one; Unity returns the one that was last enabled.
        /// </summary>
        public static EventSystem current => FindAnyObjectByType<EventSystem>();
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData data);

        /// <summary>Calls every T on the target; an exception is logged, as the EventSystem does.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData data, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = target.GetComponents<T>().Where(h => ((Behaviour)(object)h).isActiveAndEnabled).ToList();
            foreach (var h in handlers) Engine.Guard(() => functor(h, data));
            return handlers.Count > 0;
        }

        /// <summary>The first object from the root upwards that has an active T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(h => ((Behaviour)(object)h).isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            Execute(target, data, functor);
            return target;
        }
    }
}

namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        public class ButtonControl
        {
            /// <summary>Set by the host while it holds the pointer down.</summary>
            public bool isPressed { get; set; }
        }

        public class TouchControl
        {
            public ButtonControl press { get; } = new ButtonControl();
        }
    }

    public class Pointer
    {
        public static Pointer current { get; set; } = new Pointer();
        public Controls.ButtonControl press { get; } = new Controls.ButtonControl();
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; set; }
        public IReadOnlyList<Controls.TouchControl> touches { get; } = new[] { new Controls.TouchControl() };
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// This is empty in this stub; Unity's module reads the devices and sends the pointer events.
    /// </summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>src/ names this namespace only; the stand-in runs one scene.</summary>
    public static class SceneManager { }
}

namespace UnityEngine
{
    public class AsyncOperation
    {
        Action<AsyncOperation> handlers;
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove => handlers -= value;
        }
        internal void Finish() { isDone = true; handlers?.Invoke(this); }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) => this.data = data; }
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
    }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient http = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public string url, method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Real HTTP; the operation completes on the main thread.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            var main = SynchronizationContext.Current;
            Task.Run(Send).ContinueWith(_ => main.Post(__ => op.Finish(), null));
            return op;
        }

        async Task Send()
        {
            var req = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) req.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var kv in headers)
                if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) req.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            try
            {
                using var res = await http.SendAsync(req, cts.Token);
                responseCode = (long)res.StatusCode;
                var body = await res.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.data = body;
                result = res.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                // The message here ends at the status code; Unity's message also gives the reason
                // phrase after it.
                if (!res.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        /// <summary>
        /// This frees nothing here; Unity releases the native request and its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
