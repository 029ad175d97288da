// Stand-in for the game's cloud server, not the real one. It answers the calls CloudSync.cs and the
// social screens make, from what clients have sent, and keeps everything in memory until it stops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TowerTime.Stubs
{
    public sealed class CloudServer
    {
        sealed class Account
        {
            public string Id, Email, Password, Username, FriendCode;
            public int No;
            public readonly List<string> Follows = new List<string>();
            public readonly HashSet<string> Blocks = new HashSet<string>();
            public readonly List<DateTime> Publishes = new List<DateTime>();
            public string DisplayName => Username ?? "Builder-" + (1000 + No);
        }
        sealed class Session { public Account A; public string Device; }
        sealed class Tower
        {
            public string Id, Owner, Name, StateHash = "", DeviceId = "", Save;
            public int Seq, Star, Population;
            public long Rev, Funds;
            public bool TowerRank;
        }
        sealed class Snapshot
        {
            public string Id, Tower, Owner, Title, Save;
            public int Seq, Star, Population;
            public long Funds;
            public bool TowerRank, Verified;
            public DateTime At;
            public readonly Dictionary<string, (string Kind, DateTime At)> Reactions = new Dictionary<string, (string, DateTime)>();
        }

        static readonly string[] Kinds = { "applaud", "wow", "roach" };
        static readonly string[] Metrics = { "population", "funds", "star" };
        static readonly Regex EmailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly Regex UsernameRx = new Regex("^[a-z0-9_]{3,20}$");
        static readonly Regex FriendCodeRx = new Regex("^TT-[A-Z0-9]{4}-[A-Z0-9]{4}$");
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        const int LinkTtlSeconds = 600, PublishesPerDay = 4, FeedLength = 50;

        /// <summary>Rows per gallery / leaderboard page.</summary>
        public int PageSize { get; set; } = 20;
        /// <summary>The base URL it listens on, set by Start.</summary>
        public string Url { get; private set; }

        // One lock over all state; every answer is built (lists materialised) inside it.
        readonly object _gate = new object();
        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, string> _devices = new Dictionary<string, string>();   // device id -> account id
        readonly Dictionary<string, Session> _tokens = new Dictionary<string, Session>();
        readonly Dictionary<string, (string Account, DateTime Until)> _linkCodes = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, Tower> _towers = new Dictionary<string, Tower>();
        readonly List<Snapshot> _snapshots = new List<Snapshot>();                          // in publish order
        int _nextAccount, _nextTower, _nextSnapshot;
        WebApplication _app;

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port; Url tells which).</summary>
        public void Start(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
            _app = builder.Build();
            _app.Urls.Add("http://127.0.0.1:" + port);
            MapRoutes();
            _app.StartAsync().GetAwaiter().GetResult();
            Url = _app.Urls.First();
        }

        public void Stop()
        {
            if (_app == null) return;
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;
        }

        public void WaitForShutdown() => _app.WaitForShutdown();

        void MapRoutes()
        {
            // ---- auth ----
            On("POST", "/v1/auth/guest", false, (c, b, s) =>
            {
                var device = Str(b, "deviceId");
                if (string.IsNullOrEmpty(device)) return Error(400, "bad_device");
                // A device that has since signed in or linked answers with that account.
                var a = DeviceAccount(device);
                if (a == null) { a = NewAccount(); _devices[device] = a.Id; }
                return Issue(a, device);
            });
            On("POST", "/v1/auth/register", false, (c, b, s) =>
            {
                var email = (Str(b, "email") ?? "").Trim().ToLowerInvariant();
                var password = Str(b, "password") ?? "";
                var username = Str(b, "username");
                var device = Str(b, "deviceId");
                if (!EmailRx.IsMatch(email)) return Error(400, "bad_email");
                if (password.Length < 8) return Error(400, "weak_password");
                if (username != null && !UsernameRx.IsMatch(username)) return Error(400, "bad_username");
                if (string.IsNullOrEmpty(device)) return Error(400, "bad_device");
                // The device's guest account becomes the email account, keeping its towers.
                var guest = DeviceAccount(device);
                if (guest?.Email != null) guest = null;
                if (_accounts.Values.Any(a => a.Email == email)) return Error(409, "email_exists");
                if (username != null && _accounts.Values.Any(a => a != guest && a.Username == username)) return Error(409, "username_taken");
                var acct = guest ?? NewAccount();
                acct.Email = email; acct.Password = password;
                if (username != null) acct.Username = username;
                return SignIn(acct, device);
            });
            On("POST", "/v1/auth/login", false, (c, b, s) =>
            {
                var email = (Str(b, "email") ?? "").Trim().ToLowerInvariant();
                var acct = _accounts.Values.FirstOrDefault(a => a.Email == email);
                if (acct == null || acct.Password != Str(b, "password")) return Error(401, "wrong_credentials");
                var device = Str(b, "deviceId");
                if (string.IsNullOrEmpty(device)) return Error(400, "bad_device");
                return SignIn(acct, device);
            });
            // No mail goes out from a stand-in; the answer is the same whether or not the address has an account.
            On("POST", "/v1/auth/password/forgot", false, (c, b, s) => Ok());
            On("POST", "/v1/link/code", true, (c, b, s) =>
            {
                string code;
                do code = RandomCode(8); while (_linkCodes.ContainsKey(code));
                _linkCodes[code] = (s.A.Id, DateTime.UtcNow.AddSeconds(LinkTtlSeconds));
                return Results.Json(new { code, ttlSeconds = LinkTtlSeconds });
            });
            On("POST", "/v1/auth/link", false, (c, b, s) =>
            {
                // The code is shown split after 4 characters; a typed space or dash is ignored.
                var code = (Str(b, "code") ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
                var device = Str(b, "deviceId");
                if (string.IsNullOrEmpty(device)) return Error(400, "bad_device");
                if (!_linkCodes.Remove(code, out var l) || l.Until < DateTime.UtcNow || !_accounts.TryGetValue(l.Account, out var acct))
                    return Error(400, "bad_code");
                return SignIn(acct, device);
            });

            // ---- the account ----
            On("GET", "/v1/me", true, (c, b, s) => Results.Json(new
            {
                email = s.A.Email ?? "", username = s.A.Username ?? "", emailVerified = false, hasPassword = s.A.Password != null,
            }));
            On("PATCH", "/v1/me", true, (c, b, s) =>
            {
                var u = Str(b, "username") ?? "";
                if (!UsernameRx.IsMatch(u)) return Error(400, "bad_username");
                if (_accounts.Values.Any(a => a != s.A && a.Username == u)) return Error(409, "username_taken");
                s.A.Username = u;
                return Ok();
            });
            On("PATCH", "/v1/me/password", true, (c, b, s) =>
            {
                if (s.A.Password != null && Str(b, "currentPassword") != s.A.Password) return Error(401, "wrong_password");
                var p = Str(b, "newPassword") ?? "";
                if (p.Length < 8) return Error(400, "weak_password");
                s.A.Password = p;
                return Ok();
            });
            On("DELETE", "/v1/me", true, (c, b, s) => { Delete(s.A); return Ok(); });

            // ---- towers and their saves ----
            On("POST", "/v1/towers", true, (c, b, s) =>
            {
                var t = new Tower { Seq = ++_nextTower, Owner = s.A.Id, Name = Str(b, "name") ?? "My Tower" };
                t.Id = "t" + t.Seq;
                _towers[t.Id] = t;
                return Results.Json(new { towerId = t.Id });
            });
            On("GET", "/v1/towers", true, (c, b, s) => Results.Json(_towers.Values.Where(t => t.Owner == s.A.Id)
                .Select(t => new { id = t.Id, name = t.Name, headRev = t.Rev }).ToList()));
            On("PUT", "/v1/towers/{id}/saves", true, (c, b, s) =>
            {
                var t = MyTower(c, s);
                if (t == null) return NotFound();
                var save = Str(b, "save");
                var env = Obj(b, "envelope");
                if (save == null || env == null) return Error(400, "bad_save");
                // If-Match carries the parent rev quoted, ETag style: "7".
                if (!long.TryParse(c.Request.Headers.IfMatch.ToString().Trim(' ', '"'), out var parent) || parent != t.Rev)
                    return Results.Json(new { head = new { rev = t.Rev, stateHash = t.StateHash, deviceId = t.DeviceId } }, statusCode: 412);
                t.Rev++;
                t.Save = save; t.StateHash = Str(env, "stateHash") ?? ""; t.DeviceId = s.Device;
                t.Star = (int)Num(env, "star"); t.Population = (int)Num(env, "population"); t.Funds = Num(env, "funds");
                t.TowerRank = Flag(Obj(Obj(ReadSave(save), "modules"), "economy"), "towerRank");
                return Results.Json(new { rev = t.Rev });
            });
            On("GET", "/v1/towers/{id}/saves/head", true, (c, b, s) =>
            {
                var t = MyTower(c, s);
                if (t?.Save == null) return NotFound();
                return Results.Json(new { rev = t.Rev, stateHash = t.StateHash, star = t.Star, funds = t.Funds, population = t.Population });
            });
            On("GET", "/v1/towers/{id}/saves/head/blob", true, (c, b, s) =>
            {
                var t = MyTower(c, s);
                return t?.Save == null ? NotFound() : Results.Text(t.Save, "application/json", Encoding.UTF8);
            });
            On("POST", "/v1/towers/{id}/snapshots", true, (c, b, s) =>
            {
                var t = MyTower(c, s);
                if (t == null) return NotFound();
                var save = Str(b, "save");
                var env = Obj(b, "envelope");
                // A save counts as readable when it is what the game's own loader takes: an object of format "towertime-save".
                if (env == null || Str(ReadSave(save), "format") != "towertime-save") return Error(422, "unreadable_save");
                var now = DateTime.UtcNow;
                if (s.A.Publishes.Count(p => p.Date == now.Date) >= PublishesPerDay) return Error(429, "publish_limit");
                s.A.Publishes.Add(now);
                var title = (Str(b, "title") ?? "").Trim();
                var x = new Snapshot
                {
                    Seq = ++_nextSnapshot, Tower = t.Id, Owner = s.A.Id, Title = title.Length > 0 ? title : t.Name, Save = save, At = now,
                    Star = (int)Num(env, "star"), Population = (int)Num(env, "population"), Funds = Num(env, "funds"),
                    TowerRank = Flag(env, "towerRank"),
                    // Verified: the envelope's state hash is the FNV-1a hash of the very save sent.
                    Verified = Str(env, "stateHash") == Fnv64(save),
                };
                x.Id = "s" + x.Seq;
                _snapshots.Add(x);
                return Results.Json(new { snapshotId = x.Id, verified = x.Verified });
            });

            // ---- friends, blocks, neighbors ----
            On("GET", "/v1/me/friend-code", true, (c, b, s) => Results.Json(new { code = s.A.FriendCode }));
            On("POST", "/v1/friends", true, (c, b, s) =>
            {
                var code = (Str(b, "code") ?? "").Trim().ToUpperInvariant();
                if (!FriendCodeRx.IsMatch(code)) return Error(400, "bad_code");
                var f = _accounts.Values.FirstOrDefault(a => a.FriendCode == code);
                if (f == null) return Error(404, "unknown_code");
                if (f == s.A || Hidden(s.A, f.Id)) return Error(403, "not_allowed");
                if (!s.A.Follows.Contains(f.Id)) s.A.Follows.Add(f.Id);
                return Results.Json(new { accountId = f.Id, displayName = f.DisplayName });
            });
            On("DELETE", "/v1/friends/{id}", true, (c, b, s) => { s.A.Follows.Remove(RouteId(c)); return Ok(); });
            On("POST", "/v1/blocks", true, (c, b, s) =>
            {
                if (!_accounts.TryGetValue(Str(b, "account") ?? "", out var o) || o == s.A) return NotFound();
                s.A.Blocks.Add(o.Id);
                s.A.Follows.Remove(o.Id); o.Follows.Remove(s.A.Id);
                return Ok();
            });
            On("GET", "/v1/neighbors", true, (c, b, s) => Results.Json(new
            {
                neighbors = s.A.Follows.Select(id =>
                {
                    var l = _snapshots.LastOrDefault(x => x.Owner == id);
                    return new
                    {
                        accountId = id, displayName = Name(id),
                        latestSnapshot = l == null ? null : new { id = l.Id, title = l.Title, star = l.Star, population = l.Population },
                    };
                }).ToList(),
            }));

            // ---- gallery, feed, snapshots, reactions ----
            On("GET", "/v1/gallery", true, (c, b, s) =>
            {
                // The cursor is the seq of the last snapshot shown; the next page is the older ones.
                int.TryParse(c.Request.Query["cursor"], out var before);
                var rows = _snapshots.Where(x => (before <= 0 || x.Seq < before) && !Hidden(s.A, x.Owner)).Reverse().ToList();
                var page = rows.Take(PageSize).ToList();
                return Results.Json(new
                {
                    snapshots = page.Select(x => new
                    {
                        id = x.Id, title = x.Title, ownerName = Name(x.Owner), star = x.Star, population = x.Population, funds = x.Funds, verified = x.Verified,
                    }).ToList(),
                    cursor = rows.Count > page.Count ? page[page.Count - 1].Seq.ToString(CultureInfo.InvariantCulture) : "",
                });
            });
            On("GET", "/v1/feed", true, (c, b, s) =>
            {
                // What the accounts one follows published, and others' reactions to one's own snapshots, newest first.
                var items = _snapshots.Where(x => s.A.Follows.Contains(x.Owner))
                    .Select(x => (x.At, x.Seq, Item: FeedItem("publish", x.Owner, x, "", x.At)))
                    .Concat(_snapshots.Where(x => x.Owner == s.A.Id).SelectMany(x => x.Reactions
                        .Where(r => r.Key != s.A.Id && !Hidden(s.A, r.Key))
                        .Select(r => (r.Value.At, x.Seq, Item: FeedItem("reaction", r.Key, x, r.Value.Kind, r.Value.At)))))
                    .OrderByDescending(i => i.At).ThenByDescending(i => i.Seq).Take(FeedLength).Select(i => i.Item).ToList();
                return Results.Json(new { items });
            });
            On("GET", "/v1/snapshots/{id}", true, (c, b, s) =>
            {
                var x = Snap(c);
                if (x == null) return NotFound();
                return Results.Json(new
                {
                    id = x.Id, blobUrl = "/v1/snapshots/" + x.Id + "/blob", title = x.Title, ownerName = Name(x.Owner),
                    star = x.Star, population = x.Population, funds = x.Funds, towerRank = x.TowerRank, verified = x.Verified, reactions = Counts(x),
                });
            });
            On("GET", "/v1/snapshots/{id}/blob", true, (c, b, s) =>
            {
                var x = Snap(c);
                return x == null ? NotFound() : Results.Text(x.Save, "application/json", Encoding.UTF8);
            });
            On("POST", "/v1/snapshots/{id}/reactions", true, (c, b, s) =>
            {
                var x = Snap(c);
                if (x == null) return NotFound();
                var kind = Str(b, "kind");
                if (Array.IndexOf(Kinds, kind) < 0) return Error(400, "bad_kind");
                x.Reactions[s.A.Id] = (kind, DateTime.UtcNow);   // one per account: a new kind replaces the old
                return Results.Json(Counts(x));
            });

            // ---- leaderboard: the towers' heads sorted by the metric ----
            On("GET", "/v1/leaderboard", true, (c, b, s) =>
            {
                string metric = c.Request.Query["metric"], scope = c.Request.Query["scope"];
                if (Array.IndexOf(Metrics, metric) < 0 || (scope != "global" && scope != "friends")) return Error(400, "bad_query");
                int.TryParse(c.Request.Query["cursor"], out var from);
                from = Math.Max(0, from);
                var rows = _towers.Values
                    .Where(t => t.Rev > 0 && !Hidden(s.A, t.Owner) && (scope == "global" || t.Owner == s.A.Id || s.A.Follows.Contains(t.Owner)))
                    .OrderByDescending(t => metric == "funds" ? t.Funds : metric == "star" ? t.Star : t.Population).ThenBy(t => t.Seq).ToList();
                var entries = rows.Skip(from).Take(PageSize).Select((t, i) =>
                {
                    var l = _snapshots.LastOrDefault(x => x.Tower == t.Id);
                    return new
                    {
                        rank = from + i + 1, accountId = t.Owner, displayName = Name(t.Owner), towerName = t.Name,
                        star = t.Star, population = t.Population, funds = t.Funds, towerRank = t.TowerRank, isMe = t.Owner == s.A.Id,
                        snapshotId = l?.Id ?? "", snapshotTitle = l?.Title ?? "",
                    };
                }).ToList();
                return Results.Json(new { entries, cursor = from + PageSize < rows.Count ? (from + PageSize).ToString(CultureInfo.InvariantCulture) : "" });
            });
        }

        // Reads the body as JSON, checks the bearer token when auth is set, and runs f under the lock.
        void On(string method, string pattern, bool auth, Func<HttpContext, JsonNode, Session, IResult> f)
        {
            _app.MapMethods(pattern, new[] { method }, async (HttpContext c) =>
            {
                var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
                JsonNode body = null;
                try { if (text.Length > 0) body = JsonNode.Parse(text); }
                catch (System.Text.Json.JsonException) { return Error(400, "bad_json"); }
                lock (_gate)
                {
                    Session s = null;
                    var h = c.Request.Headers.Authorization.ToString();
                    if (auth && (!h.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.TryGetValue(h.Substring(7), out s) || !_accounts.ContainsKey(s.A.Id)))
                        return Error(401, "unauthorized");
                    return f(c, body, s);
                }
            });
        }

        Account NewAccount()
        {
            var a = new Account { No = ++_nextAccount };
            a.Id = "a" + a.No;
            do a.FriendCode = "TT-" + RandomCode(4) + "-" + RandomCode(4); while (_accounts.Values.Any(o => o.FriendCode == a.FriendCode));
            _accounts[a.Id] = a;
            return a;
        }

        Account DeviceAccount(string device) =>
            _devices.TryGetValue(device, out var id) && _accounts.TryGetValue(id, out var a) ? a : null;

        // Binds the device to the account. A guest account that only this device used hands its
        // towers and snapshots over, so the slots bound to them keep syncing.
        IResult SignIn(Account a, string device)
        {
            var old = DeviceAccount(device);
            if (old != null && old != a && old.Email == null && _devices.Values.Count(v => v == old.Id) == 1)
            {
                foreach (var t in _towers.Values) if (t.Owner == old.Id) t.Owner = a.Id;
                foreach (var x in _snapshots) if (x.Owner == old.Id) x.Owner = a.Id;
            }
            _devices[device] = a.Id;
            return Issue(a, device);
        }

        IResult Issue(Account a, string device)
        {
            var token = Token();
            _tokens[token] = new Session { A = a, Device = device };
            return Results.Json(new { accessToken = token, refreshToken = Token(), accountId = a.Id });
        }

        // Removes the account with its towers, snapshots, reactions, follows, devices, sessions and link codes.
        void Delete(Account a)
        {
            _accounts.Remove(a.Id);
            foreach (var t in _towers.Values.Where(t => t.Owner == a.Id).ToList()) _towers.Remove(t.Id);
            _snapshots.RemoveAll(x => x.Owner == a.Id);
            foreach (var x in _snapshots) x.Reactions.Remove(a.Id);
            foreach (var o in _accounts.Values) { o.Follows.Remove(a.Id); o.Blocks.Remove(a.Id); }
            foreach (var d in _devices.Where(d => d.Value == a.Id).ToList()) _devices.Remove(d.Key);
            foreach (var t in _tokens.Where(t => t.Value.A == a).ToList()) _tokens.Remove(t.Key);
            foreach (var l in _linkCodes.Where(l => l.Value.Account == a.Id).ToList()) _linkCodes.Remove(l.Key);
        }

        // Either side's block hides the other.
        bool Hidden(Account me, string other) =>
            other != me.Id && (me.Blocks.Contains(other) || (_accounts.TryGetValue(other, out var o) && o.Blocks.Contains(me.Id)));

        Tower MyTower(HttpContext c, Session s) => _towers.TryGetValue(RouteId(c), out var t) && t.Owner == s.A.Id ? t : null;
        Snapshot Snap(HttpContext c) => _snapshots.FirstOrDefault(x => x.Id == RouteId(c));
        string Name(string accountId) => _accounts.TryGetValue(accountId, out var a) ? a.DisplayName : "";
        static string RouteId(HttpContext c) => (string)c.Request.RouteValues["id"] ?? "";

        static List<object> Counts(Snapshot x) =>
            Kinds.Select(k => (object)new { kind = k, count = x.Reactions.Values.Count(r => r.Kind == k) }).ToList();

        object FeedItem(string type, string from, Snapshot x, string kind, DateTime at) => new
        {
            type, fromDisplayName = Name(from), snapshotTitle = x.Title, kind,
            at = at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture), snapshotId = x.Id,
        };

        static IResult Ok() => Results.Json(new { });
        static IResult NotFound() => Error(404, "not_found");
        static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

        static JsonObject Obj(JsonNode n, string key) => (n as JsonObject)?[key] as JsonObject;
        static string Str(JsonNode n, string key) => (n as JsonObject)?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        static long Num(JsonNode n, string key) => (n as JsonObject)?[key] is JsonValue v && v.TryGetValue(out long l) ? l : 0;
        static bool Flag(JsonNode n, string key) => (n as JsonObject)?[key] is JsonValue v && v.TryGetValue(out bool f) && f;

        static JsonObject ReadSave(string save)
        {
            if (save == null) return null;
            try { return JsonNode.Parse(save) as JsonObject; }
            catch (System.Text.Json.JsonException) { return null; }
        }

        // The client's state hash: 64-bit FNV-1a over UTF-16 code units, 16 lowercase hex digits.
        static string Fnv64(string text)
        {
            ulong h = 0xcbf29ce484222325UL;
            foreach (char ch in text) { h ^= ch; h *= 0x100000001b3UL; }
            return h.ToString("x16");
        }

        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        static string RandomCode(int length)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++) sb.Append(CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]);
            return sb.ToString();
        }
    }
}
