using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;

namespace Drasania.Net
{
    /// <summary>
    /// Client with credentials of a previously logged in user.
    /// </summary>
    public class AuthenticatedClient : Client
    {
        /// <summary>
        /// Callback issued for successfully finished requests, which do not expect a response.
        /// </summary>
        public delegate void RequestSucceededDelegate();

        /// <summary>
        /// These are public fields and any of them may be null. GetFriendLeaderboard treats a null
        /// friend manager as having no friends, but followManager must be set (see
        /// MakeHighscoresFromResponse).
        /// </summary>
        public FacebookFriendManager facebookFriendManager;
        public TwitterFriendManager twitterFriendManager;
        public DummyFriendManager gameCenterFriendManager;
        public DummyFriendManager googlePlayFriendManager;
        public FollowManager followManager;

        public AuthenticatedClient(string game, string gameVersion, string platform, string protocolVersion, User user)
        {
            // The handler is built from the user's userId and password, while protocolVersion
            // comes from the caller.
            requestHandler = new TNRequestHandler(game, gameVersion, platform, protocolVersion, user.userId, user.password);
            this.user = user;
        }

        public User user { get; private set; }

        /// <summary>
        /// Deligate function for the setnotificationsettings API call. Sets the users notification settings.
        /// </summary>
        /// <param name="addDeviceToken">Token used to identify users device to specify which device should receive push notifications.</param>
        /// <param name="removeDeviceToken">Token of deleted device to specify which device should not receive push notifications.</param>
        /// <param name="settings">Array of notification types that the user wants to be reminded.</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void SetNotificationSettings(
            string addDeviceToken, string removeDeviceToken, string[] settings, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            // All three keys are always sent, even when a value is null.
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["addDeviceToken"] = addDeviceToken;
            data["removeDeviceToken"] = removeDeviceToken;
            data["settings"] = settings;

