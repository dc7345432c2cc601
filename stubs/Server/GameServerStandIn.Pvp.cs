// Stand-in for the game's TurboNet server, its PvP challenges: the creator races first, then the opponent (named, or
// found by "findrandomchallenge") races the creator's replay; when both have finished each gets an experience reward
// to claim. A rematch ("continuechallenge") replaces the finished challenge in both players' lists and carries an
// unclaimed reward of the previous one. A rematch is a mega showdown: its "bonusMultiplier" is 2 and its winner's
// experience is doubled. Experience: level L needs 100*L XP, past maxLevel each 100*maxLevel is a paragon.
using System;
using System.Collections.Generic;
using System.Linq;
using MiniJSON;

namespace GameServer
{
    public partial class GameServerStandIn
    {
        const long maxLevel = 50;

        partial class UserRecord
        {
            public long experience, badgesCleared;
            public RewardRecord lastClaimed;
        }

        class Side
        {
            public string userId, taunt, rewardId;
            public double timeUsed, timeAdded;
            public long? score;
            public long secondaryScore, pairing, division;
            public bool scored, finished, deleted;
            public byte[] blob;
        }

        class ChallengeRecord
        {
            public string id, previousId, level, boardId;
            public long modified;
            public bool random;
            public double bonusMultiplier { get { return previousId == null ? 1 : 2; } }   // a rematch is a mega showdown
            public Side creator, opponent;   // no opponent: a random challenge nobody has found yet

            public Side Of(string userId) { return creator.userId == userId ? creator : opponent != null && opponent.userId == userId ? opponent : null; }
            public Side Other(string userId) { return creator.userId == userId ? opponent : creator; }
            public bool completed { get { return creator.finished && opponent != null && opponent.finished; } }
        }

        class RewardRecord
        {
            public string id, userId;
            public long expScore, expWinBonus, expFinishBonus;
            public double multiplier = 1, boost;   // multiplier * (1 + boost) multiplies the experience
            public bool won, claimed;
            public long total { get { return (long)Math.Round((expScore + expWinBonus + expFinishBonus) * multiplier * (1 + boost)); } }
        }

        readonly Dictionary<string, ChallengeRecord> challenges = new Dictionary<string, ChallengeRecord>();
        readonly Dictionary<string, RewardRecord> rewards = new Dictionary<string, RewardRecord>();

