// Stand-in for the game's TurboNet server, its Jam rounds and boards' ranks: a round a week from the server's start
// ("week-1", "week-2" ...), each with three of the game's tracks in turn; attempts, e-mails and scores are the
// players' own. Premium rounds are bought in the store, which sells nothing here, so none are ever granted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public partial class GameServerStandIn
    {
        const long roundMillis = 7 * 24 * 3600 * 1000L;

        partial class UserRecord
        {
            public readonly Dictionary<string, long> jamAttempts = new Dictionary<string, long>();   // level board -> attempts
            public string email;
            public bool subscribeToSponsor;
        }

        readonly long roundsStart;

        bool Jam(string path, UserRecord me, Dictionary<string, object> data, Dictionary<string, object> response)
        {
            switch (path)
            {
                case "jam/getcurrentround": Round(1 + (Now() - roundsStart) / roundMillis, me, response); return true;
                case "jam/getround": Round(RoundNumber(Required(data, "roundId")), me, response); return true;
                case "jam/updateroundstats":
                    var counts = Get(data, "attemptsSinceLastUpdate") as List<object> ?? new List<object>();
                    long round = RoundNumber(Required(data, "roundId"));
                    List<Track> levels = RoundTracks(round);
                    for (int i = 0; i < levels.Count && i < counts.Count; i++)
                    {
                        string board = LevelBoard(round, levels[i]);
                        LoggedIn(me).jamAttempts[board] = Attempts(me, board) + Convert.ToInt64(counts[i]);
                    }
                    return true;
                case "jam/registeremail":
                    LoggedIn(me).email = Required(data, "email");
                    me.subscribeToSponsor = true.Equals(Get(data, "subscribeToSponsor"));
                    return true;
                case "jam/purchasepremiumrounds": LoggedIn(me); Unpaid(data); return true;
                case "getboardranks":
                    response["ranks"] = Strings(data, "boardIds").Select(b =>
                    {
                        List<ScoreRecord> ranked = Ranked(b, u => true);
                        var rank = new Dictionary<string, object> { { "boardId", b }, { "numberOfScores", (long)ranked.Count } };
                        int at = me == null ? -1 : ranked.FindIndex(s => s.userId == me.userId);
                        if (at >= 0) rank["rank"] = (long)at;   // 0 is the best
                        return (object)rank;
                    }).ToList();
                    return true;
                case "getboardleaders":
                    response["leaders"] = Strings(data, "boardIds").Select(b => new { b, top = Ranked(b, u => true).FirstOrDefault() }).Where(x => x.top != null)
                        .Select(x => { var leader = Entry(x.top); leader["boardId"] = x.b; return (object)leader; }).ToList();
                    return true;
                case "getbetterhighscore":
                    string boardId = Required(data, "boardId");
                    ScoreRecord mine = me == null ? null : Score(boardId, me.userId);
                    ScoreRecord better = Ranked(boardId, u => u != me).LastOrDefault(s => mine == null || s.IsBetterThan(mine));
                    if (better != null) foreach (var entry in Entry(better)) response[entry.Key] = entry.Value;
                    return true;
            }
            return false;
        }

        void Round(long n, UserRecord me, Dictionary<string, object> response)
        {
            long open = roundsStart + (n - 1) * roundMillis, now = Now();
            var players = new HashSet<string>();
            var levels = new List<object>();
            foreach (Track track in RoundTracks(n))
            {
                string board = LevelBoard(n, track);
                players.UnionWith(users.Values.Where(u => Attempts(u, board) > 0).Select(u => u.userId).Concat(Ranked(board, u => true).Select(s => s.userId)));
                var level = new Dictionary<string, object> { { "id", track.id }, { "name", track.name }, { "boardId", board }, { "gameMode", "RACE" },
                    { "laps", track.laps }, { "environment", track.environment }, { "attempts", users.Values.Sum(u => Attempts(u, board)) } };
                ScoreRecord score = me == null ? null : Score(board, me.userId);
                if (me != null) level["userAttempts"] = Attempts(me, board);
                if (score != null)
                {
                    level["score"] = score.score;
                    Put(level, "secondaryScore", score.secondaryScore);
                }
                levels.Add(level);
            }
            response["id"] = "week-" + n;
            response["name"] = "Week " + n;
            response["roundNumber"] = n;
            if (n > 1) response["previousRoundId"] = "week-" + (n - 1);
            response["opensInMilli"] = open - now;
            response["closesInMilli"] = open + roundMillis - now;
            response["boardId"] = "jam-week-" + n;
            response["levels"] = levels;
            response["attempts"] = levels.Sum(l => (long)((Dictionary<string, object>)l)["attempts"]);
            response["players"] = (long)players.Count;
            if (me != null) response["userAttempts"] = levels.Sum(l => (long)((Dictionary<string, object>)l)["userAttempts"]);
        }

        long RoundNumber(string roundId)
        {
            long n;
            if (roundId == null || !roundId.StartsWith("week-") || !long.TryParse(roundId.Substring(5), out n) || n < 1 || n > 1 + (Now() - roundsStart) / roundMillis)
                throw new Fail("WRONG_PARAMETERS", "No round " + roundId);
            return n;
        }

        List<Track> RoundTracks(long n)
        {
            List<Track> all = Tracks();
            if (all.Count == 0) throw new Fail("FAILED", "The server has no tracks");
            return Enumerable.Range(0, Math.Min(3, all.Count)).Select(i => all[(int)(((n - 1) * 3 + i) % all.Count)]).ToList();
        }

        static string LevelBoard(long n, Track track)
        {
            return "jam-week-" + n + "-" + track.id;
        }

        static long Attempts(UserRecord u, string board)
        {
            long attempts;
            return u != null && u.jamAttempts.TryGetValue(board, out attempts) ? attempts : 0;
        }

        static UserRecord LoggedIn(UserRecord me)
        {
            if (me == null) throw new Fail("INVALID_CREDENTIALS", "Not logged in");
            return me;
        }

        // A purchase told to the server: the store's receipt is checked, and the store here sells nothing.
        static void Unpaid(Dictionary<string, object> data)
        {
            if (Str(data, "giftCode") != null) throw new Fail("FAILED", "Gift code not valid: " + Str(data, "giftCode"));
            throw new Fail("FAILED", "Receipt not valid: the store made no sale");
        }
    }
}
