using System;
using System.Collections.Generic;
using Nakama;
using UnityEngine;

namespace Okey17.Net {
    /// <summary>
    /// İstemcinin beklenmeyen hatalarını yakalayıp sunucuya bildirir.
    /// Aynı (mesaj + ilk stack satırı) çifti aynı oturumda yalnız bir kez kuyruğa girer;
    /// tekrarlarında `count` artar. Oturum başına en fazla MaxPerSession farklı hata tutulur.
    /// </summary>
    public static class ErrorReporter {
        const int MaxPerSession = 10;

        /// <summary>
        /// Keyed by message plus the first stack line, so the same exception from the same place is
        /// stored once per session and later hits only raise its count.
        /// </summary>
        static readonly Dictionary<string, ErrorReport> seen = new Dictionary<string, ErrorReport>();
        static readonly Queue<ErrorReport> pending = new Queue<ErrorReport>();
        static bool sending;
        // Hata geldiği anda oyuncunun bulunduğu ekran.
        static Func<string> where = () => "";

        public static void Init(Func<string> currentScreen) {
            where = currentScreen ?? where;
            // Removing before adding keeps repeated Init calls from subscribing twice, which would
            // double every count.
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        static void OnLog(string message, string stack, LogType type) {
            // Only exceptions are reported; errors, warnings and asserts are ignored.
            if (type != LogType.Exception) return;

            var firstLine = stack == null ? "" : stack.Split('\n')[0];
            var key = message + "|" + firstLine;
            // A duplicate still in the queue carries its higher count when sent; one already sent
            // only raises the stored count.
            if (seen.TryGetValue(key, out var dup)) { dup.count++; return; }
            // Once ten distinct errors are seen, new ones are dropped while known ones keep
            // counting.
            if (seen.Count >= MaxPerSession) return;

            var r = new ErrorReport {
                message = message, stack = stack,
                platform = Application.platform.ToString(),
                version = Application.version,
                where = where(), count = 1
            };
            seen[key] = r;
            pending.Enqueue(r);
        }

        /// <summary>
        /// Async void, so callers cannot await it; the sending flag keeps a second call from
        /// starting a parallel send loop.
        /// </summary>
        public static async void Flush(OkeyNet net) {
            if (sending || pending.Count == 0 || net == null || net.Session == null) return;
            sending = true;
            try {
                while (pending.Count > 0) {
                    // Peek before the await and dequeue only after it succeeds, so a failed send
                    // leaves the report queued for the next Flush.
                    await net.ReportErrorAsync(pending.Peek());
                    pending.Dequeue();
                }
            } catch (Exception e) {
                // Sunucu kapalıysa kuyruk bekler; ölen bağlantıyla günlüğü şişirmeyelim.
                Debug.LogWarning("hata raporu gönderilemedi: " + e.Message);
            } finally {
                // Reset in finally so a failed send does not block every later Flush.
                sending = false;
            }
        }
    }
}
