/*
 * Makes the signed-in user follow their Facebook and Twitter friends on the game server through
 * "setfollowing" requests. Each request holds the not-yet-followed ids for both networks. Poll
 * drives the work. It pumps an in-flight request and retries 10 seconds after a failure. It also
 * starts a new pass while work remains or once a friend list has changed since the last pass. Ids
 * from successful requests go into followed sets that are saved as JSON at savePath and reloaded
 * in the constructor, so they are not resent. The friend managers also supply real names for
 * friends, and a network whose manager was never set is skipped.
 */
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Drasania.Net;

public class FollowManager : Pollable
{
	// Used to determine real names of friend users
	FacebookFriendManager facebookFriendManager;

	// Used to determine real names of friend users
	TwitterFriendManager twitterFriendManager;

	// True if the current user follows all of her facebook and twitter friends
	public bool allFollowingsCompleted {
		get;
		private set;
	}

	// True if last request to follow friends failed
	public bool lastRequestFailed {
		get;
		private set;
	}

	public User user;

	const float RetrySeconds = 10;
	AuthenticatedClient client;
	List<string> facebookBatch = new List<string>();
	HashSet<string> followedFacebookUsers = new HashSet<string>();
	List<string> twitterBatch = new List<string>();
	HashSet<string> followedTwitterUsers = new HashSet<string>();
	/// <summary>
	/// Time of the last request or the last pass that found nothing to send. DateTime.MinValue
	/// makes the first change check treat any friend list timestamp as newer.
	/// </summary>
	DateTime lastUpdateTime = DateTime.MinValue;
	string savePath;

	/// <summary>
	/// The cap applies per network, so one request carries at most 60 ids.
	/// </summary>
	const int MaxBatch = 30;

	public FollowManager(string savePath)
	{
		this.savePath = savePath;
		Load();
	}

	public void SetFacebookFriendManager(FacebookFriendManager manager)
	{
		facebookFriendManager = manager;
	}

	public void SetTwitterFriendManager(TwitterFriendManager manager)
	{
		twitterFriendManager = manager;
	}

	public void SetGameCenterFriendManager(DummyFriendManager manager)
	{
	}

	public bool IsFollowingFacebookUser(string facebookId)
	{
		// A user counts as followed if they were already sent to the server, or if the manager
		// currently lists them as a friend even though they have not been sent yet.
		return followedFacebookUsers.Contains(facebookId) ||
			(facebookFriendManager != null && facebookFriendManager.IsFriend(facebookId));
	}

	public bool IsFollowingTwitterUser(string twitterId)
	{
		return followedTwitterUsers.Contains(twitterId) ||
			(twitterFriendManager != null && twitterFriendManager.IsFriend(twitterId));
	}

	public string GetFacebookName(string facebookId)
	{
		return facebookFriendManager == null ? null : facebookFriendManager.GetFriendName(facebookId);
	}

	public string GetTwitterHandle(string twitterId)
	{
		return twitterFriendManager == null ? null : twitterFriendManager.GetFriendName(twitterId);
	}

	void UpdateFacebookFollowing()
	{
		facebookBatch.Clear();
		var friendIds = facebookFriendManager.GetFriendIds();
		if (friendIds == null) return;

		// Takes friends in list order, skips already-followed ones and stops at MaxBatch. Example:
		// with 100 friends and the first 20 already followed, the batch holds friends 21 to 50,
		// and the rest go in later passes.
		for (var i = 0; i < friendIds.Count && facebookBatch.Count < MaxBatch; i++) {
			var userId = friendIds[i];
			if (followedFacebookUsers.Contains(userId)) continue;
			facebookBatch.Add(userId);
		}
	}

	void UpdateTwitterFollowing()
	{
		twitterBatch.Clear();
		var friendIds = twitterFriendManager.GetFriendIds();
		if (friendIds == null) return;
		
		for (var i = 0; i < friendIds.Count && twitterBatch.Count < MaxBatch; i++) {
			var userId = friendIds[i];
			if (followedTwitterUsers.Contains(userId)) continue;
			twitterBatch.Add(userId);
		}
	}

	void SendBatch()
	{
		// The client stays non-null until the response callback runs. That blocks new passes in
		// both Poll and UpdateFollowingNow while a request is in flight.
		client = client ?? TurboNet.instance.InstantiateAuthenticatedClient(user);
		if (client == null) return;
		
		// The time is stamped before sending, so Poll's RetrySeconds delay counts from this
		// request.
		lastUpdateTime = DateTime.UtcNow;
		
		var hash = new Dictionary<string, object>(2);
		hash["facebookIds"] = facebookBatch;
		hash["twitterIds"] = twitterBatch;
		Debug.Log("Follow " + facebookBatch.Count + " Facebook and " + twitterBatch.Count + " Twitter friends.");

		client.SendRequest("setfollowing", hash, delegate (IDictionary<string, object> responseData, bool success, ResponseStatus status) {
			client = null;
			if (success) {
				try {
					// "processedUsers" must be present or the read throws and the response counts
					// as a failure. Its contents are not used: every id in both batches is marked
					// as followed.
					var follows = responseData.GetRequiredValue<List<object>>("processedUsers");
					for (int i = 0; i < facebookBatch.Count; i++) {
						followedFacebookUsers.Add(facebookBatch[i]);
					}
					for (int i = 0; i < twitterBatch.Count; i++) {
						followedTwitterUsers.Add(twitterBatch[i]);
					}
				}
				catch (Exception ex) {
					Debug.LogException(ex);
					Debug.LogError("Failed to read response from \"setfollowing\":\n" + JSON.Serialize(responseData));
					success = false;
				}

				if (success) {
					Save();
				}
			}

			// Both batches are cleared whatever the outcome. After a failure, the next pass
			// rebuilds them from the friend lists.
			lastRequestFailed = !success;
			twitterBatch.Clear();
			facebookBatch.Clear();
		});
	}

