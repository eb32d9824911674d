// Stand-in for the game's Nakama match handler: one table of four seats playing plain Okey
// (51 to open) with bots, op-coded as in src/Net/Op.cs. Melds are judged by Okey17.Game.TileLogic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Okey17.Game;
using Okey17.Net;
using Okey17.UI;

namespace OkeyServer
{
    /// <summary>
    /// Runs one four-seat Okey table on the server, covering seating, dealing, turns, scoring and
    /// payouts. Join and Leave fill or free seats, and a bot takes over when a human leaves
    /// mid-game. A full table, or the owner's FillBots request, calls StartGame, which charges the
    /// entry fee and deals through NewHand. Each client request passes from Handle into Move, where
    /// Turn checks the seat and turn phase; a Refused exception goes back to that player as an
    /// Error, and dirty is then not set. Tick drives time: it plays a bot's move or a timed-out
    /// turn through PlainMove, starts the next hand or calls EndGame once a hand's pause ends, and
    /// closes the room after the rematch wait. Moves only mark state dirty, so each seat's own view
    /// is sent when Tick next runs.
    /// </summary>
    public class Match
    {
        class Seat
        {
            public Account Acct;
            public string Name = "";
            public bool Bot, Ready;
            public Connection Conn;
            public bool Empty => Acct == null && !Bot;
        }

        /// <summary>A refused move; its message goes back as Error 101.</summary>
        class Refused : Exception { public Refused(string m) : base(m) { } }

        public readonly string Id, Code;
        readonly CreateMatchReq cfg;
        readonly Rooms rooms;
        readonly Seat[] seats = Enumerable.Range(0, 4).Select(_ => new Seat()).ToArray();
        readonly Random rnd;
        int ownerSeat = -1;
        string phase = "waiting";   // waiting, playing, ended (between hands), finished
        int gameNo, handIndex, current, starter = -1, meldIds, logN, highestOpening, taken = -1;
        string turnPhase = "";
        DateTime turnEnds, botAt, nextAt, resendAt = DateTime.MaxValue;
        bool dirty;
        List<TileView> deck = new List<TileView>();
        readonly List<TileView>[] hands = Enumerable.Range(0, 4).Select(_ => new List<TileView>()).ToArray();
        readonly List<TileView>[] discards = Enumerable.Range(0, 4).Select(_ => new List<TileView>()).ToArray();
        readonly List<MeldView> melds = new List<MeldView>();
        readonly string[] opened = { "", "", "", "" };
        TileView indicator = new TileView { id = -1, color = "" }, finishTile = new TileView { id = -1, color = "" };
        OkeyInfo okey = new OkeyInfo { color = "", jokerIds = new int[0], indicatorTwinId = -1 };
        int[] totals = new int[4];
        readonly List<SheetRow> sheet = new List<SheetRow>();
        readonly List<LogEntry> log = new List<LogEntry>();
        // Lay-offs this turn, newest last: the meld, its tiles before, and whether it was made by the lay-off.
        readonly List<(MeldView meld, TileView[] before, TileView[] tiles)> undo = new List<(MeldView, TileView[], TileView[])>();

        public Match(string id, string code, CreateMatchReq cfg, Rooms rooms)
        {
            Id = id; Code = code; this.cfg = cfg; this.rooms = rooms;
            rnd = rooms.Settings.Seed is int seed ? new Random(seed) : new Random();
            for (int i = 0; i < Math.Min(cfg.bots, 3); i++) { seats[3 - i].Bot = true; seats[3 - i].Name = "Bot " + (3 - i + 1); }
        }

        public bool Joinable => phase == "waiting" && seats.Any(s => s.Empty);
        public bool Listed => Joinable && !cfg.@private && Code != "";

        public RoomRow Row() => new RoomRow
        {
            matchId = Id, code = Code, owner = ownerSeat >= 0 ? seats[ownerSeat].Name : "", players = seats.Count(s => !s.Empty),
            entry = cfg.entry, hands = cfg.hands, assisted = cfg.assisted, doubling = cfg.doubling, hardcore = cfg.hardcore,
        };

        int SeatOf(Account a) => Array.FindIndex(seats, s => s.Acct == a && !s.Bot);

