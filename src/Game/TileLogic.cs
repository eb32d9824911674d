using System.Collections.Generic;
using System.Linq;
using Okey17.Net;

namespace Okey17.Game
{
    /// <summary>
    /// Client-side mirror of the server's tile rules, used for drag handling
    /// and the prediction overlay.
    /// </summary>
    public static class TileLogic
    {
        public static bool IsJoker(TileView t, OkeyInfo okey)
        {
            return okey != null && okey.jokerIds != null && okey.jokerIds.Contains(t.id);
        }

        public static bool IsIndicatorTwin(TileView t, OkeyInfo okey)
        {
            return okey != null && okey.indicatorTwinId == t.id;
        }

        public static readonly string[] ColorOrder =
            { "yellow", "red", "black", "blue" };

        public static int ColorIndex(string c)
        {
            int i = System.Array.IndexOf(ColorOrder, c);
            return i < 0 ? 9 : i;
        }

        /// <summary>Display hand order: by numeric value (then colour) or
        /// grouped by colour (then number); jokers always last.</summary>
        public static List<int> Sort(IEnumerable<TileView> hand, OkeyInfo okey, bool byColor)
        {
            return hand.OrderBy(t => IsJoker(t, okey) ? 1 : 0)
                .ThenBy(t =>
                {
                    (string c, int n)? nat = Natural(t, okey);
                    if (nat == null) return 0;
                    return byColor ? ColorIndex(nat.Value.c) * 100 + nat.Value.n
                        : nat.Value.n * 100 + ColorIndex(nat.Value.c);
                })
                .Select(t => t.id)
                .ToList();
        }

        /// <summary>(color, number) of a tile; a fake okey takes the okey's
        /// colour and number. Null = joker.</summary>
        public static (string color, int num)? Natural(TileView t, OkeyInfo okey)
        {
            if (IsJoker(t, okey)) return null;
            return t.fake ? (okey.color, okey.num) : (t.color, t.num);
        }

        /// <summary>Run score: the sum of the numbers the tiles stand for,
        /// read in either direction. 3 to 13 tiles, same colour, consecutive
        /// numbers within 1..13. Returns -1 if the tiles are not a valid run.</summary>
        public static int RunValue(IList<TileView> tiles, OkeyInfo okey)
        {
            if (tiles.Count < 3 || tiles.Count > 13) return -1;
            int v = RunValueOrdered(tiles, okey);
            // Tried forward first, then reversed, so a run laid high-to-low still scores; the
            // reversal only matters when the forward reading fails.
            return v >= 0 ? v : RunValueOrdered(tiles.Reverse().ToList(), okey);
        }

        private static int RunValueOrdered(IList<TileView> tiles, OkeyInfo okey)
        {
            int idx = -1;
            for (int i = 0; i < tiles.Count; i++)
                if (Natural(tiles[i], okey) != null) { idx = i; break; }
            // An all-joker run has no anchor and is rejected here.
            if (idx < 0) return -1;
            var f = Natural(tiles[idx], okey).Value;
            // The first natural pins where the run starts, since jokers take whatever number their
            // slot needs; e.g. a natural 5 at index 2 gives start 3.
            int start = f.num - idx;
            // The implied span must fit in 1..13, so a joker cannot stand for 0 or 14.
            if (start < 1 || start + tiles.Count - 1 > 13) return -1;
            for (int i = 0; i < tiles.Count; i++)
            {
                var n = Natural(tiles[i], okey);
                if (n != null && (n.Value.color != f.color || n.Value.num != start + i)) return -1;
            }
            int sum = 0;
            // Scores the numbers the slots stand for, jokers included; e.g. start 3 with 4 tiles
            // gives 3+4+5+6 = 18.
            for (int i = 0; i < tiles.Count; i++) sum += start + i;
            return sum;
        }

        /// <summary>Set (three or four): same number, distinct colours,
        /// score = tile count × number, e.g. 7 blue+red+yellow = 3×7 = 21.
        /// -1 = invalid.</summary>
        public static int SetValue(IList<TileView> tiles, OkeyInfo okey)
        {
            if (tiles.Count < 3 || tiles.Count > 4) return -1;
            var nats = tiles.Select(t => Natural(t, okey)).Where(n => n != null)
                .Select(n => n.Value).ToList();
            // A set made only of jokers is invalid, because its number is unknown.
            if (nats.Count == 0) return -1;
            int num = nats[0].num;
            if (nats.Any(n => n.num != num)) return -1;
            if (nats.Select(n => n.color).Distinct().Count() != nats.Count)
                return -1;
            // Jokers count at the set's number too, so the score uses the full tile count and not
            // just the naturals.
            return num * tiles.Count;
        }

