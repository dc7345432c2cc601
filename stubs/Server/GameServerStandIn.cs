// Stand-in for the game's TurboNet server (not available here): an HTTP listener on 127.0.0.1 that answers the
// servlets the game's TNRequestHandler, Client and AuthenticatedClient call, keeping users, user data, follows and
// highscores (with their replay blobs) in memory; Jam rounds, boards' ranks, PvP challenges and the tracks are in
// the other GameServerStandIn.*.cs files. Port: the constructor's, else env GAME_SERVER_PORT, 0/unset = a free one.
// Facebook and Twitter logins answer INVALID_CREDENTIALS: the real server checks their access token with the provider,
// which can't be reached here. Game Center and Google Play logins send only the player's id and are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MiniJSON;

namespace GameServer
{
    public partial class GameServerStandIn
    {
        partial class UserRecord
        {
            public string userId, password, name, username;
            public readonly Dictionary<string, string> ids = new Dictionary<string, string>();   // provider -> id
            public string twitterHandle;
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
            public readonly HashSet<string> publicKeys = new HashSet<string>();
            public readonly HashSet<string> following = new HashSet<string>();
            public List<object> notificationSettings = new List<object>(), deviceTokens = new List<object>();
            public string frequency = "INSTANTLY";
            public byte[] avatar;
            public bool hasChosenAvatar;
        }

        class ScoreRecord
        {
            public string userId, uuid;
            public long score, attempts;
            public long? secondaryScore;
            public byte[] blob;

            public bool IsBetterThan(ScoreRecord other)
            {
                return score < other.score || (score == other.score && (secondaryScore ?? 0) < (other.secondaryScore ?? 0));
            }
        }

        class Fail : Exception
        {
            public readonly string result;
            public readonly Dictionary<string, object> fields;   // answered beside the failure
            public Fail(string result, string message, Dictionary<string, object> fields = null) : base(message) { this.result = result; this.fields = fields; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Dictionary<string, UserRecord> users = new Dictionary<string, UserRecord>();
        readonly Dictionary<string, Dictionary<string, ScoreRecord>> boards = new Dictionary<string, Dictionary<string, ScoreRecord>>();
        readonly List<string> bugReports = new List<string>();
        Task loop;

        public GameServerStandIn(int port = -1)
        {
            roundsStart = Now();
            if (port < 0)
            {
                int.TryParse(Environment.GetEnvironmentVariable("GAME_SERVER_PORT"), out port);
            }
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
        }

        /// <summary>The server's root, ending in '/', as TNRequestHandler.turbonetUrl wants it.</summary>
        public string Url { get; private set; }

        public void Start()
        {
            listener.Start();
            loop = Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Stop();
            loop?.Wait(TimeSpan.FromSeconds(5));
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // stopped
                try { Handle(context); }
                catch (ObjectDisposedException) { return; }   // stopped while answering
                catch (Exception e) { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.ToString())); }
            }
        }