            requestHandler.SendRequest(
                "setnotificationsettings", data,
                delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (success)
                    {
                        onSuccess();
                    }
                    else
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                });
        }

        public class NotificationSettings
        {
            /// <summary>
            /// Members are sent by name (see SetNotificationFrequency), so renaming one changes the
            /// value the server receives.
            /// </summary>
            public enum Frequency
            {
                INSTANTLY,
                DAILY,
                NEVER
            }
            
            [OptionalField]
            public string[] settings;
            
            [OptionalField]
            public string[] deviceTokens;

            /// <summary>
            /// frequency is the only field here not marked [OptionalField].
            /// </summary>
            public Frequency frequency;
        }
        
        /// <summary>
        /// Deligate function for the getnotificationsettings API call. Used for getting notification settings.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void GetNotificationSettings(Action<NotificationSettings> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            var data = new Dictionary<string, object>();

            requestHandler.SendRequest(
                "getnotificationsettings", data,
                (responseData, success, status) =>
                {
                    if (success)
                    {
                        NotificationSettings settings;
                        
                        try
                        {
                            // A mapping failure goes to onFailed together with the status of the
                            // successful response, not a failure status.
                            settings = ObjectMapper.Map<NotificationSettings>(responseData);
                        }
                        catch (Exception e)
                        {
                            onFailed(status, e.Message);
                            return;
                        }
                        
                        onSuccess(settings);
                    }
                    else
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                });
        }
        
        /// <summary>
        /// Deligate function for the setnotificationfrequency API call. Used for setting notification frequency.
        /// </summary>
        /// <param name="frequency">Notification frequency. INSTANTLY, DAILY or NEVER.</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void SetNotificationFrequency(NotificationSettings.Frequency frequency, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            // For a value outside the defined members, such as a cast integer, Enum.GetName
            // returns null and null is sent.
            data["frequency"] = Enum.GetName(typeof(NotificationSettings.Frequency), frequency);

            requestHandler.SendRequest(
                "setnotificationfrequency", data,
                delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (success)
                    {
                        onSuccess();
                    }
                    else
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                });
        }
        
        /// <summary>
        /// Deligate function for the isfollowing API call. Used for checking if user is following other users.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, parameter Dictionary<string, bool> userIds.</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        /// <param name="userIds">users id in string form.</param>
        public void IsFollowing(Action<Dictionary<string, bool>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["userIds"] = userIds;

            requestHandler.SendRequest(
                "isfollowing", data,
                (responseData, success, status) =>
                {
                    if (!success)
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        try
                        {
                            // A missing "isFollowing" key gives an empty result rather than a
                            // failure. A value that is not a bool makes the cast throw and sends
                            // the call to onFailed.
                            var isFollowing = responseData.GetValue("isFollowing", (Dictionary<string, object>)null);
                            var boolList = new Dictionary<string, bool>();
                            if (isFollowing != null)
                            {
                                foreach (var key in isFollowing.Keys)
                                {
                                    boolList[key] = (bool)isFollowing[key];
                                }
                            }
                            // onSuccess is inside the try, so an exception it throws is caught and
                            // onFailed then runs after it.
                            onSuccess(boolList);
                        }
                        catch (Exception e)
                        {
                            // The status passed here is the one from a successful response.
                            onFailed(status, e.Message);
                        }
                    }
                });
        }
        
        /// <summary>
        /// Deligate function for the isfollowingme API call. Used for checking if users are following me.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, parameter Dictionary<string, bool> userIds.</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        /// <param name="userIds">users id in string form.</param>
        public void IsFollowingMe(Action<Dictionary<string, bool>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["userIds"] = userIds;

            requestHandler.SendRequest(
                "isfollowingme", data,
                (responseData, success, status) =>
                {
                    if (!success)
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        try
                        {
                            // Same rules as IsFollowing: a missing key gives an empty result, and
                            // a non-bool value ends in onFailed, including exceptions thrown by
                            // onSuccess.
                            var isFollowingMe = responseData.GetValue("isFollowingMe", (Dictionary<string, object>)null);
                            var boolList = new Dictionary<string, bool>();
                            if (isFollowingMe != null)
                            {
                                foreach (var key in isFollowingMe.Keys)
                                {
                                    boolList[key] = (bool)isFollowingMe[key];
                                }
                            }
                            onSuccess(boolList);
                        }
                        catch (Exception e)
                        {
                            onFailed(status, e.Message);
                        }
                    }
                });
        }
        
        /// <summary>
        /// Any of these ids stays null when the server omits it for that user. The setters are
        /// internal, so only this assembly fills them.
        /// </summary>
        public class ProcessedUser
        {
            public string userId { get; internal set; }
            public string facebookId { get; internal set; }
            public string twitterId { get; internal set; }
            public string gameCenterId { get; internal set; }
        }
        
        /// <summary>
        /// Deligate function for the setfollowing API call. Used for following other users.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, parameter List<ProcessedUsers> userIds.</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        /// <param name="userIds">users id in string form.</param>
        public void SetFollowing(Action<List<ProcessedUser>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["userIds"] = userIds;

            requestHandler.SendRequest(
                "setfollowing", data,
                (responseData, success, status) =>
                {
                    if (!success)
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        var list = new List<ProcessedUser>();
                        try
                        {
                            var processedUsers = responseData.GetValue("processedUsers", (List<object>)null);
                            if (processedUsers != null)
                            {
                                foreach (var pu in processedUsers)
                                {
                                    // Every element must be a Dictionary<string, object>. One that
                                    // is not makes the cast throw, and onFailed runs instead of a
                                    // partial list being returned.
                                    var puDictionary = (Dictionary<string, object>)pu;
                                    var processedUser = new ProcessedUser
                                        {
                                            userId = puDictionary.GetValue("userId", (string)null),
                                            facebookId = puDictionary.GetValue("facebookId", (string)null),
                                            twitterId = puDictionary.GetValue("twitterId", (string)null),
                                            gameCenterId = puDictionary.GetValue("gameCenterId", (string)null)
                                        };
                                    
                                    list.Add(processedUser);
                                }
                            }
                            onSuccess(list);
                        }
                        catch (Exception e)
                        {
                            onFailed(status, e.Message);
                        }
                    }
                });
        }
        
        /// <summary>
        /// Deligate function for the setunfollowed API call. Used for unfollowing another user.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailed">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        /// <param name="userId">user id in string form.</param>
        public void SetUnfollowed(string userId, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["userId"] = userId;

            requestHandler.SendRequest(
                "setunfollowed", data,
                (responseData, success, status) =>
                {
                    if (!success)
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        onSuccess();
                    }
                });
        }

        /// <summary>
        /// Deligate function for the setuserdata API call. Sets global shared user data, user can have 8 slot and each can hold 512 bytes of data. When user does not have an empty slot, it will replace one of the non-recently played slots.
        /// </summary>
        /// <param name="data">The data to be saved. Each entry should be 512 bytes and a shared user can only have 8 entries.</param>
        /// <param name="isPublic">Dictionary of keys and isPublic boolean. Determines if key can be listed by other users.</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFail">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void SetUserData(Dictionary<string, string> data, Dictionary<string, bool> isPublic, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFail)
        {
            // data and isPublic are sent as given, and the slot and size limits described above
            // are not checked here.
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["data"] = data;
            input["isPublic"] = isPublic;

            requestHandler.SendRequest(
                "setuserdata", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        onSuccess();
                    }
                });
        }
        
        public delegate void UserDataResponseDelegate(Dictionary<string, string> data);

        /// <summary>
        /// Each synchronizable is stored as a JSON string under its identifier. With duplicate
        /// identifiers the last one wins. With none at all, empty dictionaries are still sent.
        /// </summary>
        public void SetUserData(RequestSucceededDelegate onSuccess, RequestFailedDelegate onFail, params Synchronizable[] synchronizables)
        {
            var data = new Dictionary<string, string>();
            var isPublic = new Dictionary<string, bool>();
            
            foreach (var s in synchronizables)
            {
                data[s.identifier] = JSON.Serialize(s.AsDictionary());
                isPublic[s.identifier] = s.isPublic;
            }
            
            SetUserData(data, isPublic, onSuccess, onFail);
        }

        public void GetUserData(Action<Synchronizable[]> onSuccess, Action<ResponseStatus, string> onFail, params Synchronizable[] synchronizables)
        {
            // Passes a null userId, which is still sent under "userId".
            GetUserData(null, onSuccess, onFail, synchronizables);
        }
        
        public void GetUserData(string userId, Action<Synchronizable[]> onSuccess, Action<ResponseStatus, string> onFail, params Synchronizable[] synchronizables)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            // Only the identifiers are sent, and values are matched back by the same identifiers.
            data["keys"] = synchronizables.Select(s => s.identifier).ToList();
            data["userId"] = userId;

            requestHandler.SendRequest(
                "getuserdata", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        try
                        {
                            // Any exception here, such as from reading "data" or a value that
                            // cannot be read as a string, stops the loop and is only logged.
                            // onSuccess still follows, so the remaining synchronizables keep their
                            // previous state.
                            IDictionary<string, object> result = responseData.GetRequiredValue<IDictionary<string, object>>("data");
                            foreach(var s in synchronizables)
                            {
                                // Keys the server did not return leave the matching synchronizable
                                // untouched.
                                if(result.ContainsKey(s.identifier))
                                {
                                    var val = result.GetRequiredValue<string>(s.identifier);
                                    // A value that fails to parse is logged and skipped, and the
                                    // remaining synchronizables are still read.
                                    try
                                    {
                                        s.FromDictionary(JSON.DeserializeString(val));
                                    }
                                    catch(Exception e)
                                    {
                                        UnityEngine.Debug.LogError("Failed to read synchronizable " + s.identifier + " from JSON:\n" + val);
                                        UnityEngine.Debug.LogException(e);
                                    }
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            UnityEngine.Debug.LogException(e);
                        }
                        
                        // This is called for every successful response, even if nothing was
                        // applied, so callers cannot tell from it which synchronizables were
                        // loaded.
                        onSuccess(synchronizables);
                    }
                });
        }

        public void GetUserData(List<string> keys, UserDataResponseDelegate onSuccess, RequestFailedDelegate onFail)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["keys"] = keys;

            requestHandler.SendRequest(
                "getuserdata", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        var result = new Dictionary<string, string>();
                        try
                        {
                            // If "data" is missing, the indexer throws. If its value is not
                            // exactly Dictionary<string, object>, "as" gives null. Either way
                            // onSuccess receives an empty result.
                            var dataDict = responseData["data"] as Dictionary<string, object> ;
                            if (dataDict != null)
                            {
                                foreach (var pair in dataDict)
                                {
                                    // Null values become empty strings, and other values are
                                    // converted with ToString.
                                    result.Add(pair.Key, (pair.Value ?? string.Empty).ToString());
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogException(e);
                        }
                        
                        // This runs even when reading the data failed, so an empty result can mean
                        // either no data or an unreadable response.
                        onSuccess(result);
                    }
                });
        }
        
        /// <summary>
        /// Deligate function for the updateuser API call. Sets users login user.
        /// </summary>
        /// <param name="username">Username to be displayed in leaderboards, Rivals, etc.</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFail">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void UpdateUser(string username, Action onSuccess, Action<ResponseStatus, string> onFail)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["username"] = username;

            requestHandler.SendRequest(
                "updateuser", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        onSuccess();
                    }
                });
        }
        
        /// <summary>
        /// Gets users friend leaderboard scores without any filtering.
        /// </summary>
        /// <param name="boardId">Identifier of the leaderboard to get the scores from. *</param>
        /// <param name="onSuccess">Success delegate (void return type, parameter Leaderboard board loaded from server).</param>
        /// <param name="onFail">Failure delegate (void return type, enum ResponseStatus parameter which contains the error code and a string parameter which contains more detailed description).</param>
        public void GetFriendLeaderboard(string boardId, FriendLeaderboardResponseDelegate onSuccess, RequestFailedDelegate onFail)
        {            
            // A manager that is null or returns null gives an empty list. The user's own ids are
            // then added straight into the lists the managers returned, not into copies, and with
            // no duplicate check.
            IList<string> fbIds = facebookFriendManager != null ? facebookFriendManager.GetFriendIds() : null;
            IList<string> twIds = twitterFriendManager != null ? twitterFriendManager.GetFriendIds() : null;
            IList<string> gcIds = gameCenterFriendManager != null ? gameCenterFriendManager.GetFriendIds() : null;
            IList<string> gpIds = googlePlayFriendManager != null ? googlePlayFriendManager.GetFriendIds() : null;
            
            if (fbIds == null) fbIds = new List<string>();
            if (twIds == null) twIds = new List<string>();
            if (gcIds == null) gcIds = new List<string>();
            if (gpIds == null) gpIds = new List<string>();
			
			if (user.IsLoggedIn<FacebookCredentials>())
			{
				fbIds.Add(user.GetCredentials<FacebookCredentials>().facebookId);
			}
			
			if (user.IsLoggedIn<TwitterCredentials>())
			{
				twIds.Add(user.GetCredentials<TwitterCredentials>().twitterId);
			}
			
			if (user.IsLoggedIn<GameCenterCredentials>())
			{
				gcIds.Add(user.GetCredentials<GameCenterCredentials>().playerId);
			}
			
			if (user.IsLoggedIn<GooglePlayCredentials>())
			{
				gpIds.Add(user.GetCredentials<GooglePlayCredentials>().playerId);
			}

            GetFriendLeaderboard(boardId, fbIds, twIds, gcIds, gpIds, onSuccess, onFail);
        }

        /// <summary>
        /// Sets highscore for the game or for target leaderboards.
        /// </summary>
        /// <param name="boardIds">Board identifiers that the provided data should be associated with. *</param>
        /// <param name="boardNames">Names of the board identifiers that the provided data should be associated with. *</param>
        /// <param name="score">The players new score. *</param>
        /// <param name="secondaryScore">An optional secondary score value, used to determine sort order in case two highscores have the same primary score. *</param>
        /// <param name="passedUserIds">An optional list of userIds or opponentIds that have been passed because of this new highscore. *</param>
        /// <param name="playedUserIds">An optional list of userIds or opponentIds that have played the game after this new highscore. *</param>
        /// <param name="properties">An optional dictionary of string key-value pairs that can be used to define behaviour of highscore submission.</param>
        /// <param name="blobData">An optional blob data attached to the highscore. Maximum size for this data is 1MB.</param>
        /// <param name="uuid">A UUID that should be used to identify this highscore for later reference. *</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFail">Failure delegate (void return type, ResponseStatus enum status code as the first parameter, string as the second parameter is error message).</param>
        public void SetHighscore(
            IList<string> boardIds, IList<string> boardNames, long score, long? secondaryScore, IList<string> passedUserIds, IList<string> playedUserIds,
            Dictionary<string, string> properties, byte[] blobData, string uuid, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFail,
            RequestSucceededDelegate onInvalidated = null)
        {
            // An empty passedUserIds is treated like null, so its key is left out. An empty
            // playedUserIds is still sent.
            if (passedUserIds != null && passedUserIds.Count == 0)
            {
                passedUserIds = null;
            }

            IDictionary<string, object> input = new Dictionary<string, object>();
            // The key names are singular ("boardId", "boardName", "playedUserId") even though they
            // carry lists.
            input["boardId"] = boardIds;
            input["boardName"] = boardNames;
            input["score"] = score;
			if (secondaryScore != null)
			{
				input["secondaryScore"] = secondaryScore;
			}
            if (passedUserIds != null)
            {
                input["passedUserIds"] = passedUserIds;
            }
            if (playedUserIds != null)
            {
                input["playedUserId"] = playedUserIds;
            }
            if (properties != null)
            {
                input["properties"] = properties;
            }
            // The same input dictionary is reused for the blob upload, where only "uploaded" flips
            // to true, so both requests carry the same fields.
            input["uploaded"] = false;
            input["UUID"] = uuid;

            // Tells the server whether a blob follows. When blobData is null, the call finishes
            // after the first request.
            bool blobless = blobData == null;
            input["blobless"] = blobless;

            requestHandler.SendRequest(
                "sethighscore", input, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
                {
                    if (!success)
                    {
                        onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        // An invalidated highscore ends the call here, and any blob is never
                        // uploaded. onSuccess stands in when no onInvalidated was given.
                        bool invalid = responseData.GetRequiredValue<bool>("invalid");
                        if (invalid)
                        {
                            UnityEngine.Debug.LogWarning("This highscore has been invalidated, probably deleted by server admins. BoardIds=" + boardIds);
                            if (onInvalidated != null)
                                onInvalidated();
                            else
                                onSuccess();
                            return;
                        }

                        if (blobless)
                        {
                            onSuccess();
                            return;
                        }

                        string uploadURL = responseData.GetValue("uploadUrl", (string)null);
                        // When the server returns no upload URL, onSuccess still runs, so success
                        // does not guarantee that the blob was sent.
                        if (!String.IsNullOrEmpty(uploadURL))
                        {
                            uploadURL = HTTPRequestHandler.FixDevServerURL(uploadURL);

                            input["uploaded"] = true;
                            // The second request targets the full URL from the server rather than
                            // a servlet name, with blobData attached under "blob".
                            requestHandler.SendRequest(
                                uploadURL, input, (IDictionary<string, object> responseData2, bool success2, ResponseStatus status2) =>
                                {
                                    if (!success2)
                                    {
                                        onFail(status2, responseData2.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                                    }
                                    else
                                    {
                                        onSuccess();
                                    }
                                }, "blob", blobData);
                        }
                        else
                        {
                            onSuccess();
                        }
                    }
                });
        }

        /// <summary>
        /// Uploads an avatar for the current authenticated user.
        /// </summary>
        /// <param name="blobData">The blob data to upload for the avatar.</param>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailure">Failure delegate (void return type, ResponseStatus enum status code as the first parameter, string as the second parameter is error message).</param>
        public void UploadAvatar(byte[] blobData, Action onSuccess, Action<ResponseStatus, string> onFailure)
        {
			// The first request carries no fields. The blob is sent only in the second request, to
			// the returned uploadUrl.
			IDictionary<string, object> input = new Dictionary<string, object>();
			
            requestHandler.SendRequest(
                "uploaduseravatar", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFailure(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        string uploadURL = responseData.GetValue("uploadUrl", (string)null);
                        // Without an upload URL, neither onSuccess nor onFailure is ever called.
                        if (!String.IsNullOrEmpty(uploadURL))
                        {
                            uploadURL = HTTPRequestHandler.FixDevServerURL(uploadURL);

                            input["uploaded"] = true;
                            requestHandler.SendRequest(
                                uploadURL, input, (IDictionary<string, object> responseData2, bool success2, ResponseStatus status2) =>
                                {
                                    if (!success2)
                                    {
                                        onFailure(status2, responseData2.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                                    }
                                    else
                                    {
                                        onSuccess();
                                    }
                                }, "blob", blobData);
                        }
                    }
                });
        }

        /// <summary>
        /// Clears the current authenticated user's avatar.
        /// </summary>
        /// <param name="onSuccess">Success delegate (void return type, no parameters).</param>
        /// <param name="onFailure">Failure delegate (void return type, ResponseStatus enum status code as the first parameter, string as the second parameter is error message).</param>
        public void ClearAvatar(Action onSuccess, Action<ResponseStatus, string> onFailure)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            // Shares the servlet with UploadAvatar but sends no blob, so the call ends after this
            // one request.
            input["clearAvatar"] = true;
            requestHandler.SendRequest(
                "uploaduseravatar", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
                {
                    if (!success)
                    {
                        onFailure(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        onSuccess();
                    }
                });
        }

        public static string FixDevServerURL(string url)
        {
            if (url.Contains(".local") || url.Contains("localhost") || url.Contains(":8888"))
            {
                var slashCount = 0;
                for(var i = 0; i < url.Length; i++)
                {
                    if (url[i] == '/') slashCount++;
                    if (slashCount == 3)
                        return TNRequestHandler.turbonetUrl + url.Substring(i);
                }
            }

            return url;
        }
        
        /// <summary>
        /// followManager must be set before any leaderboard response reaches this method, because
        /// it is dereferenced for every entry.
        /// </summary>
        protected override Leaderboard MakeHighscoresFromResponse(string boardId, IDictionary<string, object> dictionary, string key, string cursor = null)
        {
            var hs = base.MakeHighscoresFromResponse(boardId, dictionary, key, cursor);
            foreach (var h in hs)
            {
                // h.name is passed by ref, so name must stay a field; as a property this would not
                // compile.
                h.isFriend = followManager.SetRealNameIfFriend(h.facebookId, h.twitterId, h.twitterHandle, ref h.name);
                    
                // This runs after the friend lookup, so the user's own entry always ends up named
                // user.name (or "You" when that is null) and is never marked as a friend.
                if (h.userId == user.userId)
                {
                    h.name = user.name ?? "You";
                    h.isFriend = false;
                }
            }
            return hs;
        }

        public IList<Rival> GetRivals(string boardId, int limit, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            return Rival.GetRivals(this, boardId, limit, onSuccess, onFailed);
        }
    }
}