        // ----- seats ----------------------------------------------------

        public string CanJoin(Account a) =>
            SeatOf(a) >= 0 ? null : phase != "waiting" ? "Oyun başlamış, masaya girilemez." : !Joinable ? "Masa dolu." : null;

        public void Join(Connection c)
        {
            int s = SeatOf(c.Account);
            if (s < 0)
            {
                s = Array.FindIndex(seats, x => x.Empty);
                seats[s].Acct = c.Account;
                seats[s].Name = c.Account.DisplayName;
                if (ownerSeat < 0) ownerSeat = s;
                Log(s, "masaya oturdu");
            }
            seats[s].Conn = c;
            // Sent again a moment later, in case the first state beat the join answer to the client.
            resendAt = DateTime.UtcNow.AddSeconds(0.5);
            dirty = true;
            if (seats.All(x => !x.Empty) && phase == "waiting") StartGame();
        }

        /// <summary>While waiting the seat is freed; during a game a bot takes it.</summary>
        public void Leave(Account a)
        {
            int s = SeatOf(a);
            if (s < 0) return;
            if (phase == "waiting")
            {
                seats[s] = new Seat();
                if (ownerSeat == s) ownerSeat = Array.FindIndex(seats, x => x.Acct != null);
            }
            else
            {
                seats[s].Bot = true;
                seats[s].Acct = null;
                seats[s].Conn = null;
                Log(s, "masadan çıktı, yerine bot oynuyor");
            }
            if (seats.All(x => x.Acct == null)) { rooms.Close(this); return; }
            dirty = true;
            if (phase == "finished") TryRematch();
        }

        public void Disconnected(Connection c)
        {
            int s = Array.FindIndex(seats, x => x.Conn == c);
            if (s < 0) return;
            if (phase == "waiting") { Leave(c.Account); return; }
            seats[s].Conn = null;
            dirty = true;
        }

        // ----- game flow ------------------------------------------------

        void StartGame()
        {
            foreach (var s in seats.Where(x => x.Acct != null)) { s.Acct.Chips -= cfg.entry; s.Ready = false; }
            gameNo++;
            handIndex = -1;
            totals = new int[4];
            sheet.Clear();
            NewHand();
        }

        static readonly string[] Colors = TileLogic.ColorOrder;

        void NewHand()
        {
            handIndex++;
            deck = new List<TileView>();
            for (int c = 0; c < 4; c++)
                for (int n = 1; n <= 13; n++)
                    for (int k = 0; k < 2; k++) deck.Add(new TileView { id = deck.Count, color = Colors[c], num = n });
            deck.Add(new TileView { id = 104, color = "", num = 0, fake = true });
            deck.Add(new TileView { id = 105, color = "", num = 0, fake = true });
            deck = deck.OrderBy(_ => rnd.Next()).ToList();

            indicator = Pop();
            if (indicator.fake)
                okey = new OkeyInfo { color = "", num = 0, rocket = true, multiplier = 8, jokerIds = new[] { 209 - indicator.id }, indicatorTwinId = -1 };
            else
            {
                int num = indicator.num % 13 + 1;
                okey = new OkeyInfo
                {
                    color = indicator.color, num = num, multiplier = 6 - Array.IndexOf(Colors, indicator.color),
                    jokerIds = AllTiles().Where(t => !t.fake && t.color == indicator.color && t.num == num).Select(t => t.id).ToArray(),
                    indicatorTwinId = AllTiles().First(t => !t.fake && t.color == indicator.color && t.num == indicator.num && t.id != indicator.id).id,
                };
            }

            starter = (starter + 1) % 4;
            for (int s = 0; s < 4; s++)
            {
                hands[s].Clear();
                discards[s].Clear();
                opened[s] = "";
                for (int i = 0; i < (s == starter ? 15 : 14); i++) hands[s].Add(Pop());
            }
            melds.Clear();
            highestOpening = 0;
            finishTile = new TileView { id = -1, color = "" };
            phase = "playing";
            current = starter;
            Log(-1, $"{handIndex + 1}. el başladı, gösterge {TileWidget.Describe(indicator)}");
            StartTurn("play");
        }

