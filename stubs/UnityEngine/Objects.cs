// Stand-in for Unity's object model (Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour and coroutines): plain data with Unity's life-cycle rules, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // Unity's rule: a destroyed object compares equal to null.
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Done at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object o) { if (!Dead(o)) Engine.destroyQueue.Add(o); }
        /// <summary>
        /// This does nothing here; in Unity the object is moved to a scene that outlives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Inactive objects and disabled components count here as long as they are not destroyed;
        /// Unity's form without arguments skips inactive objects.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in Engine.objects.ToList())
            {
                if (go.destroyed) continue;
                if (go is T g) return g;
                foreach (var c in go.components) if (c is T t && !c.destroyed) return t;
            }
            return null;
        }

        internal virtual void DestroyNow() { destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Any(NeedsRect);
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.objects.Add(this);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        static bool NeedsRect(Type t) => t == typeof(RectTransform) || typeof(Canvas).IsAssignableFrom(t)
            || typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) && !typeof(EventSystems.EventSystem).IsAssignableFrom(t);

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Snapshot();
            active = value;
            Engine.Refresh(before);
        }

        internal List<(Behaviour b, bool on)> Snapshot() =>
            transform.Subtree().SelectMany(t => t.gameObject.components.OfType<Behaviour>()).Select(b => (b, b.isActiveAndEnabled)).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (NeedsRect(type) && !(transform is RectTransform)) UpgradeTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is Behaviour b) Engine.Added(b);
            return c;
        }

        void UpgradeTransform()
        {
            var old = transform;
            var rt = new RectTransform();
            rt.Attach(this);
            rt.localScale = old.localScale;
            rt.localEulerAngles = old.localEulerAngles;
            var parent = old.parent;
            int index = parent is null ? 0 : parent.children.IndexOf(old);
            if (parent != null) parent.children[index] = rt;
            rt.parentRef = parent;
            foreach (var c in old.children) { c.parentRef = rt; rt.children.Add(c); }
            components[components.IndexOf(old)] = rt;
            transform = rt;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var before = Snapshot();
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            destroyed = true;
            Engine.Refresh(before);
            foreach (var c in components) c.destroyed = true;
            transform.parent?.children.Remove(transform);
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal virtual void Attach(GameObject go) => gameObject = go;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b && b.isActiveAndEnabled) { destroyed = true; Engine.Send(b, "OnDisable"); }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        public Vector3 localScale = Vector3.one;
        public Vector3 localEulerAngles;

        internal IEnumerable<Transform> Subtree()
        {
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.Subtree()) yield return d;
        }

        public Transform parent { get => parentRef; set => SetParent(value); }

        /// <summary>
        /// worldPositionStays is ignored. The local position is kept, so the world position moves
        /// with the new parent, whereas Unity by default recomputes the local values to hold the
        /// world pose. The parent setter behaves the same way.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var before = gameObject.Snapshot();
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            Engine.Refresh(before);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.children.IndexOf(this);
        public void SetAsFirstSibling() { if (parentRef == null) return; parentRef.children.Remove(this); parentRef.children.Insert(0, this); }
        public void SetAsLastSibling() { if (parentRef == null) return; parentRef.children.Remove(this); parentRef.children.Add(this); }

        /// <summary>A name, or a path of names joined by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

        public virtual Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        /// <summary>
        /// Rotation plays no part here, only position and scale; Unity's version also rotates the
        /// point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var d = p - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
    }

    /// <summary>Anchors and offsets as Unity stores them; the rect follows from the parent's rect.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;

        // The overlay canvas fills the screen; its parent is not a RectTransform.
        bool CanvasRoot => !(parent is RectTransform) && GetComponent<Canvas>() != null;
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                var size = CanvasRoot ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return pr.min + Vector2.Scale(pr.size, a);
        }

        /// <summary>
        /// On set, the z of the value is dropped and reads back as 0; Unity keeps a RectTransform's
        /// local z.
        /// </summary>
        public override Vector3 localPosition
        {
            get => CanvasRoot ? Vector3.zero : (Vector3)(AnchorReference() + anchoredPosition);
            set { if (!CanvasRoot) anchoredPosition = (Vector2)value - AnchorReference(); }
        }

        public override Vector3 position
        {
            get => CanvasRoot ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : base.position;
            set => base.position = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                var before = gameObject.Snapshot();
                on = value;
                Engine.Refresh(before);
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs to the first yield at once, then a step each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        internal bool done;

        internal Coroutine(IEnumerator routine) => stack.Push(routine);

        internal void Step()
        {
            // Only custom yield instructions and other coroutines hold a coroutine here. Any other
            // value, such as an AsyncOperation or a web request's operation, lets it resume on the
            // next step, while Unity waits until the operation is done.
            if (waitingOn is CustomYieldInstruction y && y.keepWaiting) return;
            if (waitingOn is Coroutine c && !c.done) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                var value = top.Current;
                if (value is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = value;
                return;
            }
            done = true;
        }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) => until = Time.realtimeSinceStartup + seconds;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }
}
