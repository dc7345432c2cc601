/*
 * Keeps a map from Facebook id to name for friends who have the app installed, rebuilt by paging
 * through the friends Graph endpoint. An update fills friendsUnderConstruction page by page and
 * swaps it into friendsIdToName when an empty page arrives, then fires the success callbacks;
 * failures fire the failure callbacks instead. Nothing advances unless Poll is called: it polls
 * the Graph handler, sends an overdue page request again and starts a new update once the list is
 * stale. Save and Load store the finished map as JSON.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Drasania.Net {

    public class FacebookFriendManager : Pollable {

        public delegate void FacebookFriendsUpdatedDelegate(FacebookFriendManager theFriendManager, bool friendsChanged);
        public delegate void FacebookFriendsUpdateFailedDelegate(FacebookFriendManager theFriendManager);
        public delegate void InvalidAccessTokenListener(FacebookCredentials credentials);

        public User user;
        private FBGraphRequestHandler fbRequestHandler;

        /// <summary>
        /// Set only when a full update finishes; a loaded list, or one still being built for the
        /// first time, leaves it false.
        /// </summary>
        private bool isFriendListComplete;

        /// <summary>
        /// The list readers see; during a first update it is the same object as
        /// friendsUnderConstruction, so partial pages are already visible.
        /// </summary>
        private IDictionary<string, string> friendsIdToName;
        /// <summary>
        /// Non-null exactly while an update is in progress.
        /// </summary>
        private IDictionary<string, string> friendsUnderConstruction;
        /// <summary>
        /// Offset of the page currently being requested; grows by responseLimit for each non-empty
        /// page.
        /// </summary>
        private int currentOffset;

        private static readonly int responseLimit = 50;
        /// <summary>
        /// retryCount counts sends for the current page and resets on each successful reply; past
        /// this limit the update aborts, so a page gets at most 21 sends.
        /// </summary>
        private static readonly int requestMaxRetries = 20;
        private int retryCount;
        /// <summary>
        /// Passed to TimeUtil.IsUpToDate in Poll to decide whether the last page request is still
        /// being waited on.
        /// </summary>
        public static readonly int pageRequestTimeout = 20;
        /// <summary>
        /// Set on every page send; Poll measures the outstanding request against it.
        /// </summary>
        public DateTime requestLastSent { private get; set; }

        public FacebookFriendsUpdatedDelegate facebookFriendsUpdatedDelegate;
        public FacebookFriendsUpdateFailedDelegate facebookFriendsUpdateFailedDelegate;

        /// <summary>
        /// Called when a page fails with an invalid access token, after the update has been
        /// aborted.
        /// </summary>
        public InvalidAccessTokenListener invalidAccessTokenListener;

        // How old may the friend list be before it's updated when asked for. Should reflect how often it's used. By default 15 minutes.
        public static readonly double listGoesStaleAfter = 900;
        public DateTime friendsLastUpdated { get; set; }

        public FacebookFriendManager(User user, InvalidAccessTokenListener invalidAccessTokenListener = null) {
            this.user = user;
            this.invalidAccessTokenListener = invalidAccessTokenListener;
            // Force an update when creating.
            this.friendsLastUpdated = DateTime.UtcNow.AddYears(-1);
        }

        public int Count {
            get {
                if (this.friendsIdToName != null) {
                    return this.friendsIdToName.Count;
                }
                return 0;
            }
        }

        public string GetFriendName(string facebookId) {
            if (friendsIdToName != null && this.friendsIdToName.ContainsKey(facebookId)) {
                return this.friendsIdToName[facebookId];
            }

            return null;
        }

        public bool IsFriend(string facebookId) {
            return this.friendsIdToName != null && this.friendsIdToName.ContainsKey(facebookId);
        }

        public IList<string> GetFriendIds() {
            if (this.friendsIdToName != null) {
                // Returns a new list of the keys, so callers can change it freely; null when no
                // list exists yet.
                return new List<string>(this.friendsIdToName.Keys);
            }

            return null;
        }

        public bool IsFriendListUpdating() {
            return this.friendsUnderConstruction != null;
        }

        public bool IsFriendListComplete() {
            return this.isFriendListComplete;
        }

        public double GetListAgeSeconds() {
            double ageSeconds = DateTime.UtcNow.Subtract(this.friendsLastUpdated).TotalSeconds;
            // A zero or negative age, as after a clock set back, is reported as maximal, so the
            // list counts as stale.
            return ageSeconds <= 0 ? double.MaxValue : ageSeconds;
        }

        public void StartUpdateFacebookFriends() {
            StartUpdateFacebookFriends(null, null);
        }

        public void StartUpdateFacebookFriends(FacebookFriendsUpdatedDelegate onSuccess, FacebookFriendsUpdateFailedDelegate onFail) {
            // Callbacks are added before the early returns, so a caller arriving during an update
            // in progress is notified by that update's outcome.
            this.facebookFriendsUpdatedDelegate += onSuccess;
            this.facebookFriendsUpdateFailedDelegate += onFail;

            if (this.IsFriendListUpdating()) {
                return;
            }

            if (!this.user.IsLoggedIn<FacebookCredentials>()) {
                // Not logged in with Facebook.
                return;
            }

            this.fbRequestHandler = new FBGraphRequestHandler(this.user.GetCredentials<FacebookCredentials>().accessToken);
            this.friendsUnderConstruction = new Dictionary<string, string>();
            // Only the first update shares one dictionary; later updates keep the old list
            // readable until the new one is complete.
            if (this.friendsIdToName == null) {
                this.friendsIdToName = this.friendsUnderConstruction;
            }
            this.retryCount = 0;
            this.currentOffset = 0;

            this.UpdateFacebookFriends(this.currentOffset);
        }

        private void UpdateFacebookFriends(int offset) {
            // Returns quietly when the user has no Facebook login; friendsUnderConstruction stays
            // set, so Poll keeps calling back here.
            if (!this.user.IsLoggedIn<FacebookCredentials>()) {
                return;
            }

            if (this.retryCount > requestMaxRetries) {
                Debug.LogError("Retried too many times, aborting Facebook Friends Update. It will start from scratch soon.");
                Abort();
                return;
            }

            // The token is read again for each request, so newer credentials on the user are
            // picked up.
            this.fbRequestHandler.accessToken = this.user.GetCredentials<FacebookCredentials>().accessToken;

            FBGraphRequestHandler.FBResponseDelegate fbDelegate = delegate(IDictionary<string, object> responseData, bool success, bool validAccessToken) {
                // offset is captured for each request, while the handler advances from
                // currentOffset.
                HandleFacebookFriendsResponse(responseData, success, validAccessToken, offset);
            };

            this.fbRequestHandler.SendRequest("me/friends?fields=id,name,installed&limit=" + responseLimit + "&offset=" + offset, fbDelegate);
            this.requestLastSent = DateTime.UtcNow;
            // Counted after sending, so a reply resets it and each timeout resend raises it again.
            this.retryCount++;

        }


        private void HandleFacebookFriendsResponse(IDictionary<string, object> responseData, bool success, bool validAccessToken, int offset) {
            if (!success) {
                // With a valid token, the failure callbacks fire but the update state is kept, so
                // Poll sends the same page again after the timeout; an invalid token aborts and
                // calls the listener.
                if (validAccessToken) {
                    // Try again, do not abort.
                    Debug.LogWarning("Could not receive Facebook friends, will retry soon: " + responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    NotifyFailure();
                } else {
                    Debug.LogWarning("Could not receive Facebook friends due to invalid access token, aborting.");
                    Abort();
                    if (invalidAccessTokenListener != null) {
                        invalidAccessTokenListener.Invoke(user.GetCredentials<FacebookCredentials>());
                    }
                }
                return;
            }

            // A reply arrived, so the next page starts with a fresh retry budget.
            this.retryCount = 0;

            try {
                IList<object> dataArray = responseData.GetValue<IList<object>>("data", null);

                bool dataArrayIsEmptyOrUndefined = dataArray == null || dataArray.Count == 0;

                // 'Data' is a list of all friends, i.e., those who are using the game and those who aren't.
                if (!dataArrayIsEmptyOrUndefined) {
                    // Loop through this time round, get whatever we have into friendsUnderConstruction.
                    // On next update friendsLoaded will contain some more information, combine both.
                    foreach (IDictionary<string, object> friend in dataArray) {
                        // Only friends flagged installed are kept, and entries without id or name
                        // are skipped; an entry that is not a dictionary throws and aborts the
                        // update through the catch.
                        if (friend.GetValue("installed", false)) {
                            if (!friend.ContainsKey("id") || !friend.ContainsKey("name")) {
                                continue;
                            }

                            this.friendsUnderConstruction[friend["id"] as string] = friend["name"] as string;
                        }
                    }

                    // Any non-empty page moves on, even one with no installed friends; for
                    // example, 120 friends give requests at offsets 0, 50 and 100, and then 150,
                    // whose empty reply finishes the update.
                    this.currentOffset += responseLimit;
                    this.UpdateFacebookFriends(this.currentOffset);
                    return;
                }

                bool friendsChanged = false;
                // The same object means this was the first update, which always counts as changed;
                // otherwise a different count, a missing id or a renamed friend marks a change.
                if (this.friendsIdToName == this.friendsUnderConstruction) {
                    friendsChanged = true;
                } else if (this.friendsIdToName.Count != this.friendsUnderConstruction.Count) {
                    friendsChanged = true;
                } else {
                    foreach (KeyValuePair<string, string> entry in this.friendsUnderConstruction) {
                        string oldName;
                        if (!this.friendsIdToName.TryGetValue(entry.Key, out oldName) || entry.Value != oldName) {
                            friendsChanged = true;
                            break;
                        }
                    }
                }

                // Done with all the information - fix it all in a nice and proper way.
                this.friendsIdToName = this.friendsUnderConstruction;
                // Restarts the staleness clock; Poll starts the next update once the list is older
                // than listGoesStaleAfter seconds.
                this.friendsLastUpdated = DateTime.UtcNow;
                this.friendsUnderConstruction = null;
                this.fbRequestHandler = null;
                isFriendListComplete = true;

                Debug.Log("Updated Facebook friend list");
                GamePrefs.numFacebookFriends = this.friendsIdToName.Count;

                // Success also drops the failure callbacks, so a caller receives at most one of
                // the two notifications per update.
                facebookFriendsUpdateFailedDelegate = null;

                if (facebookFriendsUpdatedDelegate != null) {
                    FacebookFriendsUpdatedDelegate doneNowDoThis = facebookFriendsUpdatedDelegate;
                    // Cleared before invoking so the callback can register again for the next
                    // update.
                    facebookFriendsUpdatedDelegate = null;
                    doneNowDoThis(this, friendsChanged);
                }
            } catch (Exception e) {
                Debug.LogError("Something went wrong when getting facebook friends (cannot recover):");
                Debug.LogException(e);
                Abort();
                return;
            }
        }

        /// <summary>
        /// friendsIdToName is kept, so the last complete list stays readable; during a first update
        /// that is the partial list built so far.
        /// </summary>
        public void Abort() {
            // We're getting ignored, forget everything!
            this.friendsUnderConstruction = null;
            this.fbRequestHandler = null;
            facebookFriendsUpdatedDelegate = null;

            NotifyFailure();
        }

        private void NotifyFailure() {
            // Pending success callbacks are dropped, so a caller told of failure is not also told
            // of a later success.
            facebookFriendsUpdatedDelegate = null;

            if (facebookFriendsUpdateFailedDelegate != null) {
                FacebookFriendsUpdateFailedDelegate doneNowDoThis = facebookFriendsUpdateFailedDelegate;
                facebookFriendsUpdateFailedDelegate = null;
                doneNowDoThis(this);
            }
        }

        public void Poll() {
            if (this.fbRequestHandler != null) {
                fbRequestHandler.Poll();
            }

            DateTime now = DateTime.UtcNow;
            // While this is false and an update is in progress, the current page is sent again,
            // with retryCount limiting how often.
            bool isWaitingForRequest = TimeUtil.IsUpToDate(now, this.requestLastSent, pageRequestTimeout);

            if (this.IsFriendListUpdating()) {
                if (!isWaitingForRequest) {
                    this.UpdateFacebookFriends(this.currentOffset);
                }
            }

            // A stale list is refreshed only when no request is outstanding; a newly constructed
            // manager, dated a year back, counts as stale at once.
            if (!this.IsFriendListUpdating() && this.GetListAgeSeconds() > listGoesStaleAfter) {
                if (!isWaitingForRequest) {
                    this.StartUpdateFacebookFriends();
                    return;
                }
            }
        }


        public void Save(string filepath) {
            try {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["friends"] = friendsIdToName;

                // Creates the parent directory first; any failure is only logged.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filepath));
                JSON.SaveToFile(filepath, dict);
            }
            catch (Exception e) {
                Debug.LogError("Could not save FacebookFriendManager: " + e);
            }
        }

        public static FacebookFriendManager Load(string filepath, User user) {
            string saveText = null;

            try {
                // A missing file returns null without a log entry; unreadable JSON or a non-string
                // name also returns null but logs the file text.
                if (!System.IO.File.Exists(filepath)) {
                    return null;
                }

                saveText = System.IO.File.ReadAllText(filepath);
                Dictionary<string, object> dict = JSON.DeserializeString(saveText);

                Dictionary<string, object> friends = dict.GetRequiredValue<Dictionary<string, object>>("friends");
                // The constructor dates the list a year back, so a loaded list counts as stale and
                // Poll refreshes it; isFriendListComplete stays false.
                FacebookFriendManager fbFriendManager = new FacebookFriendManager(user);
                fbFriendManager.friendsIdToName = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> entry in friends) {
                    fbFriendManager.friendsIdToName.Add(entry.Key, (string)entry.Value);
                }
                return fbFriendManager;
            }
            catch (Exception e) {
                Debug.LogError("Could not load FacebookFriendManager:\n" + saveText + "\nException: " + e);
                return null;
            }
        }

        public void LogFriends() {
            IList<string> friendIds = this.GetFriendIds();
            if (friendIds == null) {
                Debug.Log("Facebook friend manager has no friend list.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Facebook friends: " + friendIds.Count + "\n");
            for (int i = 0; i < friendIds.Count; i++) {
                sb.Append(this.GetFriendName(friendIds[i]));
                sb.Append(" (" + friendIds[i] + ")\n");
            }

            Debug.Log(sb);
        }

    }
}
