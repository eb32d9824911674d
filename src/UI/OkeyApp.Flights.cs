/*
 * Animates tiles from where they were on screen to where the latest layout puts them, and runs the
 * per-frame table UI: turn timers, the turn banner, toasts, connection checks and the game log.
 * After a re-render, AnimateChanges compares each rendered tile's spot with lastSpots and calls
 * Fly, which hides the real tile and moves a stand-alone copy in dragLayer. UpdateFlights, called
 * from Update, advances these copies with StepFlight and shows the real tile again when each one
 * lands. CaptureFlights stores mid-air positions in lastSpots so the next layout can continue from
 * them, while CancelFlights simply drops every flyer. AnimateChanges expects lastSpots to describe
 * the previous layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Okey17.Game;
using Okey17.Net;
using UnityEngine;
using UnityEngine.UI;
namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        /// <summary>
        /// Starts with every one of the SlotCount entries set to -1.
        /// </summary>
        private readonly int[] slots = Enumerable.Repeat(-1, SlotCount).ToArray(); 
        private int pendingSlot = -1;                
        private int selectedTile = -1;
        private List<TileLogic.RackGroup> rackGroups = new List<TileLogic.RackGroup>();
        private readonly TableSettings settings = new TableSettings();
        private float pointerUpSince = -1f;
        private readonly List<(Text txt, int from, int to)> countUps = new List<(Text, int, int)>();
        private readonly Image[] bubbles = new Image[4];
        /// <summary>
        /// Start ten seconds in the past, so any age measured against them is already long expired.
        /// </summary>
        private readonly float[] bubbleAt = { -10f, -10f, -10f, -10f };
        private readonly SeatTag[] tags = new SeatTag[4];
        private readonly RectTransform[] discardSlots = new RectTransform[4];
        /// <summary>
        /// Hand index and highest log entry number already written to the console by LogNewLines;
        /// -1 makes the first call log everything.
        /// </summary>
        private int loggedHand = -1, loggedN = -1;
        /// <summary>
        /// With the -10 start, UpdateBanner sees an age of about 10 s and keeps the banner hidden
        /// until bannerAt is set.
        /// </summary>
        private float bannerAt = -10f;
        private int lastTickSecond = -1;
        /// <summary>
        /// AnimateChanges still animates the discard-area tile with this id, even when that id is
        /// in hiddenTiles.
        /// </summary>
        private int pendingDiscard = -1;
        private int lastDrawnId = -1;
        private readonly List<(int id, RectTransform rt)> groupGhost = new List<(int, RectTransform)>();
        private int lastClickTile = -1;         
        /// <summary>
        /// Screen spot of each tile id from the previous AnimateChanges pass, or its mid-air spot
        /// from CaptureFlights; Fly starts from these.
        /// </summary>
        private readonly Dictionary<int, TileSpot> lastSpots = new Dictionary<int, TileSpot>();
        private readonly List<Tracked> rendered = new List<Tracked>();
        /// <summary>
        /// At most one flight per tile id; Fly stores a new flight under the same key.
        /// </summary>
        private readonly Dictionary<int, Flight> flights = new Dictionary<int, Flight>();
        /// <summary>
        /// Flights with no real tile behind them; they shrink and fade out instead of revealing a
        /// target.
        /// </summary>
        private readonly List<Flight> decorFlights = new List<Flight>();
        /// <summary>
        /// Tiles drawn at alpha 0 that keep their previous spot, so they fly from there once shown
        /// again.
        /// </summary>
        private readonly HashSet<int> hiddenTiles = new HashSet<int>(); 
        /// <summary>
        /// Tiles that fly in from their seat tag on the next AnimateChanges; the set is cleared at
        /// the end of each pass.
        /// </summary>
        private readonly HashSet<int> newDiscards = new HashSet<int>();  
        private readonly Dictionary<int, int> goneSlot = new Dictionary<int, int>(); 
        /// <summary>
        /// Fly reads this set and rotatedTiles so a rack flyer looks like the rack tile it stands
        /// for.
        /// </summary>
        private readonly HashSet<int> flippedTiles = new HashSet<int>(); 
        private readonly HashSet<int> excludedTiles = new HashSet<int>(); 
        private readonly HashSet<int> rotatedTiles = new HashSet<int>(); 
        private List<Tracked> rackTracked = new List<Tracked>();
        private List<Tracked> meldTracked = new List<Tracked>();
        /// <summary>
        /// Pairs of section heading and body text.
        /// </summary>
        private static readonly (string, string)[] HowToSections =
        {
            ("Amaç", "4 kişi oynanır. Her elde perlerini açıp elindeki taşları bitirmeye çalışırsın. Ceza puanları toplanır; oyun sonunda en düşük puanlı oyuncu kazanır."),
            ("Tur", "Sıra sana gelince desteden ya da soldaki oyuncunun attığı taştan bir taş çek. İstersen aç ya da işle, sonra bir taş at. Eli başlatan oyuncu 15 taşla başlar ve taş çekmeden atar. Oyun saat yönünün tersine döner."),
            ("Okey", "Göstergenin aynı renkte bir üstü okeydir (gösterge 13 ise 1). Okey her taşın yerine geçer. Sahte okey, okey taşının yerine kullanılır. Gösterge sahte okey çıkarsa el roket olur (çarpan 8)."),
            ("Açmak", "Seri: aynı renk ardışık en az 3 taş (12-13-1 olmaz) ya da aynı sayı farklı renk 3-4 taş. Çift: aynı renk aynı sayı iki taş. Açmak için perlerin toplamı en az 51 olmalı. Katlamalı masada yerdeki en yüksek açılışı geçmelisin."),
            ("Yandan almak", "Açmadıysan soldakinin attığı taşı alırsan o tur o taşla açmak zorundasın. Açtıysan aldığın taşla elindeki taşlardan o tur yeni bir per kurmalısın. İşlek taş (okey dahil) yandan alınamaz; yandan alınan taş yerdeki perlere işlenemez, okeyle de değiştirilemez. Kullanamazsan Geri Ver (ceza yok); geri verince süre yenilenmez, kaldığı yerden akar."),
            ("İşlemek", "Açtıktan sonra yerdeki perlere taş ekleyebilirsin. Bir pere aynı tur bir uçtan en fazla 2 taş işlenir. İşlenen oyuncu, işlenen sayıların toplamı × 10 ceza yer. Okeyli bir perde okeyin yerine geçtiği taşı koyarak okeyi alabilirsin. Yanlış işlediysen taş atmadan önce İşlemeyi Geri Al ile taşı eline geri alabilirsin (ceza da silinir)."),
            ("Cezalar", "İşlek taş (yere işlenebilecek taş) atmak 250, okey atmak 250 ceza. Biri bitince açmayanlar 100 × çarpan, açanlar kalan taş başına 10 × çarpan (çiftte iki katı) ceza yer; elde kalan her okey 250. Çarpan okeyin rengine göre: sarı 6, kırmızı 5, siyah 4, mavi 3."),
            ("Bitmek", "Elinde tek taş kalınca ortadaki deste parlar; son taşı oraya at ve bit. Biten 100 × çarpan düşer (puanından düşülür). Rakiplerden kimse açmamışken bitmek, çiften bitmek ve okey atarak bitmek diğerlerinin cezasını her biri için ikiye katlar."),
            ("Masa ayarları", "Yardımlı: Seri Diz / Çift Diz düğmeleri var, yanlış açma engellenir, işlek taşlar işaretlenir. Hardcore: yandan alınan taşla işleme yok, bitmek daha zor. El sayısı 1, 3 ya da 5."),
            ("Çipler", "Herkes aynı giriş bedelini koyar; %5'i masa parası olarak kesilir. Birinci en çok kazanır, ikinci parasını geri alır, üçüncü yarısını, dördüncü hepsini kaybeder. Her gün bir kez günlük bonus alabilirsin."),
            ("Istakada", "Taşları sürükleyerek diz; bir taşın üstüne bırakırsan yer değiştirmez, iki taşın arasına girer. Üstteki Skor düğmesi oyunun skor tablosunu açar. Çift dokununca taş ters döner, üç dokununca baş aşağı çevrilir. Perin ortadaki taşına basılı tutup bütün peri taşıyabilirsin. Okeyi bir serinin soluna bırakırsan başa, sağına bırakırsan sona işlenir."),
        };

        class SeatTag
        {
            public Image bg;
            public Text name, info, timer;
            public Image ring;
        }

        /// <summary>
        /// One tile widget from the last render, with the table area and seat it was drawn in.
        /// </summary>
        class Tracked
        {
            public RectTransform rt;
            public TileView t;
            public TileArea area;
            public int seat;
        }
        /// <summary>
        /// One flyer moving between two spots; clack asks for a sound on landing, and onTable picks
        /// Sfx.Place over Sfx.Clack.
        /// </summary>
        class Flight
        {
            public RectTransform flyer;
            public CanvasGroup flyerGroup, target;
            public TileSpot from, to;
            public float start, dur;
            public bool clack, decor, onTable;
        }

        private void AnimateChanges()
        {
            // Forces layout first so SpotOf reads the positions of the new layout and not the old
            // ones.
            Canvas.ForceUpdateCanvases();
            deckSpot = SpotOf(deckSlot);
            var now = new Dictionary<int, TileSpot>();
            int staged = 0;
            foreach (var r in rendered)
            {
                int id = r.t.id;
                // A hidden tile keeps its last known spot, which lets it fly from there later
                // instead of from the deck.
                if (hiddenTiles.Contains(id) && !(r.area == TileArea.Discard && id == pendingDiscard))
                {
                    Group(r.rt).alpha = 0f;
                    // If an id shows up more than once, the first entry is the one that counts.
                    if (!now.ContainsKey(id) && lastSpots.TryGetValue(id, out var hs))
                        now[id] = hs; 
                    continue;
                }
                var spot = SpotOf(r.rt);
                now[id] = spot;
                // A tile seen before flies from its old spot; Fly returns early if the move is too
                // small to see.
                if (lastSpots.TryGetValue(id, out var before))
                    Fly(r, before, spot, 0f);
                else if (r.area == TileArea.Rack)
                {
                    // During a deal each new rack tile starts 35 ms after the last one, so the
                    // tenth tile leaves 0.315 s after the first.
                    if (dealing) Fly(r, deckSpot, spot, 0.035f * staged++);
                    else if (deckDropSpot.HasValue)
                    {
                        // deckDropSpot is used by one new rack tile and then cleared; later new
                        // tiles come from the deck.
                        Fly(r, deckDropSpot.Value, spot, 0f); 
                        deckDropSpot = null;
                    }
                    else Fly(r, deckSpot, spot, 0f);
                }
                else if (!dealing && (r.area == TileArea.Meld || newDiscards.Contains(id)))
                    Fly(r, TagSpot(r.seat, spot.size * 0.6f), spot, 0f);
            }
            // lastSpots is rebuilt from this pass, so tiles that are no longer rendered lose their
            // stored spot.
            lastSpots.Clear();
            foreach (var kv in now) lastSpots[kv.Key] = kv.Value;
            newDiscards.Clear();
            // The staggered deal applies to one pass only.
            dealing = false;
        }

        void Fly(Tracked r, TileSpot from, TileSpot to, float delay)
        {
            // Dividing by the root's scale gives distances in canvas units, so the thresholds
            // below do not depend on screen resolution.
            float ls = root.lossyScale.x;
            float dist = Vector3.Distance(from.pos, to.pos) / ls;
            // An undelayed move under 2 units with a size change under 2 units is not animated,
            // and the real tile stays visible.
            if (delay <= 0f && dist < 2f && Vector2.Distance(from.size, to.size) < 2f)
                return; 
            var target = Group(r.rt);
            // The real tile stays invisible until UpdateFlights or CaptureFlights sets its alpha
            // back to 1.
            target.alpha = 0f;            
            bool rack = r.area == TileArea.Rack;
            var widget = rack && flippedTiles.Contains(r.t.id)
                ? FlippedTile(dragLayer, to.size.x, to.size.y)
                : TileWidget.Create(dragLayer, r.t, view.okey, to.size.x, to.size.y,
                    null, null, false, rack && ShowIslek(r.t));
            var flyer = widget.rectTransform;
            if (rack && rotatedTiles.Contains(r.t.id)) UpsideDown(flyer);
            flyer.anchorMin = flyer.anchorMax = new Vector2(0.5f, 0.5f);
            flyer.sizeDelta = to.size;
            var flyerGroup = Group(flyer);
            flyerGroup.blocksRaycasts = false;
            var f = new Flight
            {
                flyer = flyer, flyerGroup = flyerGroup, target = target,
                from = from, to = to,
                start = Time.time + delay,
                dur = Mathf.Clamp(0.16f + dist / 3200f, 0.16f, 0.4f), 
                clack = dist > 40f,
                onTable = r.area != TileArea.Rack                
            };
            // Places the flyer at its starting spot at once, before the first UpdateFlights.
            StepFlight(f, 0f);
            flights[r.t.id] = f;
        }
        void Decor(TileView t, TileSpot from, TileSpot to)
        {
            // A zero-size source spot produces no flyer.
            if (from.size == Vector2.zero) return;
            var widget = t == null
                ? TileBack(dragLayer)
                : TileWidget.Create(dragLayer, t, view.okey, from.size.x, from.size.y);
            var flyer = widget.rectTransform;
            flyer.anchorMin = flyer.anchorMax = new Vector2(0.5f, 0.5f);
            flyer.sizeDelta = from.size;
            var flyerGroup = Group(flyer);
            flyerGroup.blocksRaycasts = false;
            // A decor flyer ends at half its starting size; with a null tile it shows a tile back.
            to.size = from.size * 0.5f;
            var f = new Flight { flyer = flyer, flyerGroup = flyerGroup, from = from, to = to,
                start = Time.time, dur = 0.38f, decor = true };
            StepFlight(f, 0f);
            decorFlights.Add(f);
        }

        static void StepFlight(Flight f, float p)
        {
            // Cubic ease-out: p = 0.5 gives e = 1 − 0.5³ = 0.875, so most of the move happens
            // early.
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(p), 3f);
            f.flyer.position = Vector3.LerpUnclamped(f.from.pos, f.to.pos, e);
            // A normal flyer's sizeDelta is the target size, so its scale runs from the size ratio
            // down to 1; a 60-wide source and an 80-wide target start at 0.75.
            float ratio = f.to.size.x > 0 ? f.from.size.x / f.to.size.x : 1f;
            // A decor flyer is sized at its source, so its scale runs from 1 to target/source,
            // which is 0.5 for the spots Decor builds.
            float s = f.decor
                ? Mathf.Lerp(1f, f.to.size.x / Mathf.Max(1f, f.from.size.x), e)
                : Mathf.Lerp(ratio, 1f, e);
            f.flyer.localScale = new Vector3(s, s, 1f);
            // A negative p, meaning the delay has not run out yet, keeps the flyer hidden. A decor
            // flyer fades over the last 40% of its time, so at p = 0.8 its alpha is 0.5.
            f.flyerGroup.alpha = p < 0 ? 0f
                : f.decor ? (1f - Mathf.Clamp01((p - 0.6f) / 0.4f))
                : 1f;
        }

        void UpdateFlights()
        {
            if (flights.Count > 0)
            {
                // Iterates over a snapshot of the keys because finished flights are removed inside
                // the loop.
                foreach (var key in flights.Keys.ToList())
                {
                    var f = flights[key];
                    float p = (Time.time - f.start) / f.dur;
                    if (p < 1f)
                    {
                        StepFlight(f, p);
                    }
                    else
                    {
                        // On landing the copy is destroyed and the real tile is shown, with a
                        // sound only for moves longer than 40 units.
                        Destroy(f.flyer.gameObject);
                        if (f.target != null) f.target.alpha = 1f;
                        if (f.clack) { if (f.onTable) Sfx.Place(); else Sfx.Clack(); }
                        flights.Remove(key);
                    }
                }
            }
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = decorFlights.Count - 1; i >= 0; i--)
            {
                var f = decorFlights[i];
                float p = (Time.time - f.start) / f.dur;
                if (p < 1f) StepFlight(f, p);
                else { Destroy(f.flyer.gameObject); Sfx.Soft(); decorFlights.RemoveAt(i); }
            }
        }

        void CaptureFlights()
        {
            foreach (var kv in flights)
            {
                var f = kv.Value;
                // A flight still waiting on its delay keeps its start spot; otherwise the flyer's
                // current position and its on-screen size (target size times the current scale)
                // become the tile's last spot.
                lastSpots[kv.Key] = Time.time < f.start ? f.from : new TileSpot
                {
                    pos = f.flyer.position,
                    size = f.to.size * f.flyer.localScale.x
                };
                Destroy(f.flyer.gameObject);
                // Shows the real tile again, so interrupting a flight never leaves a tile
                // invisible.
                if (f.target != null) f.target.alpha = 1f;
            }
            flights.Clear();
        }

        void CancelFlights()
        {
            // Destroys the flyers without restoring any target alpha and without touching
            // lastSpots.
            foreach (var f in flights.Values.Concat(decorFlights))
                if (f.flyer != null) Destroy(f.flyer.gameObject);
            flights.Clear();
            decorFlights.Clear();
        }

        string LogLine(LogEntry l)
        {
            // Each "@" followed by a single digit becomes that seat's name; "@2" becomes
            // SeatName(2).
            string msg = Regex.Replace(l.text, "@(\\d)",
                x => SeatName(int.Parse(x.Groups[1].Value, CultureInfo.InvariantCulture)));
            // Entries with a negative seat are italic system lines; the rest get the seat name in
            // bold as a prefix.
            return l.seat < 0 ? "<i>" + msg + "</i>" : "<b>" + SeatName(l.seat) + "</b>: " + msg;
        }
        void LogNewLines()
        {
            if (view.log == null) return;
            // When a new hand starts, loggedN goes back to -1 so the new hand's entries are logged
            // from the beginning.
            if (loggedHand != view.handIndex)
            {
                loggedHand = view.handIndex;
                loggedN = -1;
                Debug.Log("[17 Okey] ---- " + (view.handIndex + 1) + ". el başladı ----");
            }
            // Only entries numbered above the last one logged are written, and loggedN then
            // follows the last entry written.
            foreach (var l in view.log.Where(x => x.n > loggedN))
            {
                // Strips the rich-text tags for the plain console.
                Debug.Log("[17 Okey] " + Regex.Replace(LogLine(l), "<.*?>", ""));
                loggedN = l.n;
            }
            RenderLog();
            RenderScore();
        }
        void RenderLog()
        {
            if (logPanel == null || !logPanel.activeSelf || view == null || view.log == null) return;
            // Shows only the last 22 entries, joined one per line.
            logText.text = string.Join("\n", view.log.Skip(Math.Max(0, view.log.Length - 22)).Select(LogLine));
        }

        void Update()
        {
            ApplySafeArea();
            WatchStuckDrag();
            // Flushes errors and checks the connection every 3 unscaled seconds; focus and unpause
            // set nextConnectionCheck to 0 to force a check on the next frame.
            if (net != null && Time.unscaledTime >= nextConnectionCheck)
            {
                nextConnectionCheck = Time.unscaledTime + 3f;
                ErrorReporter.Flush(net); 
                net.CheckConnection();
            }
            var tgo = toastText != null ? toastText.transform.parent.gameObject : null;
            // The toast hides itself once toastUntil has passed.
            if (tgo != null && tgo.activeSelf && Time.time > toastUntil) tgo.SetActive(false);
            UpdateFlights();
            UpdateBanner();
            UpdateBubbles();
            if (handEndPanel.activeSelf) UpdateHandEnd();
            if (gameEndPanel.activeSelf && view != null && view.phase == "finished") UpdateRematch();
            if (view == null || !table.activeSelf || view.seats == null) return;

            // The server's seconds left, minus the time since that view arrived, floored at 0;
            // ceiling rounding makes 4.2 s show as 5.
            float left = Mathf.Max(0f, view.turnSecondsLeft - (Time.time - viewReceivedAt));
            int cs = Mathf.CeilToInt(left);
            float fill = view.config.turnSeconds > 0
                ? Mathf.Clamp01(left / view.config.turnSeconds) : 0f;
            for (int r = 0; r < 4; r++)
            {
                // Seat r is the absolute seat; RelSeat picks the tag drawn at that seat's screen
                // position.
                var tag = tags[RelSeat(r)];
                bool act = view.phase == "playing" && view.current == r;
                tag.timer.text = act ? cs.ToString() : "";
                tag.timer.color = act && cs <= 5 ? new Color(0.85f, .1f, .1f)
                    : act ? new Color(0.15f, .15f, .15f) : UiKit.Accent;
                tag.ring.enabled = act;
                if (act)
                {
                    tag.ring.fillAmount = fill;
                    // The ring goes green to yellow over the top half and yellow to red over the
                    // bottom half; a fill of 0.75 sits halfway between yellow and green.
                    tag.ring.color = fill > 0.5f
                        ? Color.Lerp(new Color(.95f, .7f, .05f), new Color(.1f, .65f, .25f), (fill - 0.5f) * 2f)
                        : Color.Lerp(new Color(.85f, .1f, .1f), new Color(.95f, .7f, .05f), fill * 2f);
                }
                // The active tag pulses 3.5% larger and smaller.
                float pulse = act ? 1f + 0.035f * Mathf.Sin(Time.time * 6f) : 1f;
                tag.bg.rectTransform.localScale = new Vector3(pulse, pulse, 1f);
            }
            // Ticks once per second during the last five seconds of your own turn; the reset below
            // lets the next turn tick again.
            if (MyTurn && cs <= 5 && cs > 0 && cs != lastTickSecond)
            {
                lastTickSecond = cs;
                Sfx.Tick();
            }
            else if (!MyTurn || cs > 5) lastTickSecond = -1;
        }
        void OnApplicationFocus(bool focused)
        {
            if (focused) nextConnectionCheck = 0f;
        }
        void OnApplicationPause(bool paused)
        {
            if (!paused) nextConnectionCheck = 0f;
        }
        void ApplySafeArea()
        {
            var sa = Screen.safeArea;
            var size = new Vector2Int(Screen.width, Screen.height);
            // Recomputes only when the safe area or screen size changes, and skips a zero-size
            // screen.
            if (sa == appliedSafeArea && size == appliedScreen || size.x == 0 || size.y == 0) return;
            appliedSafeArea = sa;
            appliedScreen = size;

            float aspect = sa.width / sa.height;
            float clamped = Mathf.Clamp(aspect, MinAspect, MaxAspect);
            Rect r = sa;
            // A safe area wider than MaxAspect keeps its full height and is centred at the clamped
            // width; one narrower than MinAspect keeps its width and is centred vertically.
            if (aspect > clamped)
            {
                float w = sa.height * clamped;
                r = new Rect(sa.x + (sa.width - w) / 2f, sa.y, w, sa.height);
            }
            else if (aspect < clamped)
            {
                float h = sa.width / clamped;
                r = new Rect(sa.x, sa.y + (sa.height - h) / 2f, sa.width, h);
            }
            root.anchorMin = new Vector2(r.xMin / size.x, r.yMin / size.y);
            root.anchorMax = new Vector2(r.xMax / size.x, r.yMax / size.y);
            root.offsetMin = root.offsetMax = Vector2.zero;

            var scaler = root.GetComponentInParent<CanvasScaler>();
            if (scaler != null)
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                // Scales against a 1920×1080 reference, by height when the aspect is at least 16:9
                // and by width otherwise; a rect 1440 tall at 16:9 gives 1.333.
                scaler.scaleFactor = clamped >= 1920f / 1080f ? r.height / 1080f : r.width / 1920f;
            }
        }
        void UpdateBanner()
        {
            float age = Time.time - bannerAt;
            bool show = age < 1.5f && table.activeSelf;
            if (turnBanner.gameObject.activeSelf != show) turnBanner.gameObject.SetActive(show);
            if (!show) return;
            // The banner grows from 0.6 to 1.08 over 0.2 s and settles to 1 by 0.35 s.
            float s = age < 0.2f ? Mathf.Lerp(0.6f, 1.08f, age / 0.2f)
                : Mathf.Lerp(1.08f, 1f, Mathf.Clamp01((age - 0.2f) / 0.15f));
            turnBanner.rectTransform.localScale = new Vector3(s, s, 1f);
            // The fade starts at 1.1 s and ends at 1.5 s; at 1.3 s the alpha is 0.5.
            turnBanner.GetComponent<CanvasGroup>().alpha = age > 1.1f ? 1f - (age - 1.1f) / 0.4f : 1f;
        }
        void Toast(string msg, bool error = true)
        {
            toastText.text = msg;
            toastText.transform.parent.GetComponent<Image>().color = error
                ? new Color(.6f, .1f, .1f, 0.92f) : new Color(.1f, .35f, .2f, 0.92f);
            toastText.transform.parent.gameObject.SetActive(true);
            // Update hides the toast after 3 s, and an error toast also plays the error sound.
            toastUntil = Time.time + 3f;
            if (error) Sfx.Error(); 
        }
        /// <summary>
        /// A green toast that stays up until the next Toast call sets a new deadline.
        /// </summary>
        void Notice(string msg) { Toast(msg, false); toastUntil = float.MaxValue; }
        async void OnApplicationQuit()
        {
            // Any error from closing the connection is swallowed while the app quits.
            if (net != null) { try { await net.CloseAsync(); } catch { } }
        }
    }
}