	public void Save()
	{
		try {
			var followedFacebook = followedFacebookUsers.ToList();
			var followedTwitter = followedTwitterUsers.ToList();

			var dict = new Dictionary<string, object>();
			dict["followed facebook users"] = followedFacebook;
			dict["followed twitter users"] = followedTwitter;

			// Creates the folder before writing. Any exception is only logged, and the in-memory
			// sets are left as they are.
			Directory.CreateDirectory(Path.GetDirectoryName(savePath));
			JSON.SaveToFile(savePath, dict);
		}
		catch (Exception ex) {
			Debug.LogError("Could not save FollowManager: " + ex);
		}
	}

	void Load()
	{
		try {
			// A missing file leaves both sets empty. Both keys are required. On a malformed file
			// the error is logged, and any ids added before the error stay in the sets.
			if (!File.Exists(savePath)) return;

			var dict = JSON.LoadFromFile(savePath);

			var followedFacebook = dict.GetRequiredValue<List<object>>("followed facebook users");
			var followedTwitter = dict.GetRequiredValue<List<object>>("followed twitter users");

			for (int i = 0; i < followedFacebook.Count; i++) {
				var userId = (string)followedFacebook[i];
				followedFacebookUsers.Add(userId);
			}

			for (int i = 0; i < followedTwitter.Count; i++) {
				var userId = (string)followedTwitter[i];
				followedTwitterUsers.Add(userId);
			} 
		}
		catch (Exception ex) {
			Debug.LogException(ex);
			Debug.LogError("Couldn't load follow manager from " + savePath);
		}
	}

	public void Poll()
	{
		// Checks run in priority order: an in-flight request, then the failure retry every
		// RetrySeconds, then unfinished work, then a changed friend list.
		if (client != null) {
			client.Poll();
		}
		else if (lastRequestFailed) {
			if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastUpdateTime, RetrySeconds)) {
				UpdateFollowingNow();
			}
		}
		else if (!allFollowingsCompleted) {
			UpdateFollowingNow();
		}
		else if (DidFriendListChange()) {
			UpdateFollowingNow();
		}
	}

	bool DidFriendListChange()
	{
		var now = DateTime.UtcNow;

		if (facebookFriendManager != null && facebookFriendManager.IsFriendListComplete()) {
			// A lastUpdateTime in the future, for example after the clock moved back, also forces
			// a new pass.
			if (facebookFriendManager.friendsLastUpdated > lastUpdateTime || lastUpdateTime > now) {
				return true;
			}
		}

		if (twitterFriendManager != null && !twitterFriendManager.IsUpdatingFriendList()) {
			if (twitterFriendManager.friendsLastUpdated > lastUpdateTime || lastUpdateTime > now) {
				return true;
			}
		}

		return false;
	}

	public void UpdateFollowingNow()
	{
		if (client != null) return;

		// A pass counts as done unless a friend list is still loading or a batch gets sent. A pass
		// that sends stays incomplete, so Poll runs another one after the response, until a pass
		// finds nothing left.
		allFollowingsCompleted = true;

		if (facebookFriendManager != null) {
			if (facebookFriendManager.IsFriendListComplete()) {
				UpdateFacebookFollowing();
			}
			else {
				allFollowingsCompleted = false;
			}
		}
		
		if (twitterFriendManager != null) {
			if (!twitterFriendManager.IsUpdatingFriendList()) {
				UpdateTwitterFollowing();
			}
			else {
				allFollowingsCompleted = false;
			}
		}

		if (facebookBatch.Any() || twitterBatch.Any()) {
			allFollowingsCompleted = false;
			SendBatch();
		}

		// Only a pass with nothing to send records the time that DidFriendListChange compares
		// against.
		if (allFollowingsCompleted) {
			this.lastUpdateTime = DateTime.UtcNow;
		}
	}

	public bool SetRealNameIfFriend(string facebookId, string twitterId, string twitterHandle, ref string realName)
	{
		string newRealName = null;
		bool isFriend = false;

		// The Facebook name wins, and Twitter is consulted only when Facebook gave no name. The
		// manager's Twitter handle takes precedence over the one passed in and gets an "@" prefix.
		if (facebookId != null && IsFollowingFacebookUser(facebookId)) {
			isFriend = true;
			newRealName = GetFacebookName(facebookId);
		}

		if (newRealName == null && twitterId != null && IsFollowingTwitterUser(twitterId)) {
			isFriend = true;
			twitterHandle = GetTwitterHandle(twitterId) ?? twitterHandle;
			if (twitterHandle != null) {
				newRealName = "@" + twitterHandle;
			}
		}

		// For a friend, realName keeps its old value when no new name was found. For a non-friend
		// it is set to null. Example: a Twitter friend with handle "abc" gets "@abc" and the
		// method returns true.
		realName = isFriend ? newRealName ?? realName : null;

		return isFriend;
	}
}