        IEnumerable<TileView> AllTiles() => deck.Concat(new[] { indicator });
        TileView Pop() { var t = deck[deck.Count - 1]; deck.RemoveAt(deck.Count - 1); return t; }

        void StartTurn(string turn)
        {
            turnPhase = turn;
            taken = -1;
            undo.Clear();
            turnEnds = DateTime.UtcNow.AddSeconds(cfg.turnSeconds);
            botAt = DateTime.UtcNow.AddMilliseconds(rooms.Settings.BotDelayMs ?? cfg.botDelaySeconds * 1000);
            dirty = true;
        }

        void NextTurn()
        {
            current = (current + 1) % 4;
            if (deck.Count == 0) EndHand(-1);
            else StartTurn("draw");
        }

        void EndHand(int finisher)
        {
            int mult = okey.multiplier;
            var handTotals = new int[4];
            var lines = new List<EndLine>();
            for (int s = 0; s < 4 && finisher >= 0; s++)
            {
                var line = s == finisher ? new EndLine { seat = s, kind = "finish", amount = -100 * mult, note = "bitti" }
                    : opened[s] == "" ? new EndLine { seat = s, kind = "closed", amount = 100 * mult, note = "açmadı" }
                    : new EndLine { seat = s, kind = "left", amount = 10 * mult * hands[s].Count, note = $"kalan {hands[s].Count} taş" };
                lines.Add(line);
                handTotals[s] = line.amount;
            }
            for (int s = 0; s < 4; s++)
            {
                totals[s] += handTotals[s];
                if (seats[s].Acct == null) continue;
                seats[s].Acct.Stats.handsPlayed++;
                if (s == finisher) seats[s].Acct.Stats.handsWon++;
            }
            sheet.Add(new SheetRow { hand = handIndex, label = "el sonu", seat = -1, values = handTotals });
            Log(-1, finisher >= 0 ? "@" + finisher + " bitti" : "Deste bitti, kimse bitemedi.");
            phase = "ended";
            nextAt = DateTime.UtcNow.AddSeconds(rooms.Settings.PauseSeconds);
            SendAll(Op.HandEnd, new HandEndMsg
            {
                handIndex = handIndex, finish = new FinishView { seat = finisher }, lines = lines.ToArray(), penalties = new PenaltyView[0],
                handTotals = handTotals, totals = (int[])totals.Clone(), pauseSeconds = rooms.Settings.PauseSeconds,
                revealed = Enumerable.Range(0, 4).Select(s => new RevealView { seat = s, tiles = hands[s].ToArray() }).ToArray(),
            });
            dirty = true;
        }

        /// <summary>Ranks by lowest total; the pot less a 5% fee pays first, second gets the entry back, third half.</summary>
        void EndGame()
        {
            var order = Enumerable.Range(0, 4).OrderBy(s => totals[s]).ThenBy(s => s).ToList();
            var ranks = new int[4];
            for (int i = 0; i < 4; i++) ranks[order[i]] = i + 1;
            int pot = 4 * cfg.entry, fee = pot * 5 / 100;
            int[] prize = { pot - fee - cfg.entry - cfg.entry / 2, cfg.entry, cfg.entry / 2, 0 };
            var payouts = Enumerable.Range(0, 4).Select(s => prize[ranks[s] - 1]).ToArray();
            for (int s = 0; s < 4; s++)
            {
                var a = seats[s].Acct;
                if (a == null) continue;
                a.Chips += payouts[s];
                a.Stats.games++;
                if (ranks[s] == 1) a.Stats.wins++;
                if (ranks[s] <= 2) a.Stats.top2++;
                a.Stats.chipsNet += payouts[s] - cfg.entry;
                a.Stats.bestWin = Math.Max(a.Stats.bestWin, payouts[s] - cfg.entry);
                seats[s].Ready = false;
            }
            phase = "finished";
            nextAt = DateTime.UtcNow.AddSeconds(rooms.Settings.RematchSeconds);
            SendAll(Op.GameEnd, new GameEndMsg { totals = (int[])totals.Clone(), ranks = ranks, payouts = payouts, fee = fee });
            dirty = true;
        }

