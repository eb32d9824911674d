// Stand-in for the Unity player (Unity can't be had here): it starts the game as Unity does, runs
// frames on its own thread, and turns typed commands into the taps, drags and typing the EventSystem
// would deliver, then prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Okey17.Net;
using Okey17.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace OkeyHost
{
    public class Host
    {
        const float FrameSeconds = 1f / 60f;
        readonly TextWriter output;

        public Host(TextWriter output) => this.output = output;

        /// <summary>The calling thread becomes the main thread; the game boots and runs its first frame.</summary>
        public void Boot(int width = 1920, int height = 1080, string prefs = "okey17.prefs")
        {
            Engine.Reset();
            Engine.Start();
            Engine.Output = Say;
            // One host at a time owns the log.
            Application.logMessageReceived -= OnLog;
            current = this;
            Application.logMessageReceived += OnLog;
            Screen.SetResolution(width, height, true);
            PlayerPrefs.FilePath = prefs;
            Engine.LoadGame(typeof(OkeyApp).Assembly);
            Engine.Frame();
        }

        void Say(string line) { lock (output) output.WriteLine(line); }

        static Host current;

        static void OnLog(string message, string stack, LogType type) =>
            current.Say(type == LogType.Log ? message : type + ": " + message + (type == LogType.Exception ? "\n" + stack : ""));

        /// <summary>Runs frames, about 60 a second, for this long.</summary>
        public void Wait(double seconds)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                Engine.Frame();
                var rest = FrameSeconds - clock.Elapsed.TotalSeconds % FrameSeconds;
                Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            while (clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>One typed command; false after quit.</summary>
        public bool Exec(string line)
        {
            var parts = line.Trim().Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "": return true;
                case "show": Say(Show()); break;
                case "wait": Wait(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "click": Press(arg, hold: false); break;
                case "hold": Press(arg, hold: true); break;
                case "type": Type(arg); break;
                case "drag": Drag(arg); break;
                case "quit": Engine.Quit(); return false;
                default: Say("komut bilinmiyor: " + parts[0]); break;
            }
            Engine.Frame();
            return true;
        }

        // ----- targets --------------------------------------------------

        static string PathOf(Transform t) => t.parent == null ? t.gameObject.name : PathOf(t.parent) + "/" + t.gameObject.name;

        static IEnumerable<Transform> All() => Engine.Roots.SelectMany(r => r.GetComponentsInChildren<Transform>(true));

        /// <summary>
        /// An object's name, a path ending in its name, or a button's label; active ones first.
        /// NAME#N picks the Nth active match, for fields that share a name.
        /// </summary>
        GameObject Find(string target)
        {
            int nth = 1, hash = target.LastIndexOf('#');
            if (hash > 0 && int.TryParse(target.Substring(hash + 1), out nth)) target = target.Substring(0, hash);
            else nth = 1;
            var found = All().Where(t => ("/" + PathOf(t)).EndsWith("/" + target)
                    || t.GetComponent<Button>() != null && Label(t.GetComponent<Button>()) == target)
                .Select(t => t.gameObject).ToList();
            var go = found.Where(g => g.activeInHierarchy).Skip(nth - 1).FirstOrDefault();
            if (go == null) Say(found.Count > 0 ? "gizli: " + target : "bulunamadı: " + target);
            return go;
        }

        static string Label(Button b) => b.GetComponentInChildren<Text>(true)?.text;

        bool Pressable(GameObject go, string target)
        {
            var handler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) ?? go;
            var s = handler.GetComponent<Selectable>();
            if (s == null || s.IsInteractable()) return true;
            Say("basılamaz: " + target);
            return false;
        }

        static Vector2 Center(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            return rt.TransformPoint(rt.rect.center);
        }

        PointerEventData Pointer(GameObject go) =>
            new PointerEventData(EventSystem.current) { position = Center(go), pressPosition = Center(go) };

        // ----- input ----------------------------------------------------

        void Press(string target, bool hold)
        {
            // Input is handled inside a frame, so the press is timed from a fresh clock; the target
            // is looked up after it, as that frame may redraw it.
            Engine.Frame();
            var go = Find(target);
            if (go == null || !Pressable(go, target)) return;
            var e = Pointer(go);
            UnityEngine.InputSystem.Pointer.current.press.isPressed = true;
            e.pointerPress = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(go, e, (h, d) => h.OnPointerDown((PointerEventData)d)) ?? go;
            Wait(hold ? DragItem.HoldSeconds + 0.1 : FrameSeconds);
            UnityEngine.InputSystem.Pointer.current.press.isPressed = false;
            // A tap is one gesture: if a redraw replaced the object meanwhile, it lands on the new one.
            if (go == null && (go = Find(target)) == null) return;
            if (e.pointerPress == null) e.pointerPress = go;
            ExecuteEvents.Execute<IPointerUpHandler>(e.pointerPress, e, (h, d) => h.OnPointerUp((PointerEventData)d));
            ExecuteEvents.ExecuteHierarchy<IPointerClickHandler>(go, e, (h, d) => h.OnPointerClick((PointerEventData)d));
        }

        /// <summary>drag SOURCE TARGET [x] [hold]: x is the drop's offset from the target's centre in widths.</summary>
        void Drag(string arg)
        {
            var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) { Say("drag KAYNAK HEDEF [x] [hold]"); return; }
            Engine.Frame();
            var source = Find(words[0]);
            var target = Find(words[1]);
            if (source == null || target == null) return;
            float x = words.Length > 2 && float.TryParse(words[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
            bool hold = words.Contains("hold");

            var e = Pointer(source);
            var pointer = UnityEngine.InputSystem.Pointer.current;
            pointer.press.isPressed = true;
            e.pointerPress = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(source, e, (h, d) => h.OnPointerDown((PointerEventData)d)) ?? source;
            Wait(hold ? DragItem.HoldSeconds + 0.1 : FrameSeconds);
            // As with a tap, a redraw meanwhile hands the gesture to the new objects.
            if (source == null && (source = Find(words[0])) == null || target == null && (target = Find(words[1])) == null) return;
            e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(source);
            e.dragging = true;
            ExecuteEvents.Execute<IBeginDragHandler>(e.pointerDrag, e, (h, d) => h.OnBeginDrag((PointerEventData)d));
            var rt = (RectTransform)target.transform;
            e.position = Center(target) + new Vector2(x * rt.rect.width * rt.lossyScale.x, 0);
            ExecuteEvents.Execute<IDragHandler>(e.pointerDrag, e, (h, d) => h.OnDrag((PointerEventData)d));
            ExecuteEvents.ExecuteHierarchy<IDropHandler>(target, e, (h, d) => h.OnDrop((PointerEventData)d));
            ExecuteEvents.Execute<IEndDragHandler>(e.pointerDrag, e, (h, d) => h.OnEndDrag((PointerEventData)d));
            pointer.press.isPressed = false;
            ExecuteEvents.Execute<IPointerUpHandler>(e.pointerPress, e, (h, d) => h.OnPointerUp((PointerEventData)d));
        }

        /// <summary>type TARGET TEXT: the field takes focus (its text selected) and gets each character.</summary>
        void Type(string arg)
        {
            var parts = arg.Split(' ', 2);
            var go = Find(parts[0]);
            if (go == null) return;
            var field = go.GetComponentInParent<InputField>() ?? go.GetComponentInChildren<InputField>();
            if (field == null || !field.IsInteractable()) { Say("yazılamaz: " + parts[0]); return; }
            field.text = "";
            foreach (var c in parts.Length > 1 ? parts[1] : "") field.Append(c);
        }

        // ----- screen ---------------------------------------------------

        /// <summary>Every active text, button, input field and tile, in drawing order.</summary>
        public string Show()
        {
            var lines = new List<string>();
            foreach (var r in Engine.Roots) Walk(r.transform, lines);
            return string.Join("\n", lines);
        }

        void Walk(Transform t, List<string> lines)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f) return;
            var name = go.name;
            if (go.GetComponent<InputField>() is InputField f)
            {
                lines.Add($"{name}: «{f.textComponent?.text}»" + (f.IsInteractable() ? "" : " (kapalı)"));
                return;
            }
            if (name.StartsWith("Tile_")) { lines.Add($"{name} [{Face(t)}]"); return; }
            Text label = null;
            if (go.GetComponent<Button>() is Button b)
            {
                label = b.GetComponentsInChildren<Text>().FirstOrDefault(x => x.transform.parent == t);
                lines.Add($"{name} [{Plain(label?.text ?? "")}]" + (b.IsInteractable() ? "" : " (kapalı)"));
            }
            else if (go.GetComponent<Text>() is Text text && text.enabled && text.text != "") lines.Add(Plain(text.text));
            foreach (Transform c in t) if (label == null || c != label.transform) Walk(c, lines);
        }

        static string Plain(string rich) => Regex.Replace(rich, "<.*?>", "").Replace("\n", " / ");

        /// <summary>A tile by its face, in the game's own words (TileWidget.Describe).</summary>
        static string Face(Transform tile)
        {
            var num = tile.GetComponentsInChildren<Text>(true).FirstOrDefault(x => x.gameObject.name == "Num");
            if (num == null) return "ters";
            if (num.text == "OKEY") return "OKEY";
            var c = num.color;
            var key = new[] { "yellow", "red", "black", "blue" }.FirstOrDefault(k =>
                Mathf.Abs(UiKit.TileColor(k).r - c.r) + Mathf.Abs(UiKit.TileColor(k).g - c.g) + Mathf.Abs(UiKit.TileColor(k).b - c.b) < 0.01f) ?? "";
            int.TryParse(num.text, out var n);
            return TileWidget.Describe(new TileView { id = 0, color = key, num = n, fake = num.text == "S" });
        }
    }
}
