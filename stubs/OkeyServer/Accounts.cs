// Stand-in for the game's Nakama server: accounts, JWT-shaped session tokens and the game's RPCs,
// all kept in memory. Request and reply bodies reuse the client's own classes (src/Net/OkeyModels.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Okey17.Net;

namespace OkeyServer
{
    /// <summary>A refused request: HTTP status, gRPC code and message, as Nakama answers.</summary>
    public class ApiError : Exception
    {
        public readonly int Status, Code;
        public ApiError(int status, int code, string message) : base(message) { Status = status; Code = code; }
        public static ApiError BadRequest(string m) => new ApiError(400, 3, m);
        public static ApiError Unauthorized(string m) => new ApiError(401, 16, m);
        public static ApiError NotFound(string m) => new ApiError(404, 5, m);
        public static ApiError Conflict(string m) => new ApiError(409, 6, m);
    }

    public class Account
    {
        public string Id, Username, DisplayName, Email, PasswordHash, Device;
        public int Avatar;
        public long Chips;
        public StatsView Stats = new StatsView();
        public DateTime? LastDaily;
        public int Streak;
        public DateTime EasterAt;
        public (string code, DateTime until)? Reset;
    }

    public class Accounts
    {
        public const long StartChips = 10000;
        public const int EasterChips = 5000, EasterCooldownSeconds = 3600;
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        readonly Dictionary<string, Account> byId = new Dictionary<string, Account>();
        readonly HashSet<string> revoked = new HashSet<string>();
        readonly byte[] secret = RandomNumberGenerator.GetBytes(32);
        public readonly List<ErrorReport> Reports = new List<ErrorReport>();
        readonly Func<DateTime> now;
        readonly Action<string> print;

        public Accounts(Func<DateTime> now, Action<string> print) { this.now = now; this.print = print; }

        public Account Find(string id) => id != null && byId.TryGetValue(id, out var a) ? a : null;
        Account ByEmail(string email) => byId.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        Account ByUsername(string name) => byId.Values.FirstOrDefault(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));

        static string Hash(string password) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

        Account Create(string username)
        {
            if (username != null && ByUsername(username) != null) throw ApiError.Conflict("Username is already in use.");
            var a = new Account { Id = Guid.NewGuid().ToString(), Chips = StartChips };
            a.Username = username ?? "user" + a.Id.Substring(0, 8);
            a.DisplayName = a.Username;
            byId[a.Id] = a;
            return a;
        }

        // ----- authentication -------------------------------------------

        public Account Device(string id, string username, bool create)
        {
            if (string.IsNullOrEmpty(id) || id.Length < 10 || id.Length > 128) throw ApiError.BadRequest("Device ID invalid, must be 10-128 bytes.");
            var a = byId.Values.FirstOrDefault(x => x.Device == id);
            if (a != null) return a;
            if (!create) throw ApiError.NotFound("User account not found.");
            a = Create(username);
            a.Device = id;
            return a;
        }