        void TryRematch()
        {
            var humans = seats.Where(s => s.Acct != null && s.Conn != null).ToList();
            if (humans.Count > 0 && humans.All(s => s.Ready)) StartGame();
        }

        public void Tick(DateTime now)
        {
            if (phase == "playing" && (seats[current].Bot ? now >= botAt : now >= turnEnds)) PlainMove(current);
            else if (phase == "ended" && now >= nextAt)
            {
                if (handIndex + 1 < cfg.hands) NewHand();
                else EndGame();
            }
            else if (phase == "finished" && now >= nextAt) { rooms.Close(this); return; }
            if (now >= resendAt) { resendAt = DateTime.MaxValue; dirty = true; }
            if (dirty) { dirty = false; foreach (var s in Enumerable.Range(0, 4)) SendState(s); }
        }

        /// <summary>A bot's move, and a player's whose time ran out: draw from the deck, discard one tile.</summary>
        void PlainMove(int s)
        {
            if (turnPhase == "draw")
            {
                hands[s].Add(Pop());
                Log(s, "desteden çekti");
            }
            var t = hands[s].FirstOrDefault(x => x.id == taken) ?? hands[s][hands[s].Count - 1];
            DiscardTile(s, t);
        }

        void DiscardTile(int s, TileView t)
        {
            hands[s].Remove(t);
            Log(s, TileWidget.Describe(t) + " attı");
            if (hands[s].Count == 0) { finishTile = t; EndHand(s); return; }
            discards[s].Add(t);
            NextTurn();
        }

        // ----- moves ----------------------------------------------------

        public void Handle(Account a, long op, string json)
        {
            int s = SeatOf(a);
            if (s < 0) return;
            try
            {
                Move(s, op, json);
                dirty = true;
            }
            catch (Refused e) { Send(s, Op.Error, new ErrorMsg { message = e.Message }); }
            catch (JsonException) { Send(s, Op.Error, new ErrorMsg { message = "İstek okunamadı." }); }
        }

        static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Accounts.Json);

