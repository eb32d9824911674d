// Stand-in for the game's Nakama server: the realtime socket (match join, leave and data,
// matchmaker add, remove and matched, as NakamaClient's Socket sends and reads them) and the rooms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Okey17.Net;

namespace OkeyServer
{
    public class Connection
    {
        readonly WebSocket ws;
        readonly Rooms rooms;
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>();
        public readonly Account Account;
        public readonly string SessionId = Guid.NewGuid().ToString();

        public Connection(WebSocket ws, Account account, Rooms rooms) { this.ws = ws; Account = account; this.rooms = rooms; }

        public JsonObject Presence() => new JsonObject
        {
            ["user_id"] = Account.Id, ["session_id"] = SessionId, ["username"] = Account.Username, ["persistence"] = false, ["status"] = "",
        };

        public void Send(JsonObject message) => outbox.Writer.TryWrite(message.ToJsonString());

        /// <summary>Drops the connection without a close handshake, as a lost network would.</summary>
        public void Abort() => ws.Abort();

        public async Task Run(CancellationToken ct)
        {
            var writer = Task.Run(async () =>
            {
                try
                {
                    await foreach (var m in outbox.Reader.ReadAllAsync())
                        await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception) { }
            });
            lock (rooms.Gate) rooms.Connections.Add(this);
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buffer, ct);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    }
                    while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    lock (rooms.Gate) rooms.Handle(this, JsonNode.Parse(text.ToString()).AsObject());
                }
            }
            catch (Exception) { }
            finally
            {
                lock (rooms.Gate) rooms.Disconnected(this);
                outbox.Writer.TryComplete();
                await writer;
            }
        }
    }

    public class Rooms
    {
        public readonly object Gate;
        public readonly Settings Settings;
        public readonly Accounts Accounts;
        public readonly List<Connection> Connections = new List<Connection>();
        readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
        readonly List<(string id, Connection conn, string key, Dictionary<string, string> props)> tickets = new List<(string, Connection, string, Dictionary<string, string>)>();
        readonly Random codes = new Random();
        readonly Action<string> print;

        public Rooms(object gate, Settings settings, Accounts accounts, Action<string> print)
        {
            Gate = gate; Settings = settings; Accounts = accounts; this.print = print;
        }

        public Match Find(string id) => id != null && matches.TryGetValue(id, out var m) ? m : null;

        /// <summary>Every created room gets a 5-character code; a matchmade one has none.</summary>
        public CreateMatchRes Create(CreateMatchReq req, bool matchmade = false)
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code = "";
            while (!matchmade && (code == "" || matches.Values.Any(x => x.Code == code)))
                code = new string(Enumerable.Range(0, 5).Select(_ => letters[codes.Next(letters.Length)]).ToArray());
            var m = new Match(Guid.NewGuid() + ".okey", code, req, this);
            matches[m.Id] = m;
            return new CreateMatchRes { matchId = m.Id, code = code };
        }

        /// <summary>Public rooms still waiting with a free seat.</summary>
        public RoomList List() => new RoomList
        {
            matches = matches.Values.Where(m => m.Listed).Select(m => m.Row()).ToArray(),
        };

        public string ByCode(string code) =>
            matches.Values.FirstOrDefault(m => m.Code != "" && m.Code == (code ?? "").Trim().ToUpperInvariant() && m.Joinable)?.Id;

        /// <summary>A deleted account leaves its tables and queues.</summary>
        public void Forget(Account a)
        {
            tickets.RemoveAll(t => t.conn.Account == a);
            foreach (var m in matches.Values.ToList()) m.Leave(a);
        }

        public void Disconnected(Connection c)
        {
            Connections.Remove(c);
            tickets.RemoveAll(t => t.conn == c);
            foreach (var m in matches.Values.ToList()) m.Disconnected(c);
        }

        public void Close(Match m) => matches.Remove(m.Id);

        static JsonObject Error(string cid, string message) =>
            new JsonObject { ["cid"] = cid, ["error"] = new JsonObject { ["code"] = 3, ["message"] = message } };

        public void Handle(Connection c, JsonObject env)
        {
            var cid = (string)env["cid"];
            if (env["match_join"] is JsonObject join)
            {
                var m = Find((string)join["match_id"] ?? (string)join["token"]);
                var refused = m == null ? "Masa bulunamadı." : m.CanJoin(c.Account);
                if (refused != null) { c.Send(Error(cid, refused)); return; }
                // The answer goes out before the first state, so the client knows the match id by then.
                c.Send(new JsonObject
                {
                    ["cid"] = cid,
                    ["match"] = new JsonObject
                    {
                        ["match_id"] = m.Id, ["authoritative"] = true, ["label"] = "", ["size"] = 1,
                        ["self"] = c.Presence(), ["presences"] = new JsonArray(),
                    },
                });
                // The join answer above always gives size 1 and no presences, unlike Nakama, which
                // lists the users already in the match.
                m.Join(c);
            }
            else if (env["match_leave"] is JsonObject leave)
            {
                Find((string)leave["match_id"])?.Leave(c.Account);
                c.Send(new JsonObject { ["cid"] = cid });
            }
            else if (env["match_data_send"] is JsonObject data)
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String((string)data["data"] ?? ""));
                Find((string)data["match_id"])?.Handle(c.Account, long.Parse((string)data["op_code"]), json);
            }
            else if (env["matchmaker_add"] is JsonObject add)
            {
                // Unlike Nakama, whose matchmaker pairs tickets by their query and their minimum
                // and maximum counts, this stub reads only the string properties and matches
                // tickets whose properties are identical.
                var props = (add["string_properties"] as JsonObject ?? new JsonObject()).ToDictionary(kv => kv.Key, kv => (string)kv.Value);
                var key = string.Join("&", props.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value));
                var id = Guid.NewGuid().ToString();
                tickets.Add((id, c, key, props));
                c.Send(new JsonObject { ["cid"] = cid, ["matchmaker_ticket"] = new JsonObject { ["ticket"] = id } });
                Matchmake(key);
            }
            else if (env["matchmaker_remove"] is JsonObject remove)
            {
                tickets.RemoveAll(t => t.id == (string)remove["ticket"] && t.conn == c);
                c.Send(new JsonObject { ["cid"] = cid });
            }
            else if (cid != null) c.Send(new JsonObject { ["cid"] = cid });
        }

        /// <summary>Four tickets from four players with the same properties make one match.</summary>
        void Matchmake(string key)
        {
            // The match size here is always four distinct accounts, and a second ticket from the
            // same account with the same properties is not counted.
            var group = tickets.Where(t => t.key == key).GroupBy(t => t.conn.Account.Id).Select(g => g.First()).Take(4).ToList();
            if (group.Count < 4) return;
            var p = group[0].props;
            int Int(string k, int d) => p.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : d;
            bool Bool(string k) => p.TryGetValue(k, out var v) && v == "true";
            var res = Create(new CreateMatchReq
            {
                entry = Int("entry", 1000), assisted = Bool("assisted"), doubling = Bool("doubling"), hardcore = Bool("hardcore"),
                hands = Int("hands", 1), bots = 0, botDelaySeconds = 1, turnSeconds = 20, @private = true,
            }, matchmade: true);
            var users = new JsonArray(group.Select(t => (JsonNode)new JsonObject
            {
                ["presence"] = t.conn.Presence(),
                ["string_properties"] = new JsonObject(t.props.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            }).ToArray());
            foreach (var t in group)
            {
                tickets.Remove(t);
                t.conn.Send(new JsonObject
                {
                    ["matchmaker_matched"] = new JsonObject
                    {
                        ["ticket"] = t.id, ["token"] = res.matchId, ["users"] = users.DeepClone(),
                        ["self"] = new JsonObject { ["presence"] = t.conn.Presence() },
                    },
                });
            }
            print($"matchmaker: {string.Join(", ", group.Select(t => t.conn.Account.Username))} -> {res.matchId}");
        }

        /// <summary>The match loop: ten ticks a second move bots, run timers and send states.</summary>
        public void StartClock(CancellationToken stop)
        {
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(100);
                    lock (Gate) foreach (var m in matches.Values.ToList()) m.Tick(DateTime.UtcNow);
                }
            });
        }
    }
}