        /// <summary>Pair score: two jokers are invalid; an indicator twin
        /// scores 2×indicator; joker + natural = 2×natural; otherwise both
        /// tiles must match, scoring 2×num. -1 = invalid.</summary>
        public static int PairValue(IList<TileView> tiles, OkeyInfo okey, int indicatorNum)
        {
            if (tiles.Count != 2) return -1;
            bool j0 = IsJoker(tiles[0], okey), j1 = IsJoker(tiles[1], okey);
            if (j0 && j1) return -1;
            bool twin0 = IsIndicatorTwin(tiles[0], okey), twin1 = IsIndicatorTwin(tiles[1], okey);
            // An indicator twin makes the pair valid whatever the other tile is, and it is checked
            // before the joker case.
            if (twin0 || twin1) return 2 * indicatorNum;
            // Only one of the two tiles is a joker here, so Natural on the other one is never
            // null.
            if (j0 || j1) return 2 * Natural(j0 ? tiles[1] : tiles[0], okey).Value.num;
            var n0 = Natural(tiles[0], okey).Value;
            var n1 = Natural(tiles[1], okey).Value;
            if (n0.color != n1.color || n0.num != n1.num) return -1;
            return 2 * n0.num;
        }

        public static int MeldValue(string kind, IList<TileView> tiles, OkeyInfo okey, int indicatorNum)
        {
            if (kind == "run") return RunValue(tiles, okey);
            if (kind == "set") return SetValue(tiles, okey);
            // Any kind that is not "run" or "set" is scored as a pair.
            return PairValue(tiles, okey, indicatorNum);
        }

        /// <summary>Index of the first joker in the meld that the tile can
        /// replace while keeping the meld valid. -1 = none.</summary>
        public static int SwapIndex(MeldView meld, TileView tile, OkeyInfo okey, int indicatorNum)
        {
            if (IsJoker(tile, okey)) return -1;
            // A set of three is not offered a swap, so taking out its joker never leaves fewer
            // than three tiles.
            if (meld.kind == "set" && meld.tiles.Length < 4) return -1;
            for (int i = 0; i < meld.tiles.Length; i++)
            {
                if (!IsJoker(meld.tiles[i], okey)) continue;
                // Works on a copy so the displayed meld is not changed while each joker slot is
                // tested.
                var test = meld.tiles.ToList();
                test[i] = tile;
                if (MeldValue(meld.kind, test, okey, indicatorNum) >= 0) return i;
            }
            return -1;
        }

        /// <summary>Whether the tile can be played onto any of the given melds:
        /// extending a run at either end, growing a set below four tiles,
        /// an indicator twin on a pair, or replacing a joker.</summary>
        public static bool IsIslek(TileView tile, MeldView[] melds, OkeyInfo okey, int indicatorNum)
        {
            if (melds == null) return false;
            foreach (var m in melds)
            {
                if (m.kind == "run")
                {
                    // Tries the tile at the low end and at the high end; RunValue also reads each
                    // list reversed, so either orientation of the meld counts.
                    var lower = new List<TileView> { tile };
                    lower.AddRange(m.tiles);
                    var upper = m.tiles.ToList();
                    upper.Add(tile);
                    if (RunValue(lower, okey) >= 0 || RunValue(upper, okey) >= 0) return true;
                }
                else if (m.kind == "set")
                {
                    var grow = m.tiles.ToList();
                    grow.Add(tile);
                    if (m.tiles.Length < 4 && SetValue(grow, okey) >= 0) return true;
                }
                else if (IsIndicatorTwin(tile, okey)) return true;
                // Runs for every kind, so a tile that cannot extend a meld can still be playable
                // by replacing one of its jokers.
                if (SwapIndex(m, tile, okey, indicatorNum) >= 0) return true;
            }
            return false;
        }