        void Move(int s, long op, string json)
        {
            switch (op)
            {
                case Op.Draw:
                    Turn(s, "draw");
                    if (deck.Count == 0) throw new Refused("Deste bitti.");
                    hands[s].Add(Pop());
                    turnPhase = "play";
                    Log(s, "desteden çekti");
                    break;
                case Op.TakeDiscard:
                    {
                        Turn(s, "draw");
                        int left = (s + 3) % 4;
                        var pile = discards[left];
                        if (pile.Count == 0) throw new Refused("Alınacak taş yok.");
                        var t = pile[pile.Count - 1];
                        if (!cfg.hardcore && (TileLogic.IsIslek(t, melds.ToArray(), okey, indicator.num)
                            || TileLogic.IsJoker(t, okey) && melds.Any(m => m.kind != "pair")))
                            throw new Refused("İşlek taş yandan alınamaz.");
                        pile.RemoveAt(pile.Count - 1);
                        hands[s].Add(t);
                        taken = t.id;
                        turnPhase = "play";
                        Log(s, $"@{left} oyuncusunun attığı {TileWidget.Describe(t)} taşını aldı");
                        break;
                    }
                case Op.ReturnDiscard:
                    {
                        Turn(s, "play");
                        var t = hands[s].FirstOrDefault(x => x.id == taken) ?? throw new Refused("Geri verilecek taş yok.");
                        hands[s].Remove(t);
                        discards[(s + 3) % 4].Add(t);
                        taken = -1;
                        turnPhase = "draw";
                        Log(s, "aldığı taşı geri verdi");
                        break;
                    }
                case Op.Open:
                    {
                        Turn(s, "play");
                        if (opened[s] != "") throw new Refused("Zaten açtın.");
                        var req = Read<OpenReq>(json);
                        if (req.type != "seri" && req.type != "cift") throw new Refused("Açma türü seri ya da çift olmalı.");
                        var checkedMelds = (req.melds ?? new MeldReq[0]).Select(m => Check(s, m, req.type)).ToList();
                        var ids = checkedMelds.SelectMany(m => m.tiles).Select(t => t.id).ToList();
                        if (checkedMelds.Count == 0 || ids.Distinct().Count() != ids.Count) throw new Refused("Geçersiz per.");
                        int total = checkedMelds.Sum(m => m.value);
                        int need = !cfg.doubling ? 51 : Math.Max(51, highestOpening + 1);
                        if (total < need) throw new Refused($"Açmak için en az {need} gerekir, perlerin {total}.");
                        foreach (var m in checkedMelds) Lay(s, s, m.kind, m.tiles);
                        opened[s] = req.type;
                        highestOpening = Math.Max(highestOpening, total);
                        Log(s, $"{(req.type == "seri" ? "seri" : "çift")} açtı ({total})");
                        break;
                    }
                case Op.AddMeld:
                    {
                        Turn(s, "play");
                        if (opened[s] == "") throw new Refused("Önce açmalısın.");
                        var m = Check(s, Read<MeldReq>(json), opened[s]);
                        Lay(s, s, m.kind, m.tiles);
                        Log(s, $"yere per indirdi ({m.value})");
                        break;
                    }
                case Op.LayOff:
                    {
                        Turn(s, "play");
                        if (opened[s] == "") throw new Refused("İşlemek için önce açmalısın.");
                        var req = Read<LayOffReq>(json);
                        var meld = melds.FirstOrDefault(m => m.id == req.meldId) ?? throw new Refused("Per bulunamadı.");
                        if (meld.kind == "pair") throw new Refused("Çifte taş işlenmez.");
                        var tiles = InHand(s, req.tileIds);
                        var after = req.side == "start" ? tiles.Concat(meld.tiles).ToArray() : meld.tiles.Concat(tiles).ToArray();
                        if (TileLogic.MeldValue(meld.kind, after, okey, indicator.num) < 0) throw new Refused("Bu taş bu pere işlenemez.");
                        undo.Add((meld, meld.tiles, tiles));
                        meld.tiles = after;
                        foreach (var t in tiles) hands[s].Remove(t);
                        Log(s, $"@{meld.owner} oyuncusunun perine {tiles.Length} taş işledi");
                        break;
                    }
                case Op.LayOffPair:
                    {
                        Turn(s, "play");
                        if (opened[s] == "") throw new Refused("İşlemek için önce açmalısın.");
                        var req = Read<LayOffPairReq>(json);
                        if (req.targetSeat < 0 || req.targetSeat > 3 || opened[req.targetSeat] != "cift") throw new Refused("Bu oyuncu çift açmadı.");
                        var tiles = InHand(s, req.tileIds);
                        if (TileLogic.PairValue(tiles, okey, indicator.num) < 0) throw new Refused("Bu taşlar çift değil.");
                        undo.Add((Lay(s, req.targetSeat, "pair", tiles), null, tiles));
                        Log(s, $"@{req.targetSeat} oyuncusuna çift işledi");
                        break;
                    }
                case Op.SwapOkey:
                    {
                        Turn(s, "play");
                        if (opened[s] == "") throw new Refused("Okey almak için önce açmalısın.");
                        var req = Read<SwapReq>(json);
                        var meld = melds.FirstOrDefault(m => m.id == req.meldId) ?? throw new Refused("Per bulunamadı.");
                        var tile = InHand(s, new[] { req.tileId })[0];
                        int i = TileLogic.SwapIndex(meld, tile, okey, indicator.num);
                        if (i < 0) throw new Refused("Okey bu taşla değiştirilemez.");
                        var joker = meld.tiles[i];
                        meld.tiles[i] = tile;
                        hands[s].Remove(tile);
                        hands[s].Add(joker);
                        Log(s, "okeyi aldı");
                        break;
                    }
                case Op.Discard:
                    {
                        Turn(s, "play");
                        var tile = InHand(s, new[] { Read<DiscardReq>(json).tileId })[0];
                        if (hands[s].Any(t => t.id == taken)) throw new Refused("Yandan aldığın taşı kullanmalı ya da geri vermelisin.");
                        DiscardTile(s, tile);
                        break;
                    }
                case Op.Arrange:
                    Send(s, Op.Arrangement, Arrangement(hands[s], Read<ArrangeReq>(json).type));
                    break;
                case Op.Emote:
                    {
                        int code = Read<EmoteReq>(json).code;
                        if (code < 0 || code >= Emotes.Texts.Length) throw new Refused("Geçersiz mesaj.");
                        SendAll(Op.EmoteSeen, new EmoteMsg { seat = s, code = code });
                        break;
                    }
                case Op.FillBots:
                    if (phase != "waiting") throw new Refused("Oyun zaten başladı.");
                    if (s != ownerSeat) throw new Refused("Bot ekleyebilen yalnız masayı kuran.");
                    for (int i = 0; i < 4; i++) if (seats[i].Empty) { seats[i].Bot = true; seats[i].Name = "Bot " + (i + 1); }
                    StartGame();
                    break;
                case Op.Rematch:
                    if (phase != "finished") throw new Refused("Oyun bitmedi.");
                    seats[s].Ready = true;
                    TryRematch();
                    break;
                case Op.ChangeSeat:
                    {
                        if (phase != "waiting") throw new Refused("Oyun başladıktan sonra yer değiştirilemez.");
                        int to = Read<SeatReq>(json).seat;
                        if (to < 0 || to > 3 || !seats[to].Empty) throw new Refused("Bu koltuk dolu.");
                        (seats[to], seats[s]) = (seats[s], new Seat());
                        if (ownerSeat == s) ownerSeat = to;
                        break;
                    }
                case Op.UndoLayOff:
                    {
                        Turn(s, "play");
                        if (undo.Count == 0) throw new Refused("Geri alınacak işleme yok.");
                        var (meld, before, tiles) = undo[undo.Count - 1];
                        undo.RemoveAt(undo.Count - 1);
                        if (before == null) melds.Remove(meld);
                        else meld.tiles = before;
                        hands[s].AddRange(tiles);
                        Log(s, "işlemeyi geri aldı");
                        break;
                    }
                default: throw new Refused("Bilinmeyen hamle.");
            }
        }

