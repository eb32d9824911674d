// OkeyNet's session refresh, reconnect loop, matchmaking and frame filtering, ErrorReporter's
// dedupe, cap and retry, and the public calls the game itself does not make. Nakama's client and
// socket are stood in by proxies that answer as the test says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Nakama;
using Okey17.Net;
using Okey17.UI;
using UnityEngine;
using Xunit;

namespace Okey17.Tests
{
    /// <summary>An interface whose calls are recorded and answered by name; events can be raised.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Canned answers keyed by member name as reflection gives it, so a property getter is
        /// "get_Payload"; each gets the call's arguments and returns the result.
        /// </summary>
        public readonly Dictionary<string, Func<object[], object>> On = new Dictionary<string, Func<object[], object>>();
        /// <summary>
        /// Every call in order, event accessors included; Count filters it by name.
        /// </summary>
        public readonly List<(string name, object[] args)> Calls = new List<(string, object[])>();
        readonly Dictionary<string, Delegate> events = new Dictionary<string, Delegate>();

        /// <summary>
        /// DispatchProxy.Create builds a runtime type that implements T and derives from
        /// Fake&lt;T&gt;, so one object serves as both the scripted fake and the T handed to the
        /// code under test.
        /// </summary>
        public static Fake<T> Make() => (Fake<T>)(object)Create<T, Fake<T>>();
        public T It => (T)(object)this;
        public int Count(string name) => Calls.Count(c => c.name == name);
        public void Raise(string name, params object[] args) => events.GetValueOrDefault(name)?.DynamicInvoke(args);