        static void CheckEmail(string email, string password)
        {
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || email.Length < 10 || email.Length > 255) throw ApiError.BadRequest("Invalid email address format.");
            if (string.IsNullOrEmpty(password) || password.Length < 8) throw ApiError.BadRequest("Password must be at least 8 characters long.");
        }

        public Account Email(string email, string password, string username, bool create)
        {
            CheckEmail(email, password);
            var a = ByEmail(email);
            if (a != null)
            {
                // Registering (create with a username) an address that is taken is a conflict.
                if (create && username != null) throw ApiError.Conflict("Email is already in use.");
                if (a.PasswordHash != Hash(password)) throw ApiError.Unauthorized("Invalid credentials.");
                return a;
            }
            if (!create) throw ApiError.NotFound("User account not found.");
            a = Create(username);
            a.Email = email;
            a.PasswordHash = Hash(password);
            return a;
        }

        public void LinkEmail(Account a, string email, string password)
        {
            CheckEmail(email, password);
            var other = ByEmail(email);
            if (other != null && other != a) throw ApiError.Conflict("Email is already in use.");
            a.Email = email;
            a.PasswordHash = Hash(password);
        }

        // ----- tokens ---------------------------------------------------

        public const int TokenSeconds = 7200, RefreshSeconds = 7 * 24 * 3600;

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] UnB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        string Sign(JsonObject payload)
        {
            var body = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return body + "." + B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(body)));
        }

        public (string token, string refresh) Issue(Account a)
        {
            long t = new DateTimeOffset(now()).ToUnixTimeSeconds();
            var sid = Guid.NewGuid().ToString();
            var token = Sign(new JsonObject { ["tid"] = Guid.NewGuid().ToString(), ["sid"] = sid, ["uid"] = a.Id, ["usn"] = a.Username, ["vrs"] = new JsonObject(), ["exp"] = t + TokenSeconds, ["iat"] = t });
            var refresh = Sign(new JsonObject { ["tid"] = Guid.NewGuid().ToString(), ["sid"] = sid, ["uid"] = a.Id, ["usn"] = a.Username, ["typ"] = "refresh", ["exp"] = t + RefreshSeconds, ["iat"] = t });
            return (token, refresh);
        }

        /// <summary>The account behind a signed, unexpired, unrevoked token; else 401.</summary>
        public Account Check(string token, bool refresh = false)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3 || B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))) != parts[2])
                throw ApiError.Unauthorized("Auth token invalid");
            var p = JsonNode.Parse(UnB64(parts[1]));
            bool isRefresh = (string)p["typ"] == "refresh";
            if (isRefresh != refresh || (long)p["exp"] < new DateTimeOffset(now()).ToUnixTimeSeconds() || revoked.Contains((string)p["sid"]))
                throw ApiError.Unauthorized(refresh ? "Refresh token invalid or expired." : "Auth token invalid");
            return Find((string)p["uid"]) ?? throw ApiError.Unauthorized("User account not found.");
        }

        public void Logout(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length == 3) revoked.Add((string)JsonNode.Parse(UnB64(parts[1]))["sid"]);
        }

        // ----- RPCs -----------------------------------------------------

        static T Read<T>(string json) => JsonSerializer.Deserialize<T>(string.IsNullOrEmpty(json) ? "{}" : json, Json);

        /// <summary>The game's RPCs with a session; match RPCs are handed to the rooms.</summary>
        public object Rpc(string id, Account a, string payload, Rooms rooms)
        {
            switch (id)
            {
                case "get_profile": return Profile(a, Read<UserReq>(payload).userId);
                case "update_profile": return UpdateProfile(a, Read<UpdateProfileReq>(payload));
                case "list_matches": return rooms.List();
                case "claim_daily": return ClaimDaily(a);
                case "easter_chips": return Easter(a);
                case "report_error":
                    var r = Read<ErrorReport>(payload);
                    Reports.Add(r);
                    print($"error report from {a.Username}: {r.message} (x{r.count}, {r.where}, {r.platform} {r.version})\n{r.stack}");
                    return new OkRes { ok = true };
                case "delete_account":
                    if (Read<DeleteAccountReq>(payload).confirm != "SIL") return new OkRes { ok = false, error = "onay için SIL yazılmalı" };
                    byId.Remove(a.Id);
                    rooms.Forget(a);
                    return new OkRes { ok = true };
                case "server_status": return new ServerStatus { maintenance = false, message = "" };
                case "create_match": return rooms.Create(Read<CreateMatchReq>(payload));
                case "join_code": return new MatchIdMsg { matchId = rooms.ByCode(Read<JoinCodeReq>(payload).code) ?? "" };
                default: throw ApiError.NotFound("RPC function not found");
            }
        }

        /// <summary>The public RPCs, reached with the http key before anyone signs in.</summary>
        public object PublicRpc(string id, string body)
        {
            switch (id)
            {
                case "password_reset_request":
                    var email = Read<ResetRequestReq>(body).email;
                    var a = ByEmail(email);
                    // Same answer either way, so nobody learns which addresses are registered.
                    if (a != null)
                    {
                        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                        a.Reset = (code, now().AddMinutes(15));
                        print($"mail to {a.Email}: {code}");
                    }
                    return new OkRes { ok = true };
                case "password_reset_confirm":
                    var req = Read<ResetConfirmReq>(body);
                    var who = ByEmail(req.email);
                    if (who?.Reset == null || who.Reset.Value.code != req.code || who.Reset.Value.until < now())
                        return new OkRes { ok = false, error = "kod hatalı ya da süresi dolmuş" };
                    if ((req.password ?? "").Length < 8) return new OkRes { ok = false, error = "şifre en az 8 karakter olmalı" };
                    who.PasswordHash = Hash(req.password);
                    who.Reset = null;
                    return new OkRes { ok = true };
                default: throw ApiError.NotFound("RPC function not found");
            }
        }

        public static int DailyAmount(int streak) => 1000 + 500 * (Math.Min(streak, 7) - 1);

        int NextStreak(Account a) => a.LastDaily == now().Date.AddDays(-1) ? a.Streak + 1 : 1;

        ProfileView Profile(Account me, string userId)
        {
            var a = string.IsNullOrEmpty(userId) ? me : Find(userId) ?? throw ApiError.NotFound("User account not found.");
            bool self = a == me;
            int streak = NextStreak(a);
            return new ProfileView
            {
                userId = a.Id, username = a.Username, displayName = a.DisplayName, avatar = a.Avatar, chips = a.Chips,
                stats = a.Stats, hasEmail = a.Email != null, self = self,
                daily = self ? new DailyView { available = a.LastDaily != now().Date, amount = DailyAmount(streak), streak = streak } : new DailyView(),
            };
        }

        OkRes UpdateProfile(Account a, UpdateProfileReq req)
        {
            var name = (req.displayName ?? "").Trim();
            if (name.Length < 3 || name.Length > 16) return new OkRes { ok = false, error = "ad 3-16 karakter olmalı" };
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_ÇĞİÖŞÜçğıöşü]+$")) return new OkRes { ok = false, error = "adda sadece harf, rakam ve _ olabilir" };
            if (req.avatar < 0 || req.avatar > 10) return new OkRes { ok = false, error = "geçersiz avatar" };
            a.DisplayName = name;
            a.Avatar = req.avatar;
            return new OkRes { ok = true };
        }

        ClaimDailyRes ClaimDaily(Account a)
        {
            if (a.LastDaily == now().Date) return new ClaimDailyRes { ok = false, error = "bugünün bonusunu zaten aldın", streak = a.Streak, chips = a.Chips };
            a.Streak = NextStreak(a);
            a.LastDaily = now().Date;
            int amount = DailyAmount(a.Streak);
            a.Chips += amount;
            return new ClaimDailyRes { ok = true, amount = amount, streak = a.Streak, chips = a.Chips };
        }

        EasterRes Easter(Account a)
        {
            if (now() < a.EasterAt) return new EasterRes { ok = false, waitSeconds = (int)Math.Ceiling((a.EasterAt - now()).TotalSeconds), chips = a.Chips };
            a.Chips += EasterChips;
            a.EasterAt = now().AddSeconds(EasterCooldownSeconds);
            return new EasterRes { ok = true, amount = EasterChips, chips = a.Chips };
        }
    }
}