        void Turn(int s, string turn)
        {
            if (phase != "playing" || current != s) throw new Refused("Sıra sende değil.");
            if (turnPhase != turn) throw new Refused(turn == "play" ? "Önce taş çekmelisin." : "Bu tur zaten taş çektin.");
        }

        TileView[] InHand(int s, int[] ids)
        {
            var tiles = (ids ?? new int[0]).Select(id => hands[s].FirstOrDefault(t => t.id == id)).ToArray();
            if (tiles.Length == 0 || tiles.Any(t => t == null) || tiles.Distinct().Count() != tiles.Length) throw new Refused("Bu taşlar elinde değil.");
            return tiles;
        }

        /// <summary>A meld of the opening type (seri: run or set, çift: pair), valid by TileLogic.</summary>
        (string kind, TileView[] tiles, int value) Check(int s, MeldReq m, string type)
        {
            var tiles = InHand(s, m.tileIds);
            bool fits = type == "cift" ? m.kind == "pair" : m.kind == "run" || m.kind == "set";
            int value = fits ? TileLogic.MeldValue(m.kind, tiles, okey, indicator.num) : -1;
            if (value < 0) throw new Refused("Geçersiz per.");
            return (m.kind, tiles, value);
        }

        MeldView Lay(int from, int owner, string kind, TileView[] tiles)
        {
            var meld = new MeldView { id = ++meldIds, owner = owner, kind = kind, tiles = tiles };
            melds.Add(meld);
            foreach (var t in tiles) hands[from].Remove(t);
            return meld;
        }