        bool Pvp(string path, UserRecord me, Dictionary<string, object> data, byte[] blob, Dictionary<string, object> response)
        {
            ChallengeRecord c;
            Side mine;
            RewardRecord reward;
            switch (path)
            {
                case "pvp/getlevels":
                    response["levels"] = Tracks().Select(t => (object)new Dictionary<string, object> { { "id", t.id }, { "name", t.name }, { "designer", string.Empty }, { "filename", t.file } }).ToList();
                    return true;
                case "pvp/createchallenge":
                    UserRecord opponent = Find(Required(data, "opponent"));
                    if (opponent == null || opponent == me) throw new Fail("WRONG_PARAMETERS", "No such opponent");
                    c = NewChallenge(me, opponent, null, data);
                    break;
                case "pvp/createrandomchallenge":
                    c = NewChallenge(me, null, null, data);
                    c.random = true;
                    break;
                case "pvp/continuechallenge":
                    c = Challenge(me, data, "previousChallengeId");
                    if (!c.completed || challenges.Values.Any(x => x.previousId == c.id)) throw new Fail("FAILED", "Challenge " + c.id + " can't be continued");
                    c = NewChallenge(me, Find(c.Other(me.userId).userId), c.id, data);
                    break;
                case "pvp/findrandomchallenge":
                    long pairing = Num(data, "pairingNumber", 0), division = Num(data, "secondaryPairingNumber", 0);
                    c = challenges.Values.Where(x => x.opponent == null && x.creator.finished && !x.creator.deleted && x.creator.userId != me.userId)
                        .OrderBy(x => x.creator.pairing != pairing).ThenBy(x => Math.Abs(x.creator.division - division)).ThenBy(x => x.modified).FirstOrDefault();
                    response["tryAgain"] = false;
                    if (c == null) return true;
                    c.opponent = new Side { userId = me.userId, timeAdded = Dbl(data, "timeStart") };
                    c.modified = Now();
                    response["challenge"] = View(c, me);
                    return true;
                case "pvp/getchallenges":
                    string status = Required(data, "status");
                    Page(challenges.Values.Where(x => Listed(x, me) && Status(x, me.userId) == status).OrderByDescending(x => x.modified).ToList(), data, response, "challenges", x => View(x, me));
                    return true;
                case "pvp/getchallengesforopponent":
                    string other = Required(data, "opponentId");
                    Page(challenges.Values.Where(x => x.Of(me.userId) != null && x.Other(me.userId) != null && x.Other(me.userId).userId == other && !x.completed && !x.Of(me.userId).deleted)
                        .OrderByDescending(x => x.modified).ToList(), data, response, "challenges", x => View(x, me));
                    return true;
                case "pvp/getchallengeresults":
                    c = Challenge(me, data, "challengeId");
                    mine = c.Of(me.userId);
                    Side theirs = c.Other(me.userId);
                    if (theirs == null) throw new Fail("FAILED", "Challenge " + c.id + " has no opponent yet");
                    response["boardId"] = c.boardId;
                    response["level"] = c.level;
                    response["opponentUserId"] = theirs.userId;
                    foreach (var side in new[] { Tuple.Create("my", mine), Tuple.Create("opponent", theirs) })
                    {
                        Put(response, side.Item1 + "Score", side.Item2.score);
                        Put(response, side.Item1 + "SecondaryScore", side.Item2.scored ? (object)side.Item2.secondaryScore : null);
                        Put(response, side.Item1 + "Taunt", side.Item2.taunt);
                    }
                    return true;
                case "pvp/updatechallenge":
                    c = Challenge(me, data, "challengeId");
                    mine = Playing(c, me, data);
                    long? score = Get(data, "score") as long?;
                    long secondaryScore = Num(data, "secondaryScore", 0);
                    if (true.Equals(Get(data, "uploaded")))
                    {
                        if (blob == null) throw new Fail("WRONG_PARAMETERS", "Expected the blob");
                        if (mine.score == score && mine.secondaryScore == secondaryScore) mine.blob = blob;   // the replay of the kept score
                        return true;
                    }
                    if (!mine.scored || Compare(score, secondaryScore, mine.score, mine.secondaryScore) < 0)
                    {
                        mine.score = score;
                        mine.secondaryScore = secondaryScore;
                        mine.scored = true;
                        mine.blob = null;
                        if (!true.Equals(Get(data, "blobless"))) response["uploadUrl"] = Url + "pvp/updatechallenge";
                    }
                    break;
                case "pvp/updatechallengetime":
                    c = Challenge(me, data, "challengeId");
                    Playing(c, me, data);
                    break;
                case "pvp/finishchallenge":
                    c = Challenge(me, data, "challengeId");
                    mine = c.Of(me.userId);
                    if (!mine.finished)
                    {
                        mine.finished = true;
                        mine.taunt = Str(data, "taunt");
                        mine.pairing = Num(data, "pairingNumber", 0);
                        mine.division = Num(data, "secondaryPairingNumber", 0);
                        if (c.completed) Reward(c);
                    }
                    Put(response, "rewardId", Unclaimed(c, me.userId));
                    response["deleted"] = c.Other(me.userId) != null && c.Other(me.userId).deleted;
                    break;
                case "pvp/declinechallenge":
                    c = Challenge(me, data, "challengeId");
                    if (c.opponent == null || c.opponent.userId != me.userId || c.opponent.finished) throw new Fail("FAILED", "Only an invited player can decline");
                    c.creator.deleted = c.opponent.deleted = true;
                    break;
                case "pvp/deletechallenge":
                    c = Challenge(me, data, "challengeId");
                    c.Of(me.userId).deleted = true;
                    break;
                case "pvp/pokechallenge": c = Challenge(me, data, "challengeId"); break;   // reminds the opponent: a change they are shown again
                case "pvp/claimreward":
                    rewards.TryGetValue(Str(data, "rewardId") ?? string.Empty, out reward);
                    if (reward == null || reward.userId != me.userId || reward.claimed)
                        throw new Fail("FAILED", "No reward to claim", new Dictionary<string, object> { { "missingReward", true } });
                    reward.claimed = true;
                    me.lastClaimed = reward;
                    Gain(me, reward.total, response);
                    response["expScore"] = reward.expScore;
                    response["expWinBonus"] = reward.expWinBonus;
                    response["expFinishBonus"] = reward.expFinishBonus;
                    response["expMultiplier"] = reward.multiplier;
                    response["expTotal"] = reward.total;
                    response["won"] = reward.won;
                    return true;
                case "pvp/challengepurchasexpboost":
                    // The game's one free boost after a match is a gift code; anything else would have been sold by the store.
                    if (Str(data, "giftCode") != "free-xp-boost" || new[] { "googleReceipt", "appleReceipt", "amazonReceipt" }.Any(data.ContainsKey)) Unpaid(data);
                    goto case "pvp/challengeawardxpboost";
                case "pvp/challengeawardxpboost":
                    reward = me.lastClaimed;
                    double multiplier = Dbl(data, "multiplier");
                    if (reward == null || reward.boost > 0 || multiplier <= 1) throw new Fail("FAILED", "No reward to boost");
                    long before = reward.total;
                    reward.boost = multiplier - 1;
                    Gain(me, reward.total - before, response);
                    response["expMultiplier"] = reward.multiplier;
                    response["expBonusMultiplier"] = reward.boost;
                    response["expTotal"] = reward.total;
                    return true;
                case "pvp/getbadges":
                    var changed = challenges.Values.Where(x => Listed(x, me) && x.modified > me.badgesCleared).ToList();
                    response["numberOfInvites"] = changed.LongCount(x => Status(x, me.userId) == "Invited");
                    response["numberOfReciprocations"] = changed.LongCount(x => x.creator.userId == me.userId && x.completed);
                    return true;
                case "pvp/clearbadges": me.badgesCleared = Now(); return true;
                case "getprogressions":
                    response["progressions"] = Strings(data, "userIds").Distinct().Select(Find).Where(u => u != null).ToDictionary(u => u.userId, u =>
                    {
                        long[] progress = Progress(u.experience);
                        return (object)new Dictionary<string, object> { { "level", progress[0] }, { "levelProgress", (double)progress[2] / (progress[2] + progress[3]) } };
                    });
                    return true;
                default: return false;
            }
            c.modified = Now();
            response["challengeId"] = c.id;
            response["boardId"] = c.boardId;
            return true;
        }

