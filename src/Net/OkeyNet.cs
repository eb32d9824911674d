/*
 * Wraps a Nakama client and one realtime socket for an Okey game: session login and renewal, JSON
 * RPCs for profile, rooms and chips, joining matches by id, code or matchmaker, and sending and
 * receiving match messages by opcode. Every RPC and socket (re)open first calls
 * RefreshIfNeededAsync, so the session is renewed within a minute of expiry. Incoming match state
 * is filtered by the current MatchId and raised as typed events. When a socket closes without
 * CloseAsync, OnSocketClosed retries with growing delays, reopens the socket and tries to rejoin
 * the match it was in. The closing, reconnecting and connecting flags keep those paths from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nakama;

namespace Okey17.Net
{
    /// <summary>
    /// Client-side wrapper over one Nakama session and one realtime socket. It tracks the current
    /// match and matchmaking ticket, and reconnects on its own until CloseAsync is called; a new
    /// login clears that.
    /// </summary>
    public class OkeyNet
    {
        public const string ChipsCurrency = "chips";
        /// <summary>
        /// Calls TinyJson's generic FromJson&lt;T&gt; through reflection so a runtime Type can be
        /// parsed. Like Serialize and Delay it is a public static field, so it can be reassigned
        /// for every instance at once.
        /// </summary>
        public static Func<string, Type, object> Deserialize =
            (json, type) => typeof(Nakama.TinyJson.JsonParser)
                .GetMethod(nameof(Nakama.TinyJson.JsonParser.FromJson))
                .MakeGenericMethod(type).Invoke(null, new object[] { json });
        public static Func<object, string> Serialize =
            obj => Nakama.TinyJson.JsonWriter.ToJson(obj);
        public static Func<int, Task> Delay = ms => Task.Delay(ms);

        /// <summary>
        /// Casts the boxed result of Deserialize; a payload that parses to another type throws
        /// InvalidCastException here.
        /// </summary>
        static T Read<T>(string json) => (T)Deserialize(json, typeof(T));

        readonly IClient client;
        readonly Func<IClient, ISocket> socketFactory;
        ISocket socket;
        /// <summary>
        /// Non-null only while a matchmaking request is pending; cleared on cancel, on a match
        /// being found and on socket close.
        /// </summary>
        IMatchmakerTicket ticket;

        /// <summary>
        /// With the delay in OnSocketClosed (1, 2, 3, then 4 seconds), eight attempts wait at most
        /// 1+2+3+4×5 = 26 seconds before Disconnected is raised.
        /// </summary>
        const int ReconnectAttempts = 8;

        /// <summary>
        /// Only LoginAsync sets these; RefreshIfNeededAsync can re-authenticate by device only when
        /// deviceId is set.
        /// </summary>
        string deviceId, username;

        public OkeyNet(IClient client, Func<IClient, ISocket> socketFactory)
        {
            this.client = client;
            this.socketFactory = socketFactory;
        }

        public ISession Session { get; private set; }
        public string MatchId { get; private set; }
        public bool InMatch => !string.IsNullOrEmpty(MatchId);
        public bool IsMatchmaking => ticket != null;

        public event Action<PlayerView> StateReceived;
        public event Action<string> ErrorReceived;
        public event Action<HandEndMsg> HandEnded;
        public event Action<GameEndMsg> GameEnded;
        public event Action<ArrangementMsg> ArrangementReceived;
        public event Action<EmoteMsg> EmoteReceived;
        public event Action MatchJoined;
        public event Action<string> Disconnected;
        public event Action<int> Reconnecting;        // attempt number
        public event Action<bool> Reconnected;        // true when we rejoined the match
        public event Action<Exception> NetworkError;

        public async Task LoginAsync(string deviceId, string username)
        {
            this.deviceId = deviceId; this.username = username;
            // Each login path resets closing, so a client closed earlier will reconnect again
            // after a new login.
            closing = false;
            await AuthenticateDeviceAsync();
            await OpenSocketAsync();
        }

        public async Task LoginEmailAsync(string email, string password, string newUsername = null, bool create = false)
        {
            closing = false;
            Session = await client.AuthenticateEmailAsync(email, password, create ? newUsername : null, create);
            await OpenSocketAsync();
        }

        public async Task RestoreAsync(string authToken, string refreshToken)
        {
            closing = false;
            Session = Nakama.Session.Restore(authToken, refreshToken);
            // Restore returns null when the stored tokens can't be read; the exception stops the
            // socket from being opened with no session.
            if (Session == null) throw new Exception("kayıtlı oturum okunamadı");
            await RefreshIfNeededAsync();
            // The account result is discarded; the call only has to succeed, which confirms the
            // restored token with the server before the socket opens.
            await client.GetAccountAsync(Session);
            await OpenSocketAsync();
        }

        // Renew the session when close to expiry. If the refresh token itself has expired
        // we can only do that with a device+username pair.
        async Task RefreshIfNeededAsync()
        {
            // Uses a one-minute margin: a session that expires in 30 seconds is renewed now rather
            // than failing mid-call.
            if (!Session.HasExpired(DateTime.UtcNow.AddMinutes(1d))) return;
            if (!Session.HasRefreshExpired(DateTime.UtcNow.AddMinutes(1d)))
                Session = await client.SessionRefreshAsync(Session);
            else if (deviceId != null) await AuthenticateDeviceAsync();
            else throw new Exception("oturumun süresi doldu, tekrar giriş yap");
        }

        async Task AuthenticateDeviceAsync()
        {
            // A 409 response while a username was given retries without one, so the device account
            // is still created or found and the server picks the name.
            try { Session = await client.AuthenticateDeviceAsync(deviceId, username, create: true); }
            catch (ApiResponseException e) when (e.StatusCode == 409 && !string.IsNullOrEmpty(username))
            {
                Session = await client.AuthenticateDeviceAsync(deviceId, create: true);
            }
        }

        public Task LinkEmailAsync(string email, string password) => client.LinkEmailAsync(Session, email, password);

        public async Task LogoutAsync()
        {
            // Logout errors are swallowed so the socket is still closed.
            try { await client.SessionLogoutAsync(Session); } catch { }
            await CloseAsync();
        }

        async Task<T> Rpc<T>(string id, object body)
        {
            await RefreshIfNeededAsync();
            // A null body is sent as "{}"; the response payload is parsed into T.
            return Read<T>((await client.RpcAsync(Session, id, body == null ? "{}" : Serialize(body))).Payload);
        }

        public Task<ProfileView> GetProfileAsync(string userId = "") => Rpc<ProfileView>("get_profile", new UserReq { userId = userId });
        public Task<OkRes> UpdateProfileAsync(string displayName, int avatar) => Rpc<OkRes>("update_profile", new UpdateProfileReq { displayName = displayName, avatar = avatar });
        public Task<RoomList> ListRoomsAsync() => Rpc<RoomList>("list_matches", null);
        public Task<ClaimDailyRes> ClaimDailyAsync() => Rpc<ClaimDailyRes>("claim_daily", null);
        public Task<EasterRes> EasterChipsAsync() => Rpc<EasterRes>("easter_chips", null);
        public Task<OkRes> ReportErrorAsync(ErrorReport r) => Rpc<OkRes>("report_error", r);
        public async Task<OkRes> DeleteAccountAsync()
        {
            // The server receives a fixed confirmation word; the socket is closed only when the
            // server reports ok.
            var r = await Rpc<OkRes>("delete_account", new DeleteAccountReq { confirm = "SIL" });
            if (r.ok) await CloseAsync();
            return r;
        }

        public async Task<string> CreateRoomAsync(TableSettings s, bool isPrivate)
        {
            // Public rooms are created with no bots, a 1-second bot delay and 20-second turns; the
            // join code from the response is returned to the caller after joining.
            var res = await Rpc<CreateMatchRes>("create_match", new CreateMatchReq
            {
                entry = s.entry, assisted = s.assisted, doubling = s.doubling, hardcore = s.hardcore,
                hands = s.hands, @private = isPrivate, bots = 0, botDelaySeconds = 1, turnSeconds = 20
            });
            await JoinAsync(res.matchId);
            return res.code;
        }

        public async Task<bool> JoinByCodeAsync(string code)
        {
            var res = await Rpc<MatchIdMsg>("join_code", new JoinCodeReq { code = code });
            // An empty matchId means the code matched no room; false is returned without touching
            // the socket.
            if (string.IsNullOrEmpty(res.matchId)) return false;
            await JoinAsync(res.matchId);
            return true;
        }

        async Task OpenSocketAsync()
        {
            // A fresh socket is built on every open; its handlers are attached before ConnectAsync
            // so no early message is missed.
            var s = socketFactory(client);
            s.ReceivedMatchState += OnMatchState;
            s.ReceivedMatchmakerMatched += OnMatchmakerMatched;
            // Closed events from a socket that has since been replaced are ignored, so only the
            // current socket can start a reconnect.
            s.Closed += reason => { if (ReferenceEquals(s, socket)) OnSocketClosed(reason); };
            s.ReceivedError += e => NetworkError?.Invoke(e);
            socket = s;
            // connecting stays true for the whole connect (up to the 30-second timeout) so
            // CheckConnection doesn't start a second open meanwhile.
            connecting = true;
            try { await s.ConnectAsync(Session, appearOnline: true, connectTimeout: 30); }
            finally { connecting = false; }
        }

        /// <summary>
        /// async void, so its exceptions can't reach a caller; each failure inside the loop is
        /// passed to NetworkError instead.
        /// </summary>
        async void OnSocketClosed(string reason)
        {
            // A close raised during reconnection is ignored; the running loop handles it.
            if (reconnecting) return;
            // The match id is saved before MatchId is cleared, so it can be rejoined; matchmaking
            // is not resumed.
            var matchId = MatchId;
            MatchId = null;
            ticket = null;
            if (closing) { Disconnected?.Invoke(reason); return; }

            reconnecting = true;
            try
            {
                for (var attempt = 1; attempt <= ReconnectAttempts; attempt++)
                {
                    Reconnecting?.Invoke(attempt);
                    await Delay(System.Math.Min(attempt, 4) * 1000); // 1,2,3,4,4,... seconds
                    // Returning here skips both Reconnected and Disconnected; the finally block
                    // still clears reconnecting.
                    if (closing) return;   // the user left on purpose while we were retrying
                    try
                    {
                        await RefreshIfNeededAsync();
                        await OpenSocketAsync();
                        var rejoined = false;
                        if (!string.IsNullOrEmpty(matchId))
                        {
                            // A failed rejoin does not count as a failed attempt: the socket is
                            // up, so Reconnected(false) is raised and the loop ends.
                            try { MatchId = (await socket.JoinMatchAsync(matchId)).Id; rejoined = true; }
                            catch (Exception e) { NetworkError?.Invoke(e); }
                        }
                        Reconnected?.Invoke(rejoined);
                        return;
                    }
                    catch (Exception e) { NetworkError?.Invoke(e); }
                }
            }
            finally { reconnecting = false; }
            // Reached only after all attempts failed.
            Disconnected?.Invoke(reason);
        }

        public async Task<long> GetChipsAsync()
        {
            var account = await client.GetAccountAsync(Session);
            if (string.IsNullOrEmpty(account.Wallet)) return 0;
            // Pulls the integer after the "chips" key out of the wallet JSON text; for a wallet of
            // {"chips": 1500} this returns 1500. A missing key gives 0, and a number too large for
            // long makes long.Parse throw.
            var match = Regex.Match(account.Wallet, "\"chips\"\\s*:\\s*(-?\\d+)");
            return match.Success ? long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        public async Task CreateAndJoinAsync(TableSettings s, int bots, int botDelaySeconds = 1, int turnSeconds = 20)
        {
            // Always creates a private match; the caller chooses bot count and timings.
            var req = new CreateMatchReq { entry = s.entry, assisted = s.assisted, doubling = s.doubling, hardcore = s.hardcore, hands = s.hands, bots = bots, botDelaySeconds = botDelaySeconds, turnSeconds = turnSeconds, @private = true };
            await RefreshIfNeededAsync();
            var res = await client.RpcAsync(Session, "create_match", Serialize(req));
            var id = Read<MatchIdMsg>(res.Payload).matchId;
            await JoinAsync(id);
        }

        public bool SocketConnected => socket != null && socket.IsConnected;
        /// <summary>
        /// reconnecting is true while OnSocketClosed loops; connecting is true while
        /// OpenSocketAsync awaits ConnectAsync.
        /// </summary>
        bool closing, reconnecting, connecting;   // closing: the user is leaving, don't fight the client

        async Task EnsureSocketAsync()
        {
            if (SocketConnected) return;
            // Socket actions during a reconnect fail at once instead of opening a second socket
            // that would race the loop.
            if (reconnecting) throw new Exception("bağlantı yeniden kuruluyor, birkaç saniye sonra tekrar dene");
            await RefreshIfNeededAsync();
            await OpenSocketAsync();
        }

        /// Cheap check: if the connection quietly died, reconnect instead of letting the next action fail.
        public async void CheckConnection()
        {
            // Returns when a close, reconnect or connect is already under way, when no socket was
            // ever opened, or when the socket is healthy.
            if (closing || reconnecting || connecting || socket == null || socket.IsConnected) return;
            // With a match or ticket at stake, the full reconnect path runs so the match is
            // rejoined; otherwise only a new socket is opened.
            if (InMatch || IsMatchmaking) { OnSocketClosed("bağlantı sessizce koptu"); return; }
            try { await EnsureSocketAsync(); }
            catch (Exception e) { NetworkError?.Invoke(e); }
        }

        public async Task JoinAsync(string matchId)
        {
            await EnsureSocketAsync();
            var match = await socket.JoinMatchAsync(matchId);
            MatchId = match.Id;
            MatchJoined?.Invoke();
        }

        public async Task StartMatchmakingAsync(TableSettings s)
        {
            // The maintenance check runs before the socket is touched; the server's message
            // becomes the exception text.
            var status = await Rpc<ServerStatus>("server_status", null);
            if (status.maintenance) throw new Exception(status.message);
            await EnsureSocketAsync();
            var props = new Dictionary<string, string>
            {
                { "entry", s.entry.ToString() }, { "assisted", s.assisted ? "true" : "false" },
                { "doubling", s.doubling ? "true" : "false" }, { "hardcore", s.hardcore ? "true" : "false" },
                { "hands", s.hands.ToString() }
            };
            var query = "";
            // Builds a query requiring every property to match, e.g. entry 100 and hands 5 give
            // "+properties.entry:100 ... +properties.hands:5"; the final Trim drops the trailing
            // space.
            foreach (var kv in props) query += "+properties." + kv.Key + ":" + kv.Value + " ";
            // Asks for exactly four players; the same properties go along so other tickets'
            // queries can match this one.
            ticket = await socket.AddMatchmakerAsync(query.Trim(), 4, 4, props);
        }

        public async Task CancelMatchmakingAsync()
        {
            if (ticket == null) return;
            // The ticket is cleared before the await, so IsMatchmaking is false even if removal
            // fails.
            var t = ticket; ticket = null;
            await socket.RemoveMatchmakerAsync(t);
        }

        async void OnMatchmakerMatched(IMatchmakerMatched matched)
        {
            ticket = null;
            // Errors are reported through NetworkError because this handler is async void.
            try { MatchId = (await socket.JoinMatchAsync(matched)).Id; MatchJoined?.Invoke(); }
            catch (Exception e) { NetworkError?.Invoke(e); }
        }

        public async Task LeaveMatchAsync()
        {
            if (!InMatch) return;
            // MatchId is cleared before the leave call, so OnMatchState drops any later messages
            // for that match.
            var id = MatchId; MatchId = null;
            await socket.LeaveMatchAsync(id);
        }

        public async Task CloseAsync()
        {
            // Set before closing the socket so the Closed handler raises Disconnected instead of
            // reconnecting.
            closing = true;                        // the user is leaving on purpose
            if (socket != null) await socket.CloseAsync();
        }

        public Task Send(long op, object body = null)
        {
            // Outside a match nothing is sent and a completed task is returned; a null body is
            // sent as "{}".
            if (!InMatch) return Task.CompletedTask;
            return socket.SendMatchStateAsync(MatchId, op, body == null ? "{}" : Serialize(body));
        }

        public Task Draw() => Send(Op.Draw);
        public Task TakeDiscard() => Send(Op.TakeDiscard);
        public Task ReturnDiscard() => Send(Op.ReturnDiscard);
        public Task UndoLayOff() => Send(Op.UndoLayOff);
        public Task Open(string type, MeldReq[] melds) => Send(Op.Open, new OpenReq { type = type, melds = melds });
        public Task AddMeld(MeldReq meld) => Send(Op.AddMeld, meld);
        public Task LayOff(int meldId, int[] tileIds, string side) => Send(Op.LayOff, new LayOffReq { meldId = meldId, tileIds = tileIds, side = side });
        public Task LayOffPair(int targetSeat, int[] tileIds) => Send(Op.LayOffPair, new LayOffPairReq { targetSeat = targetSeat, tileIds = tileIds });
        public Task SwapOkey(int meldId, int tileId) => Send(Op.SwapOkey, new SwapReq { meldId = meldId, tileId = tileId });
        public Task Discard(int tileId) => Send(Op.Discard, new DiscardReq { tileId = tileId });
        public Task Arrange(string type) => Send(Op.Arrange, new ArrangeReq { type = type });
        public Task Emote(int code) => Send(Op.Emote, new EmoteReq { code = code });
        public Task FillBots() => Send(Op.FillBots);
        public Task Rematch() => Send(Op.Rematch);
        public Task ChangeSeat(int seat) => Send(Op.ChangeSeat, new SeatReq { seat = seat });

        void OnMatchState(IMatchState m)
        {
            // Messages for any other match, including one just left, are dropped.
            if (m.MatchId != MatchId) return;
            var json = Encoding.UTF8.GetString(m.State);
            try
            {
                // Opcodes with no case here are ignored without error.
                switch (m.OpCode)
                {
                    case Op.State: StateReceived?.Invoke(Read<PlayerView>(json)); break;
                    case Op.Error: ErrorReceived?.Invoke(Read<ErrorMsg>(json).message); break;
                    case Op.HandEnd: HandEnded?.Invoke(Read<HandEndMsg>(json)); break;
                    case Op.GameEnd: GameEnded?.Invoke(Read<GameEndMsg>(json)); break;
                    case Op.Arrangement: ArrangementReceived?.Invoke(Read<ArrangementMsg>(json)); break;
                    case Op.EmoteSeen: EmoteReceived?.Invoke(Read<EmoteMsg>(json)); break;
                }
            }
            catch (Exception e) { NetworkError?.Invoke(new Exception($"Mesaj okunamadı (op {m.OpCode}): {json}", e)); }
        }
    }
}