        /// <summary>Seri: runs of one colour, then sets of one number; çift: two equal tiles. Jokers are left out.</summary>
        ArrangementMsg Arrangement(List<TileView> hand, string type)
        {
            var found = new List<List<TileView>>();
            var free = hand.Where(t => TileLogic.Natural(t, okey) != null).ToList();
            if (type == "cift")
            {
                foreach (var g in free.GroupBy(t => TileLogic.Natural(t, okey)))
                    for (int i = 0; i + 1 < g.Count(); i += 2) found.Add(g.Skip(i).Take(2).ToList());
            }
            else
            {
                foreach (var byColor in free.GroupBy(t => TileLogic.Natural(t, okey).Value.color))
                {
                    var run = new List<TileView>();
                    foreach (var t in byColor.GroupBy(t => TileLogic.Natural(t, okey).Value.num).OrderBy(g => g.Key).Select(g => g.First()))
                    {
                        if (run.Count > 0 && TileLogic.Natural(run[run.Count - 1], okey).Value.num + 1 != TileLogic.Natural(t, okey).Value.num)
                        {
                            if (run.Count >= 3) found.Add(run);
                            run = new List<TileView>();
                        }
                        run.Add(t);
                    }
                    if (run.Count >= 3) found.Add(run);
                }
                var used = found.SelectMany(x => x).ToHashSet();
                foreach (var g in free.Where(t => !used.Contains(t)).GroupBy(t => TileLogic.Natural(t, okey).Value.num))
                {
                    var set = g.GroupBy(t => TileLogic.Natural(t, okey).Value.color).Select(c => c.First()).ToList();
                    if (set.Count >= 3) found.Add(set);
                }
            }
            var built = found.Select(x => TileLogic.BuildMeld(x, okey, type == "cift")).ToArray();
            return new ArrangementMsg
            {
                type = type, melds = built,
                value = built.Sum(m => TileLogic.MeldValue(m.kind, m.tileIds.Select(id => hand.First(t => t.id == id)).ToList(), okey, indicator.num)),
            };
        }

        // ----- messages -------------------------------------------------

        void Log(int seat, string text)
        {
            log.Add(new LogEntry { n = ++logN, seat = seat, text = text });
            if (log.Count > 100) log.RemoveAt(0);
        }

        void Send(int s, long op, object body)
        {
            var c = seats[s].Conn;
            if (c == null) return;
            var json = JsonSerializer.Serialize(body, body.GetType(), Accounts.Json);
            c.Send(new JsonObject
            {
                ["match_data"] = new JsonObject
                {
                    ["match_id"] = Id, ["op_code"] = op.ToString(), ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)),
                },
            });
        }

        void SendAll(long op, object body) { for (int s = 0; s < 4; s++) Send(s, op, body); }

        /// <summary>Each player's own view: their hand only, the others' tile counts.</summary>
        void SendState(int you) => Send(you, Op.State, new PlayerView
        {
            you = you, handIndex = Math.Max(0, handIndex), hands = cfg.hands, gameNo = gameNo, phase = phase,
            config = new TableConfigView { assisted = cfg.assisted, doubling = cfg.doubling, hardcore = cfg.hardcore, entry = cfg.entry, turnSeconds = cfg.turnSeconds },
            room = new RoomView { code = Code, isPrivate = cfg.@private, ownerSeat = ownerSeat },
            rematch = new RematchView
            {
                ready = seats.Select(x => x.Ready).ToArray(),
                secondsLeft = phase == "finished" ? (int)Math.Ceiling(Math.Max(0, (nextAt - DateTime.UtcNow).TotalSeconds)) : 0,
            },
            current = current, turnPhase = turnPhase,
            turnSecondsLeft = phase == "playing" ? (int)Math.Ceiling(Math.Max(0, (turnEnds - DateTime.UtcNow).TotalSeconds)) : 0,
            indicator = indicator, finishTile = finishTile, okey = okey, deckCount = deck.Count,
            hand = hands[you].ToArray(),
            seats = Enumerable.Range(0, 4).Select(i => new SeatView
            {
                seat = i, username = seats[i].Name, bot = seats[i].Bot, connected = seats[i].Bot || seats[i].Conn != null,
                tileCount = hands[i].Count, opened = opened[i], discards = discards[i].ToArray(),
                avatar = seats[i].Acct?.Avatar ?? 0, userId = seats[i].Acct?.Id ?? "",
            }).ToArray(),
            melds = melds.ToArray(), highestOpening = highestOpening, penalties = new PenaltyView[0], totals = totals,
            canUndo = undo.Count > 0 && phase == "playing" && current == you, sheet = sheet.ToArray(), log = log.ToArray(),
        });
    }
}
