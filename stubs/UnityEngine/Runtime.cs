// Stand-in for Unity's runtime statics (Time, Screen, Application, Debug, PlayerPrefs, GUIUtility,
// JsonUtility, Awaitable) and its assets (Sprite, Texture2D, Font, AudioClip, AudioSource).
// Values are stored and read back; sound, links and the clipboard are reported on Engine.Output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = new Stopwatch();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Restart() { clock.Restart(); time = unscaledTime = 0; frameCount = 0; }

        internal static void Advance()
        {
            float now = realtimeSinceStartup;
            // Time here has no time scale and no cap, so deltaTime is the full wall-clock gap and
            // can be large after a stall; Unity limits it by maximumDeltaTime.
            deltaTime = unscaledDeltaTime = now - unscaledTime;
            time = unscaledTime = now;
            frameCount++;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// This is always the whole screen here; on devices with cutouts Unity gives a smaller
        /// rect.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, Android, IPhonePlayer, WebGLPlayer }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Platform and version are fixed values here, whatever the build or machine.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string absoluteURL { get; set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static void OpenURL(string url) => Engine.Output("open url: " + url);
        internal static void Log(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
    }

    public static class Debug
    {
        /// <summary>
        /// The stack trace passed to log listeners is always empty for these three; Unity fills it
        /// in.
        /// </summary>
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }

    /// <summary>Kept in a JSON file (FilePath) so settings and the saved session outlive a restart.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        /// <summary>Stand-in setting: the file behind the prefs.</summary>
        public static string FilePath { get => path; set { path = value; values = null; } }
        static string path = "okey17.prefs";

        static Dictionary<string, JsonElement> Values => values ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
            : new Dictionary<string, JsonElement>();

        static void Set(string key, object v) => Values[key] = JsonSerializer.SerializeToElement(v);
        public static void SetString(string key, string v) => Set(key, v);
        public static void SetInt(string key, int v) => Set(key, v);
        public static void SetFloat(string key, float v) => Set(key, v);
        public static string GetString(string key, string d = "") =>
            Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : d;
        public static int GetInt(string key, int d = 0) =>
            Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i) ? i : d;
        public static float GetFloat(string key, float d = 0) =>
            Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle() : d;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Only this call writes the file; Unity also saves the prefs when the application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(path, JsonSerializer.Serialize(Values));
    }

    public static class GUIUtility
    {
        static string buffer = "";
        public static string systemCopyBuffer
        {
            get => buffer;
            set { buffer = value ?? ""; Engine.Output("clipboard: " + buffer); }
        }
    }

    /// <summary>
    /// Public fields only, through System.Text.Json. As in Unity, a missing or null string, array
    /// or nested [Serializable] object reads as empty, not null.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(Fill(obj, obj.GetType()), obj.GetType(), options);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) => Fill(JsonSerializer.Deserialize(json, type, options), type);

        static object Fill(object value, Type type)
        {
            if (type == typeof(string)) return value ?? "";
            if (type.IsArray) return value ?? Array.CreateInstance(type.GetElementType(), 0);
            if (!type.IsClass || type.GetCustomAttribute<SerializableAttribute>() == null) return value;
            value ??= Activator.CreateInstance(type);
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var v = Fill(f.GetValue(value), f.FieldType);
                if (v is Array a && a.Length > 0 && f.FieldType.GetElementType().IsClass)
                    for (int i = 0; i < a.Length; i++) a.SetValue(Fill(a.GetValue(i), f.FieldType.GetElementType()), i);
                f.SetValue(value, v);
            }
            return value;
        }
    }

    public class Awaitable
    {
        /// <summary>Resumes on the main thread when awaited there.</summary>
        public static Task WaitForSecondsAsync(float seconds) => Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)));
    }

    public class Camera : Behaviour { }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Keeps its pixels.</summary>
    public class Texture2D : Object
    {
        readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Pivot, pixels per unit and the other settings are dropped; Unity's sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }

    public class Font : Object { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // This gives an empty object named by the path, the same one on each call for that
            // path; Unity loads the real built-in asset.
            if (!builtin.TryGetValue(path, out var o)) builtin[path] = o = new T { name = path };
            return (T)o;
        }
    }

    /// <summary>Keeps its samples.</summary>
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] d, int offsetSamples)
        {
            Array.Copy(data, offsetSamples, d, 0, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>The stand-in for a speaker: each sound is reported with its name, length and level.</summary>
    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float pitch = 1f;
        public float volume = 1f;
        /// <summary>
        /// Pitch is ignored and nothing plays; the sound is only reported.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) =>
            Engine.Output($"sound: {clip.name} {clip.length:0.00}s level {volume * volumeScale:0.00}");
    }

    public class AudioListener : Behaviour { }
}
