/*
 * Client side of a request-and-callback protocol. Each method puts parameters in a dictionary,
 * sends them to a named servlet through a TNRequestHandler, and turns the response into UserData,
 * a Leaderboard or raw bytes for the caller's callbacks. Callbacks only run while Poll is called,
 * because Poll pumps the handler. Server or transport failures pass on the response's
 * errorMessage, or a fixed fallback text. Leaderboard parse errors become INVALID_RESPONSE through
 * the shared MakeHighscoresFromResponse, which can swap in a generated page when the
 * infiniteLeaderboards debug setting is on.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Drasania;
using Drasania.Net;

using GameCenterCredentials = Drasania.Net.GameCenterCredentials;

// using AchievementProgress = Drasania.P31.AchievementProgress; (no such class: unused)
// using ScoreProgress = Drasania.P31.ScoreProgress; (no such class: unused)

namespace Drasania.Net
{
    public class Client: Pollable
    {
        /// <summary>
        /// Carries every request and is pumped by Poll; it must be non-null before any of them is
        /// used.
        /// </summary>
        protected TNRequestHandler requestHandler;

        /// <summary>
        /// Leaves requestHandler null, so a subclass using this constructor has to assign it
        /// itself.
        /// </summary>
        protected Client() {}

        public Client(string game, string version, string platform, string protocolVersion)
        {
            requestHandler = new TNRequestHandler(game, version, platform, protocolVersion);
        }

        /// <summary>
        /// Sent as pageSize for paged requests, and also the number of entries
        /// CreateInfiniteLeaderboard generates.
        /// </summary>
        protected static readonly int leaderboardPageSize = 20;

        public void SendRequest(string servletPath,
                                IDictionary<string, object> parameters,
                                TNRequestHandler.TNResponseDelegate onFinished)
        {
            requestHandler.SendRequest(servletPath, parameters, onFinished);
        }

        /// <summary>
        /// Same as above but attaches one named binary payload to the request.
        /// </summary>
        public void SendRequest(string servletPath, 
                                IDictionary<string, object> parameters, 
                                TNRequestHandler.TNResponseDelegate onFinish,
                                string blobName,
                                byte[] blobData)
        {
            requestHandler.SendRequest(servletPath, parameters, onFinish, blobName, blobData);
        }
        
        /// <summary>
        /// Success needs both the success flag and a SUCCESS status. If "timeleft" cannot be read,
        /// the exception is logged and onSuccess still gets 0. Both callbacks are optional.
        /// </summary>
        public void GetBetaPermission(string task, Action<long> onSuccess = null, Action onFailed = null)
        {
            var parameters = new Dictionary<string, object>();
            parameters["task"] = task;
            requestHandler.SendRequest("getbetapermission", parameters, 
                (responseData, success, status) =>
                {
                    if (success && (status == ResponseStatus.SUCCESS))
                    {
                        if (onSuccess != null)
                        {
                            long timeLeft = 0;
                            try
                            {
                                timeLeft = responseData.GetRequiredValue<long>("timeleft");
                            }
                            catch(Exception e)
                            {
                                Debug.LogException(e);
                            }
                            onSuccess(timeLeft);
                        }
                    }
                    else
                    {
                        if (onFailed != null)
                        {
                            onFailed();
                        }
                    }
                });
        }

        /// <summary>
        /// Looks up a user by id; see GetUser for how the result and its failures are reported.
        /// </summary>
        public void GetUserWithId(string userId, 
                                  Action<UserData> onSuccess, 
                                  Action<ResponseStatus, string> onFailed=null)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["userId"] = userId;
            GetUser(parameters, onSuccess, onFailed);
        }
        
        public void GetUserWithUsername(string username,
                                        Action<UserData> onSuccess, 
                                        Action<ResponseStatus, string> onFailed=null)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["username"] = username;
            GetUser(parameters, onSuccess, onFailed);
        }

        /// <summary>
        /// Setters are internal, so instances are filled only from inside this assembly, as GetUser
        /// does.
        /// </summary>
        public class UserData
        {
            public string userId { get; internal set; }
            
            public string facebookId { get; internal set; }
            
            public string twitterId { get; internal set; }
            
            public string firstName { get; internal set; }
            
            public string lastName { get; internal set; }
            
            public string name { get; internal set; }
            
            public string username { get; internal set; }
            
            public string twitterHandle { get; internal set; }
            
            public string gender { get; internal set; }

            public long jamAttempts { get; internal set; }

            public long jamStarStreak { get; internal set; }

            public long jamLongestStarStreak { get; internal set; }

            public double jamWorldPlayerRanking { get; internal set; }

            public long level { get; internal set; }

            public long paragon { get; internal set; }

            public double experienceProgress { get; internal set; }
        }

        /// <summary>
        /// Reports failure in three ways: a failed request or non-SUCCESS status uses the server's
        /// errorMessage, a missing userId gives "No user found", and a parse exception gives its
        /// message. Missing optional fields default to null, missing counters to 0, and level to 1.
        /// onSuccess is called without a null check.
        /// </summary>
        private void GetUser(IDictionary<string,object> input,
                             Action<UserData> onSuccess, 
                             Action<ResponseStatus, string> onFailed=null)
        {
            requestHandler.SendRequest("getuser", input,
                                       delegate(IDictionary<string,object> responseData, bool success, ResponseStatus status) {
                if (!success || (status != ResponseStatus.SUCCESS)) {
                    if (onFailed != null) {
                        onFailed(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                } else {
                    try {
                        string userId = responseData.GetValue<string>("userId");
                        if (userId == null) {
                            if (onFailed != null) {
                                onFailed(status, "No user found");
                            }
                        } else {
                            UserData user = new UserData {
                                userId = userId,
                                facebookId = responseData.GetValue<string>("facebookId"),
                                twitterId = responseData.GetValue<string>("twitterId"),
                                firstName = responseData.GetValue<string>("firstName"),
                                lastName = responseData.GetValue<string>("lastName"),
                                name = responseData.GetValue<string>("name"),
                                username = responseData.GetRequiredValue<string>("username"),
                                twitterHandle = responseData.GetValue<string>("twitterHandle"),
                                gender = responseData.GetValue<string>("gender"),
                                jamAttempts = responseData.GetValue<long>("jamAttempts", 0),
                                jamStarStreak = responseData.GetValue<long>("jamStarStreak", 0),
                                jamLongestStarStreak = responseData.GetValue<long>("jamLongestStarStreak", 0),
                                jamWorldPlayerRanking = responseData.GetValue<double>("jamWorldPlayerRanking", 0),
                                level = responseData.GetValue<long>("level", 1),
                                paragon = responseData.GetValue<long>("paragon", 0),
                                experienceProgress = responseData.GetValue<double>("experienceProgress", 0)
                            };
                            // This call is inside the try, so an exception thrown by onSuccess is
                            // also logged and sent to onFailed.
                            onSuccess(user);
                        }
                    } catch (Exception ex) {
                        Debug.LogException(ex);
                        if (onFailed != null) {
                            // Here status is still SUCCESS, because the request itself succeeded
                            // and only reading its data failed.
                            onFailed(status, ex.Message);
                        }
                    }
                }
            }, null, null);
        }

        public delegate void FriendLeaderboardResponseDelegate(Leaderboard highscores);
        public delegate void PagedLeaderboardResponseDelegate(Leaderboard highscores);
        public delegate void RequestFailedDelegate(ResponseStatus status, string errorMessage);
        /// <summary>
        /// Empty id lists are turned into null. If all four end up null, onSuccess runs at once
        /// with an empty Leaderboard and no request is sent. For example, an empty facebookIds list
        /// with the other three null returns new Leaderboard(boardId) synchronously. onSuccess and
        /// onFail are both required.
        /// </summary>
        public void GetFriendLeaderboard(string boardId,
                                         IList<string> facebookIds,
                                         IList<string> twitterIds,
                                         IList<string> gameCenterIds,
                                         IList<string> googlePlayIds,
                                         FriendLeaderboardResponseDelegate onSuccess,
                                         RequestFailedDelegate onFail)
        {
            if (facebookIds != null && facebookIds.Count == 0) {
                facebookIds = null;
            }
            if (twitterIds != null && twitterIds.Count == 0) {
                twitterIds = null;
            }
            if (gameCenterIds != null && gameCenterIds.Count == 0) {
                gameCenterIds = null;
            }
            if (googlePlayIds != null && googlePlayIds.Count == 0) {
                googlePlayIds = null;
            }

            if (facebookIds == null && twitterIds == null && gameCenterIds == null && googlePlayIds == null) {
                // Saves time for the obvious case of no friends
                onSuccess(new Leaderboard(boardId));
                return;
            }

            IDictionary<string,object> parameters = new Dictionary<string,object>();
            parameters["boardId"] = boardId;
            // Null lists are still added as keys, so every request carries all four entries.
            parameters["facebookIds"] = facebookIds;
            parameters["twitterIds"] = twitterIds;
            parameters["gameCenterIds"] = gameCenterIds;
            parameters["googlePlayIds"] = googlePlayIds;
            requestHandler.SendRequest("getfriendleaderboard", parameters,
                                       delegate(IDictionary<string,object> responseData, bool success, ResponseStatus status) {
                // Only the success flag is checked here, not status, unlike GetUser and
                // GetBetaPermission.
                if (!success) {
                    onFail(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
                } else {
                    Leaderboard highscores = null;
                    try {
                        highscores = MakeHighscoresFromResponse(boardId, responseData, "highscores");
                    } catch (BadResponseException ex) {
                        Debug.LogException(ex);
                        onFail(ResponseStatus.INVALID_RESPONSE, ex.Message); 
                        return;
                    }
                    onSuccess(highscores);
                }
            }, null, null);
        }

        /// <summary>
        /// Fetches one page of leaderboardPageSize entries. Pass no cursor for the first page. Each
        /// page stores the server's nextPageCursor, or null if there is none, in
        /// Leaderboard.cursor, and passing that value back here requests the following page.
        /// </summary>
        public void GetLeaderboard(string boardId,
                                   PagedLeaderboardResponseDelegate onSuccess,
                                   RequestFailedDelegate onFail,
                                   string cursor=null)
        {
            var parameters = new Dictionary<string,object>();
            parameters["boardId"] = boardId;
            parameters["pageSize"] = leaderboardPageSize;
            if (cursor != null) {
                parameters["cursor"] = cursor;
            }
            requestHandler.SendRequest("getleaderboardpage", parameters,
                                       delegate(IDictionary<string,object> responseData, bool success, ResponseStatus status) {
                if (!success) {
                    onFail(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
                } else {
                    Leaderboard highscores = null;
                    try {
                        var nextPageCursor = responseData.GetValue<string>("nextPageCursor", null);
                        highscores = MakeHighscoresFromResponse(boardId, responseData, "highscores", nextPageCursor);
                    } catch (BadResponseException ex) {
                        Debug.LogException(ex);
                        onFail(ResponseStatus.INVALID_RESPONSE, ex.Message);
                        return;
                    }
                    onSuccess(highscores);
                }
            }, null, null);
        }

        /// <summary>
        /// Sends only boardId, with no paging parameters; the response is parsed the same way as
        /// the other leaderboards.
        /// </summary>
        public void GetFollowingLeaderboard(string boardId,
                                            PagedLeaderboardResponseDelegate onSuccess,
                                            RequestFailedDelegate onFail)
        {
            var parameters = new Dictionary<string,object>();
            parameters["boardId"] = boardId;
            requestHandler.SendRequest("getfollowingleaderboard", parameters,
                                       delegate(IDictionary<string,object> responseData, bool success, ResponseStatus status) {
                if (!success) {
                    onFail(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
                }
                else {
                    Leaderboard highscores = null;
                    try {
                        highscores = MakeHighscoresFromResponse(boardId, responseData, "highscores");
                    } catch (BadResponseException ex) {
                        Debug.LogException(ex);
                        onFail(ResponseStatus.INVALID_RESPONSE, ex.Message);
                        return;
                    }
                    onSuccess(highscores);
                }
            }, null, null);
        }

        public delegate void BlobResponseDelegate(byte[] blob);
        public delegate void BlobFailedResponseDelegate(string errorMessage);
        public void RequestBlob(string boardId, string userId, BlobResponseDelegate onSuccess, BlobFailedResponseDelegate onFail)
        {
            var parameters = new Dictionary<string,object>();
            parameters["boardId"] = boardId;
            parameters["userId"] = userId;
            requestHandler.SendJSONWWWRequest("gethighscoreblob", parameters,
                                             (www, success) =>
                                                            {
                                                                if (!success)
                                                                {
                                                                    onFail(www.error);
                                                                    return;
                                                                }
                                                                
                                                                onSuccess(www.bytes);
                                                            });
        }

        /// <summary>
        /// Same WWW pattern as RequestBlob: the level's raw bytes, or the transport error text.
        /// </summary>
        public void DownloadLevel(string levelId, 
                                  Action<byte[]> onSuccess, 
                                  Action<string> onFail)
        {
            var parameters = new Dictionary<string,object>();
            parameters["levelId"] = levelId;
            requestHandler.SendJSONWWWRequest("downloadlevel", parameters, 
                                              (www, success) =>    
                                              {
                                                  if(success)
                                                  {
                                                      onSuccess(www.bytes);
                                                  }
                                                  else
                                                  {
                                                      onFail(www.error);
                                                  }
                                              });
        }

        /// <summary>
        /// Every entry must have userId and score, while the other fields and the nullable
        /// secondaryScore are optional. Any exception becomes a BadResponseException whose message
        /// has the key appended, for example "...: key = highscores" when that key is missing.
        /// lastFetched is stamped after any debug substitution, so it is set on whichever page is
        /// returned.
        /// </summary>
        protected virtual Leaderboard MakeHighscoresFromResponse(string boardId, IDictionary<string,object> dictionary, string key, string cursor=null)
        {
            var highscores = new Leaderboard(boardId) {cursor = cursor};

            try
            {
                // A value that is not a list becomes null through `as`. The Count access then
                // throws, and the catch below turns that into a BadResponseException.
                IList<object> highscoreData = dictionary[key] as IList<object>;
                for(int i = 0; i < highscoreData.Count; i++)
                {
                    IDictionary<string, object> backendHighscore = highscoreData[i] as IDictionary<string, object>;
                    string userId = backendHighscore.GetRequiredValue<string>("userId");
                    highscores.AddScore(new Highscore(userId,
                                                      backendHighscore.GetValue<string>("facebookId"),
                                                      backendHighscore.GetValue<string>("twitterId"),
                                                      backendHighscore.GetValue<string>("twitterHandle"),
                                                      backendHighscore.GetValue<string>("name"),
                                                      backendHighscore.GetValue<string>("username"),
                                                      backendHighscore.GetRequiredValue<long>("score"),
                                                      backendHighscore.GetValue<long?>("secondaryScore")));
                }
            }
            catch (Exception e)
            {
                throw new BadResponseException(e.Message + ": key = " + key,
                                               key);
            }

            if (DebugSettings.instance.infiniteLeaderboards)
            {
                highscores = CreateInfiniteLeaderboard(highscores);
            }

            highscores.lastFetched = DateTime.UtcNow;

            return highscores;
        }

        /// <summary>
        /// Builds a fresh page from boardId and keeps adding synthetic scores until its Count
        /// reaches leaderboardPageSize. The names and ids are borrowed round-robin from the fetched
        /// page's sorted scores, or from the synthetic user itself when that page is empty.
        /// </summary>
        private Leaderboard CreateInfiniteLeaderboard(Leaderboard highscores)
        {
            Leaderboard leaderboardPage = new Leaderboard(highscores.boardId);
            
            // We iterate over the existing highscores to give some continuity
            // in the event of scrolling the leaderboard.
            IList<Highscore> positiveScores = highscores.GetSortedList();
            int posIndex = 0;
            
            while (leaderboardPage.Count < leaderboardPageSize)
            {
                // Post-increment: the id uses the old counter value and the score uses the new
                // one. With the counter at 0, this gives "InfiniteLeaderboardsUser0" with score
                // 1000001.
                string userId = "InfiniteLeaderboardsUser" + infiniteLeaderboardsUserId++;
                long score = 1000000 + infiniteLeaderboardsUserId;
                Highscore userData = null;
                if (positiveScores.Count > 0)
                {
                    userData = positiveScores[posIndex];
                    // Move on to next userData in a "round-robin" manner
                    posIndex = (posIndex + 1) % positiveScores.Count;
                }
                else
                {
                    userData = new Highscore(userId, null, null, null, userId, userId, score);
                }
                leaderboardPage.AddScore(new Highscore(userId, 
                                                       userData.facebookId, 
                                                       userData.twitterId, 
                                                       userData.twitterHandle, 
                                                       userData.name,
                                                       userData.username,
                                                       score));
            }

            return leaderboardPage;
        }

        /// <summary>
        /// Delegates to BestScoreGlobal, passing this client so its requests go through the same
        /// handler.
        /// </summary>
        public void GetBestScoreGlobal(string boardId, Action<BestScoreGlobal> onSuccess, Action<ResponseStatus, string> onFailed) {
            BestScoreGlobal.GetBestScoreGlobal(this, boardId, onSuccess, onFailed);
        }

        /// <summary>
        /// Must be called repeatedly, since no callback above runs without it. Subclasses that
        /// override it should still pump requestHandler.
        /// </summary>
        public virtual void Poll()
        {
            requestHandler.Poll();
        }

        /// <summary>
        /// Static, so it is shared by every Client and keeps growing across pages. This keeps
        /// synthetic user ids unique.
        /// </summary>
        private static long infiniteLeaderboardsUserId = 0;
    }
}