        ChallengeRecord NewChallenge(UserRecord me, UserRecord opponent, string previousId, Dictionary<string, object> data)
        {
            string level = Required(data, "level");
            var track = Json.Deserialize(level) as Dictionary<string, object>;
            if (track == null || !Tracks().Any(t => t.id == Str(track, "levelId"))) throw new Fail("WRONG_PARAMETERS", "No such level " + level);
            double time = Dbl(data, "timeStart");
            var c = new ChallengeRecord { id = "c" + (challenges.Count + 1), previousId = previousId, level = level, creator = new Side { userId = me.userId, timeAdded = time } };
            c.boardId = "pvp-" + c.id;
            if (opponent != null) c.opponent = new Side { userId = opponent.userId, timeAdded = time };
            challenges[c.id] = c;
            return c;
        }

        ChallengeRecord Challenge(UserRecord me, Dictionary<string, object> data, string key)
        {
            ChallengeRecord c;
            if (!challenges.TryGetValue(Required(data, key), out c) || c.Of(me.userId) == null) throw new Fail("WRONG_PARAMETERS", "No challenge " + Str(data, key));
            return c;
        }

        // The player's side of a challenge they are racing, with the clock they send.
        static Side Playing(ChallengeRecord c, UserRecord me, Dictionary<string, object> data)
        {
            Side mine = c.Of(me.userId);
            if (mine.finished) throw new Fail("FAILED", "Challenge " + c.id + " is finished");
            mine.timeUsed = Math.Max(mine.timeUsed, Dbl(data, "timeUsed"));
            mine.timeAdded = Dbl(data, "timeAdded");
            return mine;
        }

        static string Status(ChallengeRecord c, string userId)
        {
            if (c.completed) return "Completed";
            if (c.creator.userId == userId) return c.creator.finished ? "WaitingForOpponent" : "Active";
            Side mine = c.Of(userId);
            return c.random || mine.timeUsed > 0 || mine.scored ? "Active" : "Invited";   // a random challenge's opponent chose it
        }

        // In the player's lists: not deleted, not the creator's turn, not replaced by a listed rematch.
        bool Listed(ChallengeRecord c, UserRecord me)
        {
            Side mine = c.Of(me.userId);
            return mine != null && !mine.deleted && (mine == c.creator || c.creator.finished)
                && !(c.completed && challenges.Values.Any(x => x.previousId == c.id && Listed(x, me)));
        }