        /// <summary>
        /// Records the call first, so unanswered calls still count, then handles event accessors,
        /// then a scripted answer, and finally a default for the return type.
        /// </summary>
        protected override object Invoke(MethodInfo m, object[] args)
        {
            Calls.Add((m.Name, args));
            // Combining with the earlier handler (null the first time) keeps every subscriber, so
            // one Raise reaches all of them.
            if (m.Name.StartsWith("add_")) { events[m.Name.Substring(4)] = Delegate.Combine(events.GetValueOrDefault(m.Name.Substring(4)), (Delegate)args[0]); return null; }
            // Unsubscribing is only recorded; the handler stays attached and still fires on Raise.
            if (m.Name.StartsWith("remove_")) return null;
            // A scripted answer wins over the defaults below, which is how a test makes a call
            // fail or return data.
            if (On.TryGetValue(m.Name, out var answer)) return answer(args);
            if (m.ReturnType == typeof(Task)) return Task.CompletedTask;
            // The X of Task<X> is known only at run time, so Task.FromResult<X> is built by
            // reflection and given null, which reflection turns into default(X) when X is a value
            // type.
            if (m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod("FromResult").MakeGenericMethod(m.ReturnType.GetGenericArguments()[0]).Invoke(null, new object[] { null });
            return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    /// <summary>
    /// xUnit runs a collection's tests one at a time; these share static state, OkeyNet's hooks and
    /// ErrorReporter's collections, with TableTests.
    /// </summary>
    [Collection("game")]
    public class NetTests : IDisposable
    {
        readonly Fake<IClient> client = Fake<IClient>.Make();
        readonly List<Fake<ISocket>> sockets = new List<Fake<ISocket>>();
        readonly OkeyNet net;
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the real Delay for
        /// Dispose to put back.
        /// </summary>
        readonly Func<int, Task> delay = OkeyNet.Delay;
        /// <summary>
        /// How many ConnectAsync calls are still to fail, shared by all sockets; each connect
        /// decrements it, so it can drop below zero.
        /// </summary>
        int failConnects;

        public NetTests()
        {
            OkeyNet.Deserialize = (json, type) => JsonUtility.FromJson(json, type);
            OkeyNet.Serialize = obj => JsonUtility.ToJson(obj);
            OkeyNet.Delay = _ => Task.CompletedTask;
            net = new OkeyNet(client.It, _ =>
            {
                var s = Fake<ISocket>.Make();
                // Post-decrement tests the old value: with 2, calls one and two fail (2 > 0, 1 >
                // 0) and call three succeeds (0 > 0 is false), leaving -1.
                s.On["ConnectAsync"] = _ => failConnects-- > 0 ? Task.FromException(new Exception("bağlanamadı")) : Task.CompletedTask;
                s.On["get_IsConnected"] = _ => true;
                // Echoes the requested match id; when the first argument isn't a string the match
                // gets the id "eşleşen".
                s.On["JoinMatchAsync"] = a => Task.FromResult(Match(a[0] as string ?? "eşleşen"));
                sockets.Add(s);
                return s.It;
            });
            client.On["AuthenticateDeviceAsync"] = _ => Task.FromResult(Session(3600));
            // The second argument is the RPC id: server_status reports no maintenance, and every
            // other RPC answers ok.
            client.On["RpcAsync"] = a => Task.FromResult(Rpc((string)a[1] == "server_status" ? "{\"maintenance\":false}" : "{\"ok\":true}"));
        }

        public void Dispose() => OkeyNet.Delay = delay;

        static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// exp is now plus expiresIn in Unix seconds, so a negative value gives an already expired
        /// token; the other two segments are fixed text.
        /// </summary>
        static string Jwt(long expiresIn) =>
            "e30." + B64($"{{\"exp\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn},\"uid\":\"u1\",\"usn\":\"oyuncu\"}}") + ".imza";
        static ISession Session(long expiresIn, long refreshIn = 3600) => Nakama.Session.Restore(Jwt(expiresIn), Jwt(refreshIn));
        static IApiRpc Rpc(string payload) { var r = Fake<IApiRpc>.Make(); r.On["get_Payload"] = _ => payload; return r.It; }
        static IMatch Match(string id) { var m = Fake<IMatch>.Make(); m.On["get_Id"] = _ => id; return m.It; }

        static IMatchState Frame(string matchId, long op, string json)
        {
            var f = Fake<IMatchState>.Make();
            f.On["get_MatchId"] = _ => matchId;
            f.On["get_OpCode"] = _ => op;
            f.On["get_State"] = _ => Encoding.UTF8.GetBytes(json);
            return f.It;
        }

        [Fact]
        public async Task Refresh_RenewsNearExpiryAndReauthenticatesTheDeviceOnlyWhenItCan()
        {
            client.On["SessionRefreshAsync"] = _ => Task.FromResult(Session(3600));
            // An access token 30 seconds from expiry with a live refresh token is renewed exactly
            // once.
            await net.RestoreAsync(Jwt(30), Jwt(3600));
            Assert.Equal(1, client.Count("SessionRefreshAsync"));

            // This instance never signed in, so it has no device to fall back on when both tokens
            // are dead.
            var stale = new OkeyNet(client.It, _ => sockets[0].It);
            await Assert.ThrowsAsync<Exception>(() => stale.RestoreAsync(Jwt(-10), Jwt(-10)));

            // Signing in with a username (second argument) fails with 409; without one it
            // succeeds, but both tokens of the session are already expired.
            client.On["AuthenticateDeviceAsync"] = a => a[1] != null
                ? Task.FromException<ISession>(new ApiResponseException(409, "taken", 6))
                : Task.FromResult(Session(-10, -10));
            await net.LoginAsync("cihaz", "Oyuncu1");
            Assert.Equal(2, client.Count("AuthenticateDeviceAsync"));
            await net.ReportErrorAsync(new ErrorReport());
            // That session can neither be used nor refreshed, so ReportErrorAsync signs the device
            // in again, two more calls.
            Assert.Equal(4, client.Count("AuthenticateDeviceAsync"));
        }

        [Fact]
        public async Task ReconnectLoop_RejoinsTheMatchOrGivesUpAfterEightTries()
        {
            await net.LoginAsync("cihaz", "Oyuncu1");
            await net.JoinAsync("masa1");
            var attempts = new List<int>();
            bool? rejoined = null;
            string lost = null;
            net.Reconnecting += attempts.Add;
            net.Reconnected += ok => rejoined = ok;
            net.Disconnected += r => lost = r;

            failConnects = 2;
            // Delay and every fake task are already complete, so the whole retry loop runs inside
            // Raise and the asserts below need no waiting.
            sockets.Last().Raise("Closed", "ağ koptu");
            Assert.Equal(new[] { 1, 2, 3 }, attempts);
            Assert.True(rejoined);
            Assert.Equal("masa1", net.MatchId);

            attempts.Clear();
            // Too many failures: the loop stops at eight attempts, passes the close reason to
            // Disconnected and leaves the match.
            failConnects = 100;
            sockets.Last().Raise("Closed", "ağ yine koptu");
            Assert.Equal(8, attempts.Count);
            Assert.Equal("ağ yine koptu", lost);
            Assert.False(net.InMatch);

            // The next login's connect leaves failConnects at -1, so the reconnect at the end
            // succeeds on its first attempt.
            failConnects = 0;
            await net.CloseAsync();
            attempts.Clear();
            // After CloseAsync a close is still reported but starts no retries.
            sockets.Last().Raise("Closed", "kapandı");
            Assert.Empty(attempts);
            Assert.Equal("kapandı", lost);

            // Signing in again on the same instance reconnects once more.
            await net.LoginAsync("cihaz", "Oyuncu1");
            sockets.Last().Raise("Closed", "ağ koptu");
            Assert.Single(attempts);
        }

        [Fact]
        public async Task Matchmaking_AsksForFullTablesWithTheSameSettingsAndCancels()
        {
            await net.LoginAsync("cihaz", "Oyuncu1");
            var ticket = Fake<IMatchmakerTicket>.Make();
            IDictionary<string, string> props = null;
            string query = null;
            int min = 0, max = 0;
            sockets[0].On["AddMatchmakerAsync"] = a =>
            {
                (query, min, max, props) = ((string)a[0], (int)a[1], (int)a[2], (IDictionary<string, string>)a[3]);
                return Task.FromResult(ticket.It);
            };
            await net.StartMatchmakingAsync(new TableSettings { entry = 5000, hands = 3 });
            // Every setting is required; entry and hands are those given, the other three are the
            // defaults of a new TableSettings.
            Assert.Equal("+properties.entry:5000 +properties.assisted:true +properties.doubling:false +properties.hardcore:false +properties.hands:3", query);
            // Minimum and maximum both 4 means only full tables match; the entry also goes in the
            // properties as the string "5000".
            Assert.Equal((4, 4, "5000"), (min, max, props["entry"]));
            Assert.True(net.IsMatchmaking);
            await net.CancelMatchmakingAsync();
            Assert.False(net.IsMatchmaking);
            Assert.Equal(1, sockets[0].Count("RemoveMatchmakerAsync"));

            await net.StartMatchmakingAsync(new TableSettings());
            bool joined = false;
            net.MatchJoined += () => joined = true;
            // A found match is joined through the socket, raises MatchJoined and ends the search.
            sockets[0].Raise("ReceivedMatchmakerMatched", Fake<IMatchmakerMatched>.Make().It);
            Assert.True(joined);
            Assert.False(net.IsMatchmaking);

            client.On["RpcAsync"] = _ => Task.FromResult(Rpc("{\"maintenance\":true,\"message\":\"Bakımdayız\"}"));
            // With maintenance reported, starting throws and the server's message becomes the
            // exception's message.
            var e = await Assert.ThrowsAsync<Exception>(() => net.StartMatchmakingAsync(new TableSettings()));
            Assert.Equal("Bakımdayız", e.Message);
        }

        [Fact]
        public async Task Frames_OfOtherMatchesAreDroppedAndBadOnesReported()
        {
            await net.LoginAsync("cihaz", "Oyuncu1");
            var states = new List<PlayerView>();
            var errors = new List<Exception>();
            net.StateReceived += states.Add;
            net.NetworkError += errors.Add;
            // Before a match is joined, frames are ignored, even for the id joined next.
            sockets[0].Raise("ReceivedMatchState", Frame("masa1", Op.State, "{\"you\":2}"));
            Assert.Empty(states);
            await net.JoinAsync("masa1");
            // Frames for another match, and for the joined match with an unknown opcode, are
            // dropped.
            sockets[0].Raise("ReceivedMatchState", Frame("masa2", Op.State, "{\"you\":2}"));
            sockets[0].Raise("ReceivedMatchState", Frame("masa1", 999, "{}"));
            Assert.Empty(states);
            sockets[0].Raise("ReceivedMatchState", Frame("masa1", Op.State, "{\"you\":2}"));
            Assert.Equal(2, Assert.Single(states).you);
            // Malformed state raises NetworkError naming the opcode, which shows Op.State is 100.
            sockets[0].Raise("ReceivedMatchState", Frame("masa1", Op.State, "{bozuk"));
            Assert.StartsWith("Mesaj okunamadı (op 100)", Assert.Single(errors).Message);
            await net.LeaveMatchAsync();
            await net.Send(Op.Draw);
            Assert.Equal(0, sockets[0].Count("SendMatchStateAsync"));
        }

        [Fact]
        public async Task Chips_AreReadFromTheWallet()
        {
            await net.LoginAsync("cihaz", "Oyuncu1");
            var account = Fake<IApiAccount>.Make();
            client.On["GetAccountAsync"] = _ => Task.FromResult(account.It);
            account.On["get_Wallet"] = _ => "{\"gems\": 3, \"chips\": 1500}";
            Assert.Equal(1500, await net.GetChipsAsync());
            account.On["get_Wallet"] = _ => "{\"gems\": 3}";
            Assert.Equal(0, await net.GetChipsAsync());
        }

        /// <summary>
        /// Clears ErrorReporter's private static "seen" and "pending" through reflection, calling
        /// whatever Clear their type has, so no earlier report is remembered or queued.
        /// </summary>
        internal static void ResetReporter()
        {
            foreach (var name in new[] { "seen", "pending" })
            {
                var f = typeof(ErrorReporter).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                f.GetType().GetMethod("Clear").Invoke(f, null);
            }
        }

        /// <summary>
        /// Throwing gives the exception a stack trace, like one caught from running code.
        /// </summary>
        static Exception Thrown(string message)
        {
            try { throw new InvalidOperationException(message); }
            catch (Exception e) { return e; }
        }

        [Fact]
        public async Task ErrorReporter_CountsRepeatsCapsAtTenAndRetriesAFailedSend()
        {
            ResetReporter();
            // The count of 2 below shows that calling Init a second time doesn't make each
            // exception count twice.
            ErrorReporter.Init(() => "masa");
            ErrorReporter.Init(() => "masa");
            var same = Thrown("aynı hata");
            Debug.LogException(same);
            Debug.LogException(same);
            Debug.LogWarning("uyarı sayılmaz");
            // Thirteen distinct errors in all; the cap of ten keeps the earliest, so hata 10 is
            // never sent.
            for (int i = 0; i < 12; i++) Debug.LogException(Thrown("hata " + i));

            await net.LoginAsync("cihaz", "Oyuncu1");
            var sent = new List<ErrorReport>();
            // With every RPC failing, this flush sends nothing and the reports stay queued for the
            // next one.
            client.On["RpcAsync"] = _ => Task.FromException<IApiRpc>(new ApiResponseException(500, "kapalı", -1));
            ErrorReporter.Flush(net);
            Assert.Empty(sent);
            client.On["RpcAsync"] = a =>
            {
                sent.Add(JsonUtility.FromJson<ErrorReport>((string)a[2]));
                return Task.FromResult(Rpc("{\"ok\":true}"));
            };
            ErrorReporter.Flush(net);
            Assert.Equal(10, sent.Count);
            // The first report is the repeated error, carrying the place returned by Init's
            // callback.
            Assert.Equal((2, "masa"), (sent[0].count, sent[0].where));
            Assert.DoesNotContain(sent, r => r.message.Contains("hata 10"));
        }

        [Fact]
        public void Vibrate_IsOnUntilTurnedOffAndKept()
        {
            // With no stored key vibration is on; turning it off stores 0, and the last line turns
            // it back on for later tests.
            PlayerPrefs.DeleteKey("vibrate");
            Assert.True(OkeyApp.VibrateEnabled);
            OkeyApp.VibrateEnabled = false;
            Assert.False(OkeyApp.VibrateEnabled);
            Assert.Equal(0, PlayerPrefs.GetInt("vibrate", 1));
            OkeyApp.VibrateEnabled = true;
        }
    }
}
