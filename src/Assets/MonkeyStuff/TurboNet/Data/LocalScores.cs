/*
 * Keeps Score records in memory and in scores.json under the given directory. The constructor
 * loads the file if it exists. Add checks a new score against the same user's best on its first
 * board, copies its replay blob beside the file and may drop the old best. NextToUpload hands out
 * the current userId's next score that is not yet uploaded, and Save writes the whole list back.
 * Lower scores are better, and secondaryScore breaks ties, with null counting as 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
    /// <summary>
    /// The scores made on this device, each with its user (null: made logged out), kept in a file until they are on TurboNet;
    /// the best one of each user and board (lowest score) and its replay stay afterwards.
    /// </summary>
    public class LocalScores
    {
        public class Score
        {
            public List<string> boardIds = new List<string>();
            public List<string> boardNames = new List<string>();
            public long score;
            public long? secondaryScore;
            public string blobFilePath;
            public List<string> playedUserIds;
            public Dictionary<string, string> properties;
            public string uuid;
            public bool uploaded;
            public string userId;

            /// <summary>
            /// Orders like IsBetterThan: negative when this score is lower, with a missing
            /// secondary score on either side counting as 0.
            /// </summary>
            public int CompareTo(Highscore other)
            {
                int comparison = score.CompareTo(other.score);
                return comparison != 0 ? comparison : (secondaryScore ?? 0).CompareTo(other.secondaryScore ?? 0);
            }

            public bool IsBetterThan(Score other)
            {
                // Lower wins. Example: 5200 beats 5300. 5200 with secondary 3 against 5200 with no
                // secondary compares 3 with 0, so it is not better.
                return score < other.score || (score == other.score && (secondaryScore ?? 0) < (other.secondaryScore ?? 0));
            }

            internal Dictionary<string, object> AsDictionary()
            {
                var d = new Dictionary<string, object>();
                d["boardIds"] = boardIds.Cast<object>().ToList();
                d["boardNames"] = boardNames.Cast<object>().ToList();
                d["score"] = score;
                d["secondaryScore"] = secondaryScore;
                d["blobFilePath"] = blobFilePath;
                d["playedUserIds"] = playedUserIds == null ? null : playedUserIds.Cast<object>().ToList();
                // Property values are widened to object for the JSON writer; null lists and
                // dictionaries are written as null.
                d["properties"] = properties == null ? null : properties.ToDictionary(p => p.Key, p => (object)p.Value);
                d["uuid"] = uuid;
                d["uploaded"] = uploaded;
                d["userId"] = userId;
                return d;
            }

            internal static Score FromDictionary(IDictionary<string, object> d)
            {
                var playedUserIds = d.GetValue<List<object>>("playedUserIds", null);
                var properties = d.GetValue<Dictionary<string, object>>("properties", null);
                return new Score {
                    boardIds = d.GetRequiredValue<List<object>>("boardIds").Cast<string>().ToList(),
                    boardNames = d.GetRequiredValue<List<object>>("boardNames").Cast<string>().ToList(),
                    score = d.GetRequiredValue<long>("score"),
                    secondaryScore = d.GetValue<long>("secondaryScore"),
                    blobFilePath = d.GetValue<string>("blobFilePath", null),
                    playedUserIds = playedUserIds == null ? null : playedUserIds.Cast<string>().ToList(),
                    properties = properties == null ? null : properties.ToDictionary(p => p.Key, p => p.Value as string),
                    uuid = d.GetRequiredValue<string>("uuid"),
                    uploaded = d.GetValue<bool>("uploaded", false),
                    userId = d.GetValue<string>("userId", null)
                };
            }
        }

        private readonly string directory;
        private readonly List<Score> scores = new List<Score>();

        /// <summary>The user whose scores FindScore and NextToUpload give: the logged in one, null when logged out.</summary>
        public string userId;

        public LocalScores(string directory)
        {
            this.directory = directory;
            string file = Path.Combine(directory, "scores.json");
            // No file means an empty list.
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                // A failure while loading is only logged, and the scores read before it stay, so a
                // bad entry midway leaves a partial list.
                foreach (object score in JSON.LoadFromFile(file).GetRequiredValue<List<object>>("scores"))
                {
                    scores.Add(Score.FromDictionary((IDictionary<string, object>)score));
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Could not load local scores: " + e);
            }
        }

        /// <summary>The user's best score on the board, or null.</summary>
        public Score FindScore(string boardId)
        {
            return FindScore(boardId, userId);
        }

        private Score FindScore(string boardId, string userId)
        {
            Score best = null;
            foreach (Score score in scores)
            {
                // userId is compared with ==, so null matches only scores made while logged out.
                // Among matches the best one by IsBetterThan wins, and on a tie the first one
                // found stays.
                if (score.userId == userId && score.boardIds.Contains(boardId) && (best == null || score.IsBetterThan(best)))
                {
                    best = score;
                }
            }
            return best;
        }

        /// <summary>Adds a new score, keeping its replay (blobPath) beside the scores; false if it doesn't beat its user's best of its first board.</summary>
        public bool Add(Score score, string blobPath)
        {
            // Only the first board decides whether the score is kept, even though the score lists
            // all its boards.
            Score best = FindScore(score.boardIds[0], score.userId);
            if (best != null && !score.IsBetterThan(best))
            {
                return false;
            }
            // The blob is copied under the score's uuid and overwrites a file of that name.
            // Without a blob, blobFilePath keeps whatever the caller set.
            if (blobPath != null && File.Exists(blobPath))
            {
                Directory.CreateDirectory(directory);
                score.blobFilePath = Path.Combine(directory, score.uuid + ".blob");
                File.Copy(blobPath, score.blobFilePath, true);
            }
            scores.Add(score);
            // The old best is removed only when it is already uploaded and has the identical board
            // list. An old best not yet uploaded stays until NextToUpload sends it. A removed
            // best's blob file is deleted with it.
            if (best != null && best.uploaded && best.boardIds.SequenceEqual(score.boardIds))
            {
                scores.Remove(best);
                if (best.blobFilePath != null)
                {
                    Paths.DeleteSafely(best.blobFilePath);
                }
            }
            return true;
        }

        /// <summary>The user's next score that isn't on TurboNet yet, or null.</summary>
        public Score NextToUpload()
        {
            // Scores come out in the order they were added or loaded.
            return scores.FirstOrDefault(s => !s.uploaded && s.userId == userId);
        }

        public void Save()
        {
            var d = new Dictionary<string, object>();
            // The whole list is written each time, uploaded scores included.
            d["scores"] = scores.Select(s => (object)s.AsDictionary()).ToList();
            JSON.SaveToFile(Path.Combine(directory, "scores.json"), d);
        }
    }
}