        Dictionary<string, object> View(ChallengeRecord c, UserRecord me)
        {
            Side mine = c.Of(me.userId), theirs = c.Other(me.userId);
            UserRecord other = theirs == null ? null : Find(theirs.userId);
            var view = new Dictionary<string, object> {
                { "challengeId", c.id }, { "isCreator", mine == c.creator }, { "status", Status(c, me.userId) }, { "level", c.level }, { "boardId", c.boardId },
                { "areMutualFollowers", other != null && other.following.Contains(me.userId) && me.following.Contains(other.userId) },
                { "modificationDateMilli", c.modified }, { "timeUsed", mine.timeUsed }, { "timeAdded", mine.timeAdded }, { "bonusMultiplier", c.bonusMultiplier } };
            Put(view, "previousChallengeId", c.previousId);
            Put(view, "opponent", other == null ? null : Player(other));
            Put(view, "rewardId", Unclaimed(c, me.userId) ?? (c.previousId == null ? null : Unclaimed(challenges[c.previousId], me.userId)));
            Put(view, "myTaunt", mine.taunt);
            Put(view, "opponentTaunt", theirs == null ? null : theirs.taunt);
            long wins = 0, draws = 0, losses = 0;
            for (ChallengeRecord x = c; x != null; x = x.previousId == null ? null : challenges[x.previousId])
            {
                if (!x.completed) continue;
                int result = Compare(x.Of(me.userId), x.Other(me.userId));
                if (result < 0) wins++;
                else if (result == 0) draws++;
                else losses++;
            }
            view["wins"] = wins;
            view["draws"] = draws;
            view["losses"] = losses;
            return view;
        }

        Dictionary<string, object> Player(UserRecord u)
        {
            long[] progress = Progress(u.experience);
            var player = new Dictionary<string, object> { { "userId", u.userId }, { "name", u.name ?? string.Empty }, { "username", u.username ?? string.Empty },
                { "level", progress[0] }, { "paragon", progress[1] }, { "levelProgress", (double)progress[2] / (progress[2] + progress[3]) } };
            Put(player, "facebookId", Id(u, "facebook"));
            Put(player, "twitterId", Id(u, "twitter"));
            Put(player, "twitterHandle", u.twitterHandle);
            return player;
        }

        string Unclaimed(ChallengeRecord c, string userId)
        {
            Side side = c.Of(userId);
            return side != null && side.rewardId != null && !rewards[side.rewardId].claimed ? side.rewardId : null;
        }

        // Both have finished: the experience each gets, for racing, winning, and winning big or losing narrowly.
        void Reward(ChallengeRecord c)
        {
            foreach (Side side in new[] { c.creator, c.opponent })
            {
                Side other = c.Other(side.userId);
                int result = Compare(side, other);
                var reward = new RewardRecord { id = "r" + (rewards.Count + 1), userId = side.userId, won = result < 0,
                    expScore = side.score.HasValue ? 100 : 20, expWinBonus = result < 0 ? 100 : 0, multiplier = result < 0 ? c.bonusMultiplier : 1 };
                if (side.score.HasValue && other.score.HasValue && (result < 0 ? side.score * 10 <= other.score * 9 : side.score * 20 <= other.score * 21))
                    reward.expFinishBonus = 50;
                rewards[reward.id] = reward;
                side.rewardId = reward.id;
            }
        }

        // Below 0: a is better. A race time beats none; the lower time wins, without times the longer distance.
        static int Compare(Side a, Side b)
        {
            return Compare(a.score, a.secondaryScore, b.score, b.secondaryScore);
        }

        static int Compare(long? score, long distance, long? otherScore, long otherDistance)
        {
            if (score.HasValue != otherScore.HasValue) return score.HasValue ? -1 : 1;
            return score.HasValue ? score.Value.CompareTo(otherScore.Value) : otherDistance.CompareTo(distance);
        }

        // Adds experience, answering the player's progress before ("old...") and after ("new...").
        static void Gain(UserRecord me, long experience, Dictionary<string, object> response)
        {
            foreach (string prefix in new[] { "old", "new" })
            {
                if (prefix == "new") me.experience += experience;
                long[] progress = Progress(me.experience);
                response[prefix + "Level"] = progress[0];
                response[prefix + "Paragon"] = progress[1];
                response[prefix + "LevelExperience"] = progress[2];
                response[prefix + "LevelExperienceLeft"] = progress[3];
                response[prefix + "LevelProgress"] = (double)progress[2] / (progress[2] + progress[3]);
            }
            response["maxLevel"] = maxLevel;
        }

        // Level, paragon, experience into the level and experience left to the next.
        static long[] Progress(long experience)
        {
            long level = 1;
            while (level < maxLevel && experience >= 100 * level) experience -= 100 * level++;
            long paragon = level == maxLevel ? experience / (100 * maxLevel) : 0;
            long into = level == maxLevel ? experience % (100 * maxLevel) : experience;
            return new[] { level, paragon, into, 100 * level - into };
        }
    }
}