        void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            Dictionary<string, object> fields = ReadFields(context.Request);
            lock (gate)
            {
                if (path.StartsWith("avatar/"))
                {
                    UserRecord owner;
                    users.TryGetValue(path.Substring(7).Split('=')[0], out owner);
                    if (owner == null || owner.avatar == null) Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("No avatar"));
                    else Reply(context, 200, "image/png", owner.avatar);
                    return;
                }
                if (path.StartsWith("dlc/tracks/"))   // the career tracks' download server (TrackDownloader)
                {
                    string zip = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Tracks", Path.GetFileName(path));
                    if (File.Exists(zip)) Reply(context, 200, "application/zip", File.ReadAllBytes(zip));
                    else Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    return;
                }
                var request = fields.ContainsKey("json") ? Json.Deserialize(fields["json"] as string) as Dictionary<string, object> : null;
                if (request == null)
                {
                    Reply(context, 400, "text/plain", Encoding.UTF8.GetBytes("Expected a form field 'json' with the request container"));
                    return;
                }
                var data = request.ContainsKey("data") ? request["data"] as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
                if (path == "gethighscoreblob" || path == "downloadlevel")
                {
                    byte[] bytes = path == "gethighscoreblob" ? FindBlob(Str(data, "boardId"), Str(data, "userId"))
                        : Tracks().Where(t => t.id == Str(data, "levelId")).Select(t => t.data).FirstOrDefault();
                    if (bytes == null) Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    else Reply(context, 200, "application/octet-stream", bytes);
                    return;
                }
                var response = new Dictionary<string, object>();
                try
                {
                    Servlet(path, request, data, fields.ContainsKey("blob") ? fields["blob"] as byte[] : null, response);
                    response["result"] = "SUCCESS";
                }
                catch (Fail f)
                {
                    response = f.fields ?? new Dictionary<string, object>();
                    response["result"] = f.result;
                    response["errorMessage"] = f.Message;
                }
                response["serverTime"] = Now();
                var json = new StringBuilder();
                WriteJson(json, response);
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(json.ToString()));
            }
        }

        void Servlet(string path, Dictionary<string, object> request, Dictionary<string, object> data, byte[] blob, Dictionary<string, object> response)
        {
            switch (path)
            {
                case "login/facebook":
                case "login/twitter": throw new Fail("INVALID_CREDENTIALS", "The access token can't be checked with " + path.Substring(6));
                case "login/gamecenter": Login(response, "gamecenter", Required(data, "playerId"), Str(data, "name")); return;
                case "login/googleplay": Login(response, "googleplay", Required(data, "playerId"), Str(data, "name")); return;
                case "getuser":
                    UserRecord found = Str(data, "userId") != null ? Find(Str(data, "userId")) : users.Values.FirstOrDefault(u => Same(u.username, Str(data, "username")));
                    if (found != null) Describe(found, response);
                    else response["userId"] = null;
                    return;
                case "getuseravatar":
                    UserRecord owner = Find(Str(data, "userId"));
                    response["hasChosenAvatar"] = owner != null && owner.hasChosenAvatar;
                    response["imageUrl"] = owner != null && owner.avatar != null ? Url + "avatar/" + owner.userId : null;
                    return;
                case "getcurrentevent":
                case "getevent":   // the server holds no sponsor events: none exists, over an empty period
                    response["id"] = Str(data, "eventId");
                    response["exists"] = false;
                    response["startsInMilli"] = response["endsInMilli"] = 0L;
                    return;
                case "getcurrentgameevents": response["events"] = new List<object>(); return;
                case "app/madskillsmx2/config.json": response["enabled"] = false; return;
                case "getleaderboardpage": LeaderboardPage(data, response); return;
                case "getfriendleaderboard":
                    var ids = new HashSet<string>(new[] { "facebookIds", "twitterIds", "gameCenterIds", "googlePlayIds" }.SelectMany(k => Strings(data, k)));
                    response["highscores"] = Ranked(Str(data, "boardId"), u => u.ids.Values.Any(ids.Contains)).Select(s => Entry(s)).ToList<object>();
                    return;
                case "sendbugreport": bugReports.Add(Json.Serialize(data)); return;
                case "poweruserconnected": bugReports.Add(Json.Serialize(data)); return;   // mails the game's makers about a Twitter user with many followers
            }

            UserRecord me = Str(request, "userId") == null ? null : Authenticate(request);
            if (Jam(path, me, data, response)) return;
            if (me == null) throw new Fail("INVALID_CREDENTIALS", "Not logged in");
            if (Pvp(path, me, data, blob, response)) return;
            switch (path)
            {
                case "login/attach/facebook": Attach(me, data, "facebook", Str(data, "appFacebookId") ?? Required(data, "facebookId"), response); return;
                case "login/attach/twitter": Attach(me, data, "twitter", Required(data, "twitterId"), response); return;
                case "login/attach/gamecenter": Attach(me, data, "gamecenter", Required(data, "playerId"), response); return;
                case "login/attach/googleplay": Attach(me, data, "googleplay", Required(data, "playerId"), response); return;
                case "updateuser":
                    string username = Required(data, "username");
                    if (users.Values.Any(u => u != me && Same(u.username, username))) throw new Fail("BELONGS_TO_OTHER_USER", "The username " + username + " is taken");
                    me.username = username;
                    return;
                case "setuserdata":
                    foreach (var entry in Dict(data, "data")) me.data[entry.Key] = entry.Value as string ?? Json.Serialize(entry.Value);
                    foreach (var entry in Dict(data, "isPublic"))
                    {
                        if (true.Equals(entry.Value)) me.publicKeys.Add(entry.Key);
                        else me.publicKeys.Remove(entry.Key);
                    }
                    return;
                case "getuserdata":
                    UserRecord of = Str(data, "userId") != null ? Find(Str(data, "userId")) : me;
                    if (of == null) throw new Fail("WRONG_PARAMETERS", "No such user");
                    response["data"] = Strings(data, "keys").Where(k => of.data.ContainsKey(k) && (of == me || of.publicKeys.Contains(k)))
                        .ToDictionary(k => k, k => (object)of.data[k]);
                    return;
                case "sethighscore": SetHighscore(me, data, blob, response); return;
                case "gethighscores":
                    string userId = Str(data, "userId") ?? me.userId;
                    response["highscores"] = Strings(data, "boardIds").Where(b => boards.ContainsKey(b) && boards[b].ContainsKey(userId))
                        .Select(b => (object)new Dictionary<string, object> { { "boardId", b }, { "score", boards[b][userId].score }, { "secondaryScore", boards[b][userId].secondaryScore }, { "attempts", boards[b][userId].attempts } }).ToList();
                    return;
                case "getmultiplehighscores": MultipleHighscores(me, data, response); return;
                case "getfollowingleaderboard":
                    response["highscores"] = Ranked(Str(data, "boardId"), u => u == me || me.following.Contains(u.userId)).Select(s => Entry(s)).ToList<object>();
                    return;
                case "getrivals":
                    ScoreRecord mine = Score(Str(data, "boardId"), me.userId);
                    response["rivals"] = Ranked(Str(data, "boardId"), u => u != me).Where(s => mine == null || s.IsBetterThan(mine)).Reverse()
                        .Take((int)Num(data, "limit", 5)).Select(s => { var r = Entry(s); r["rivalryPoints"] = 0L; return (object)r; }).ToList();
                    return;
                case "setfollowing":
                    var processed = new List<object>();
                    var wanted = new HashSet<string>(Strings(data, "facebookIds").Concat(Strings(data, "twitterIds")));
                    var userIds = new HashSet<string>(Strings(data, "userIds"));
                    foreach (UserRecord other in users.Values.Where(u => u != me && (userIds.Contains(u.userId) || u.ids.Values.Any(wanted.Contains))).ToList())
                    {
                        me.following.Add(other.userId);
                        processed.Add(new Dictionary<string, object> { { "userId", other.userId }, { "facebookId", Id(other, "facebook") }, { "twitterId", Id(other, "twitter") }, { "gameCenterId", Id(other, "gamecenter") } });
                    }
                    response["processedUsers"] = processed;
                    return;
                case "setunfollowed": me.following.Remove(Required(data, "userId")); return;
                case "isfollowing": response["isFollowing"] = Strings(data, "userIds").Distinct().ToDictionary(id => id, id => (object)me.following.Contains(id)); return;
                case "isfollowingme": response["isFollowingMe"] = Strings(data, "userIds").Distinct().ToDictionary(id => id, id => (object)(Find(id) != null && Find(id).following.Contains(me.userId))); return;
                case "getfollowing":
                    var followed = me.following.Select(Find).Where(u => u != null).OrderBy(u => u.userId, StringComparer.Ordinal).ToList();
                    Page(followed, data, response, "followedUsers", u => { var d = new Dictionary<string, object>(); Describe(u, d); return d; });
                    return;
                case "setnotificationsettings":
                    if (Str(data, "addDeviceToken") != null) me.deviceTokens.Add(Str(data, "addDeviceToken"));
                    if (Str(data, "removeDeviceToken") != null) me.deviceTokens.Remove(Str(data, "removeDeviceToken"));
                    if (data.ContainsKey("settings")) me.notificationSettings = new List<object>(Strings(data, "settings"));
                    return;
                case "getnotificationsettings":
                    response["settings"] = me.notificationSettings;
                    response["deviceTokens"] = me.deviceTokens;
                    response["frequency"] = me.frequency;
                    return;
                case "setnotificationfrequency": me.frequency = Required(data, "frequency"); return;
                case "uploaduseravatar":
                    if (true.Equals(Get(data, "clearAvatar"))) { me.avatar = null; me.hasChosenAvatar = true; }
                    else if (blob != null) { me.avatar = blob; me.hasChosenAvatar = true; }
                    else response["uploadUrl"] = Url + "uploaduseravatar";
                    return;
                case "getbetapermission": throw new Fail("NO_PERMISSION", "No beta permission for " + Str(data, "task"));
            }
            throw new Fail("FAILED", "The stand-in server doesn't serve " + path);
        }

        void Login(Dictionary<string, object> response, string provider, string id, string alias)
        {
            UserRecord user = users.Values.FirstOrDefault(u => Id(u, provider) == id);
            if (user == null)
            {
                user = new UserRecord { userId = "u" + (users.Count + 1), password = Guid.NewGuid().ToString("N"), name = alias ?? provider + " player " + id };
                user.ids[provider] = id;
                users[user.userId] = user;
            }
            response["userId"] = user.userId;
            response["password"] = user.password;
            response["name"] = user.name;
            response["username"] = user.username;
            response["twitterId"] = Id(user, "twitter");
            response["twitterHandle"] = user.twitterHandle;
        }

        void Attach(UserRecord me, Dictionary<string, object> data, string provider, string id, Dictionary<string, object> response)
        {
            UserRecord other = users.Values.FirstOrDefault(u => u != me && Id(u, provider) == id);
            if (other != null)
            {
                if (!true.Equals(Get(data, "takeOverAccountLogin"))) throw new Fail("BELONGS_TO_OTHER_USER", provider + " id " + id + " belongs to another user");
                other.ids.Remove(provider);
            }
            me.ids[provider] = id;
            if (provider == "twitter") me.twitterHandle = me.twitterHandle ?? id;
            response["twitterId"] = Id(me, "twitter");
            response["twitterHandle"] = me.twitterHandle;
        }

        void SetHighscore(UserRecord me, Dictionary<string, object> data, byte[] blob, Dictionary<string, object> response)
        {
            string uuid = Str(data, "UUID");
            if (true.Equals(Get(data, "uploaded")))
            {
                if (blob == null) throw new Fail("WRONG_PARAMETERS", "Expected the blob");
                foreach (string boardId in Strings(data, "boardId"))
                {
                    ScoreRecord kept = Score(boardId, me.userId);
                    if (kept != null && kept.uuid == uuid) kept.blob = blob;
                }
                return;
            }
            var score = new ScoreRecord { userId = me.userId, uuid = uuid, score = Num(data, "score", 0), secondaryScore = Get(data, "secondaryScore") as long? };
            foreach (string boardId in Strings(data, "boardId"))
            {
                Dictionary<string, ScoreRecord> board;
                if (!boards.TryGetValue(boardId, out board)) boards[boardId] = board = new Dictionary<string, ScoreRecord>();
                ScoreRecord old;
                board.TryGetValue(me.userId, out old);
                if (old == null || score.IsBetterThan(old))
                {
                    board[me.userId] = new ScoreRecord { userId = me.userId, uuid = uuid, score = score.score, secondaryScore = score.secondaryScore, attempts = old == null ? 1 : old.attempts + 1 };
                }
                else old.attempts++;
            }
            response["invalid"] = false;
            if (!true.Equals(Get(data, "blobless"))) response["uploadUrl"] = Url + "sethighscore";
        }

        void LeaderboardPage(Dictionary<string, object> data, Dictionary<string, object> response)
        {
            Page(Ranked(Str(data, "boardId"), u => true), data, response, "highscores", s => Entry(s));
        }

        void MultipleHighscores(UserRecord me, Dictionary<string, object> data, Dictionary<string, object> response)
        {
            string boardId = Required(data, "boardId");
            ScoreRecord mine = Score(boardId, me.userId);
            long? reference = Get(data, "referenceScore") as long? ?? (mine == null ? (long?)null : mine.score);
            List<ScoreRecord> others = Ranked(boardId, u => u != me);
            response["betterScores"] = others.Where(s => reference == null || s.score < reference).Reverse().Take((int)Num(data, "betterCount", 1)).Reverse().Select(s => Entry(s)).ToList<object>();
            response["worseScores"] = others.Where(s => reference != null && s.score >= reference).Take((int)Num(data, "worseCount", 1)).Select(s => Entry(s)).ToList<object>();
        }

        // Pages a list by the client's "pageSize" and "cursor" (the index of the page's first item).
        static void Page<T>(List<T> all, Dictionary<string, object> data, Dictionary<string, object> response, string key, Func<T, Dictionary<string, object>> entry)
        {
            int start;
            int.TryParse(Str(data, "cursor"), out start);
            int size = (int)Num(data, "pageSize", 20);
            response[key] = all.Skip(start).Take(size).Select(x => (object)entry(x)).ToList();
            if (start + size < all.Count) response["nextPageCursor"] = (start + size).ToString();
        }

        List<ScoreRecord> Ranked(string boardId, Func<UserRecord, bool> filter)
        {
            Dictionary<string, ScoreRecord> board;
            if (boardId == null || !boards.TryGetValue(boardId, out board)) return new List<ScoreRecord>();
            return board.Values.Where(s => filter(users[s.userId]))
                .OrderBy(s => s.score).ThenBy(s => s.secondaryScore ?? 0).ThenBy(s => s.userId, StringComparer.Ordinal).ToList();
        }

        Dictionary<string, object> Entry(ScoreRecord s)
        {
            UserRecord u = users[s.userId];
            return new Dictionary<string, object> {
                { "userId", u.userId }, { "facebookId", Id(u, "facebook") }, { "twitterId", Id(u, "twitter") }, { "twitterHandle", u.twitterHandle },
                { "name", u.name }, { "username", u.username }, { "score", s.score }, { "secondaryScore", s.secondaryScore }, { "attempts", s.attempts } };
        }

        void Describe(UserRecord u, Dictionary<string, object> d)
        {
            d["userId"] = u.userId;
            d["facebookId"] = Id(u, "facebook");
            d["twitterId"] = Id(u, "twitter");
            d["twitterHandle"] = u.twitterHandle;
            d["name"] = u.name;
            d["firstName"] = null;
            d["lastName"] = null;
            d["gender"] = null;
            d["username"] = u.username;
            long[] progress = Progress(u.experience);
            d["level"] = progress[0];
            d["paragon"] = progress[1];
            d["experienceProgress"] = (double)progress[2] / (progress[2] + progress[3]);
            d["jamAttempts"] = u.jamAttempts.Values.Sum();
        }

        UserRecord Authenticate(Dictionary<string, object> request)
        {
            UserRecord user = Find(Str(request, "userId"));
            if (user == null || user.password != Str(request, "password")) throw new Fail("INVALID_CREDENTIALS", "Unknown user or wrong password");
            return user;
        }

        UserRecord Find(string userId)
        {
            UserRecord user;
            return userId != null && users.TryGetValue(userId, out user) ? user : null;
        }

        ScoreRecord Score(string boardId, string userId)
        {
            Dictionary<string, ScoreRecord> board;
            ScoreRecord score;
            return boardId != null && boards.TryGetValue(boardId, out board) && board.TryGetValue(userId, out score) ? score : null;
        }

        byte[] FindBlob(string boardId, string userId)
        {
            ScoreRecord score = userId == null ? null : Score(boardId, userId);
            Side side = challenges.Values.Where(c => c.boardId == boardId).Select(c => c.Of(userId)).FirstOrDefault();
            return score != null ? score.blob : side != null ? side.blob : null;
        }

        static string Id(UserRecord u, string provider)
        {
            string id;
            return u.ids.TryGetValue(provider, out id) ? id : null;
        }

        static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value : null;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as string;
        }

        static string Required(Dictionary<string, object> d, string key)
        {
            string value = Str(d, key);
            if (value == null) throw new Fail("WRONG_PARAMETERS", "Missing " + key);
            return value;
        }

        static long Num(Dictionary<string, object> d, string key, long defaultValue)
        {
            object value = Get(d, key);
            return value is long ? (long)value : value is double ? (long)(double)value : defaultValue;
        }

        static double Dbl(Dictionary<string, object> d, string key)
        {
            object value = Get(d, key);
            if (!(value is long || value is double)) throw new Fail("WRONG_PARAMETERS", "Missing " + key);
            return Convert.ToDouble(value);
        }

        static void Put(Dictionary<string, object> d, string key, object value)
        {
            if (value != null) d[key] = value;   // the game's ObjectMapper takes a missing optional field, not a null one
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        static IEnumerable<string> Strings(Dictionary<string, object> d, string key)
        {
            var list = Get(d, key) as List<object>;
            return list == null ? Enumerable.Empty<string>() : list.OfType<string>();
        }

        static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        // JSON as the game's parser reads it back: doubles keep a decimal point so that they stay doubles.
        static void WriteJson(StringBuilder sb, object value)
        {
            if (value == null) sb.Append("null");
            else if (value is string) sb.Append(System.Text.Json.JsonSerializer.Serialize((string)value));
            else if (value is bool) sb.Append((bool)value ? "true" : "false");
            else if (value is double) sb.Append(((double)value).ToString("0.0###############", System.Globalization.CultureInfo.InvariantCulture));
            else if (value is long) sb.Append((long)value);
            else if (value is Dictionary<string, object>)
            {
                sb.Append('{');
                foreach (var entry in (Dictionary<string, object>)value)
                {
                    if (sb[sb.Length - 1] != '{') sb.Append(',');
                    WriteJson(sb, entry.Key);
                    sb.Append(':');
                    WriteJson(sb, entry.Value);
                }
                sb.Append('}');
            }
            else
            {
                sb.Append('[');
                foreach (object item in (System.Collections.IEnumerable)value)
                {
                    if (sb[sb.Length - 1] != '[') sb.Append(',');
                    WriteJson(sb, item);
                }
                sb.Append(']');
            }
        }

        static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // The form fields of a request: url-encoded (strings) or multipart (file parts as byte[]), plus the query string.
        static Dictionary<string, object> ReadFields(HttpListenerRequest request)
        {
            var fields = new Dictionary<string, object>();
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null)) fields[key] = request.QueryString[key];
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string type = request.ContentType ?? string.Empty;
            if (type.StartsWith("multipart/form-data"))
            {
                ReadMultipart(body, Encoding.ASCII.GetBytes("--" + type.Substring(type.IndexOf("boundary=") + 9).Trim('"')), fields);
            }
            else
            {
                foreach (string pair in Encoding.UTF8.GetString(body).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) fields[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return fields;
        }

        static void ReadMultipart(byte[] body, byte[] boundary, Dictionary<string, object> fields)
        {
            int at = IndexOf(body, boundary, 0);
            while (at >= 0)
            {
                int start = at + boundary.Length + 2;   // past "\r\n"
                int next = IndexOf(body, boundary, start);
                if (next < 0) break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd > 0 && headerEnd < next)
                {
                    string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                    int nameAt = headers.IndexOf("name=\"") + 6;
                    string name = headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt);
                    byte[] content = body.Skip(headerEnd + 4).Take(next - 2 - headerEnd - 4).ToArray();
                    fields[name] = headers.Contains("filename=") ? (object)content : Encoding.UTF8.GetString(content);
                }
                at = next;
            }
        }

        static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