        /// <summary>A shelf candidate: 2+ adjacent tiles in one rack row,
        /// classified as run/set/pair when valid; otherwise kind is empty
        /// and value is -1.</summary>
        public class RackGroup
        {
            public List<int> slots = new List<int>();     // flat slot indices (row*perRow+col)
            public List<TileView> tiles = new List<TileView>();
            public string kind = "";                      // "run" | "set" | "pair" | ""
            public int value = -1;
            public bool Valid => value >= 0;
        }

        public static List<RackGroup> FindGroups(int[] slots, int perRow,
            Dictionary<int, TileView> byId, OkeyInfo okey, int indicatorNum)
        {
            var groups = new List<RackGroup>();
            // Any partial row left over after whole rows is ignored.
            int rows = slots.Length / perRow;
            for (int r = 0; r < rows; r++)
            {
                RackGroup cur = null;
                for (int c = 0; c <= perRow; c++) // extra column closes the last group
                {
                    int f = r * perRow + c;
                    // A value of -1 in the extra column ends the group, in the same way as an
                    // empty or unknown slot.
                    int sid = c < perRow ? slots[f] : -1;
                    // A slot id missing from byId breaks adjacency just like an empty slot.
                    if (sid >= 0 && byId.ContainsKey(sid))
                    {
                        if (cur == null) cur = new RackGroup();
                        cur.slots.Add(f);
                        cur.tiles.Add(byId[sid]);
                    }
                    else if (cur != null)
                    {
                        // Single tiles are dropped, and groups of two or more are kept even when
                        // invalid so the UI can show them.
                        if (cur.tiles.Count >= 2)
                        {
                            Classify(cur, okey, indicatorNum);
                            groups.Add(cur);
                        }
                        cur = null;
                    }
                }
            }
            return groups;
        }

        static void Classify(RackGroup g, OkeyInfo okey, int indicatorNum)
        {
            // Two tiles are only ever tested as a pair; three or more try a run first, then a set.
            if (g.tiles.Count == 2)
            {
                g.value = PairValue(g.tiles, okey, indicatorNum);
                g.kind = g.Valid ? "pair" : "";
                return;
            }
            int r = RunValue(g.tiles, okey);
            if (r >= 0) { g.kind = "run"; g.value = r; return; }
            int s = SetValue(g.tiles, okey);
            if (s >= 0) { g.kind = "set"; g.value = s; return; }
            g.kind = ""; g.value = -1;
        }

        public static MeldReq ToMeld(RackGroup g)
        {
            return new MeldReq
            {
                kind = g.kind,
                tileIds = g.tiles.Select(t => t.id).ToArray()
            };
        }

        /// <summary>Builds a meld request from loose tiles: a pair when asked
        /// for or when there are two tiles, a set when the naturals share a
        /// number with distinct colours, otherwise a run ordered with jokers
        /// in the gaps.</summary>
        public static MeldReq BuildMeld(List<TileView> tiles, OkeyInfo okey, bool pairOnly)
        {
            int[] ids = tiles.Select(t => t.id).ToArray();
            // With two tiles the result is a pair even without pairOnly, whether or not they form
            // one.
            if (pairOnly || tiles.Count == 2)
                return new MeldReq { kind = "pair", tileIds = ids };
            var jokers = tiles.Where(t => IsJoker(t, okey)).ToList();
            var nats = tiles.Where(t => !IsJoker(t, okey))
                .Select(t => (tile: t, nat: Natural(t, okey).Value))
                .ToList();
            // With only jokers there is nothing to order, so the ids keep their given order as a
            // run.
            if (nats.Count == 0)
                return new MeldReq { kind = "run", tileIds = ids };
            bool sameNum = nats.All(n => n.nat.num == nats[0].nat.num);
            bool distinctColors = nats.Select(n => n.nat.color).Distinct().Count() == nats.Count;
            // At least two naturals are required, so a lone natural with jokers is built as a run
            // and not as a set.
            if (sameNum && distinctColors && tiles.Count <= 4 && nats.Count > 1)
                return new MeldReq { kind = "set", tileIds = ids };
            var ordered = OrderRun(nats.Select(n => n.tile).ToList(), jokers, okey);
            return new MeldReq { kind = "run", tileIds = ordered.Select(t => t.id).ToArray() };
        }

        /// <summary>
        /// Orders naturals by number and fills the gaps between them with
        /// jokers; remaining jokers go after the highest natural up to 13,
        /// then in front.
        /// </summary>
        public static List<TileView> OrderRun(List<TileView> naturals, List<TileView> jokers,
            OkeyInfo okey)
        {
            var ordered = naturals.OrderBy(t => Natural(t, okey).Value.num).ToList();
            var all = new List<TileView>();
            var queue = new Queue<TileView>(jokers);
            for (int i = 0; i < ordered.Count; i++)
            {
                if (i > 0)
                {
                    int gap = Natural(ordered[i], okey).Value.num
                        - Natural(ordered[i - 1], okey).Value.num - 1;
                    // A gap gets only as many jokers as remain, so a run with too few jokers keeps
                    // a hole that RunValue will reject.
                    for (int g = 0; g < gap && queue.Count > 0; g++)
                        all.Add(queue.Dequeue());
                }
                all.Add(ordered[i]);
            }
            int last = ordered.Count > 0 ? Natural(ordered[ordered.Count - 1], okey).Value.num : 0;
            while (queue.Count > 0)
            {
                // Leftover jokers extend upward until 13 and then go in front; e.g. naturals 12,13
                // with one joker give J,12,13.
                if (last < 13)
                {
                    all.Add(queue.Dequeue());
                    last++;
                }
                else all.Insert(0, queue.Dequeue());
            }
            return all;
        }

        /// <summary>Board extent of a run: the first natural fixes it; an
        /// all-joker run is assumed to start at 1. Returns (start, end)
        /// 1-based.</summary>
        public static (int start, int end) RunRange(MeldView meld, OkeyInfo okey)
        {
            for (int i = 0; i < meld.tiles.Length; i++)
            {
                var n = Natural(meld.tiles[i], okey);
                if (n != null)
                {
                    // The run's start is the first natural's number minus its index, so leading
                    // jokers shift it down.
                    int s = n.Value.num - i;
                    return (s, s + meld.tiles.Length - 1);
                }
            }
            int len = meld.tiles.Length;
            // With no natural to anchor it, the run is treated as starting at 1.
            return (1, len);
        }

        /// <summary>
        /// Plans a lay-off onto a run: tiles go on the start or the end side,
        /// naturals in number order with jokers filling the missing numbers.
        /// Returns the side ("start" or "end") and the ordered tile ids.
        /// </summary>
        public static (string side, int[] order) LayOffPlan(MeldView meld,
            List<TileView> tiles, OkeyInfo okey, bool preferStart = false)
        {
            if (meld.kind != "run")
                return ("end", tiles.Select(t => t.id).ToArray());

            var (start, end) = RunRange(meld, okey);
            var jokers = tiles.Where(t => IsJoker(t, okey)).ToList();
            var natural = tiles.Where(t => !IsJoker(t, okey)).ToList();
            string side;
            if (natural.Count > 0)
                side = natural.All(t => Natural(t, okey).Value.num < start) ? "start" : "end";
            else
                side = (preferStart && start > 1) || end >= 13 ? "start" : "end";

            List<TileView> all;
            if (side == "end")
            {
                all = new List<TileView>();
                var queue = new Queue<TileView>(jokers);
                int pos = end + 1;
                foreach (var t in natural.OrderBy(t => Natural(t, okey).Value.num))
                {
                    int num = Natural(t, okey).Value.num;
                    // Jokers fill the numbers between the run's end and the next natural while any
                    // remain; the rest go last.
                    while (pos < num && queue.Count > 0) { all.Add(queue.Dequeue()); pos++; }
                    all.Add(t);
                    pos = num + 1;
                }
                while (queue.Count > 0) all.Add(queue.Dequeue());
            }
            else
            {
                all = new List<TileView>();
                var queue = new Queue<TileView>(jokers);
                int pos = start - 1;
                foreach (var t in natural.OrderByDescending(t => Natural(t, okey).Value.num))
                {
                    int num = Natural(t, okey).Value.num;
                    // Mirrors the end side: it walks downward and prepends, so the final list is
                    // still in ascending order.
                    while (pos > num && queue.Count > 0) { all.Insert(0, queue.Dequeue()); pos--; }
                    all.Insert(0, t);
                    pos = num - 1;
                }
                while (queue.Count > 0) all.Insert(0, queue.Dequeue());
            }
            return (side, all.Select(t => t.id).ToArray());
        }
    }
}
