/*
 * Downloads the users the given user follows from "getfollowing", 50 per page, following a cursor.
 * The pages build up a fresh list, and that list replaces followedUsers only after the last page
 * arrives. Refresh starts a run, and Poll must be called regularly to pump the client and fire
 * scheduled retries. Network errors are retried up to two times, 3 seconds apart. Any other
 * failure aborts the run, keeps the previous list and sets didFail. Each profile's display name is
 * resolved through FollowManager.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	public class Followings
	{
		const float retrySeconds = 3;
		const int pageSize = 50;
		const int maxRetries = 2;

		public User user;
		AuthenticatedClient client;
		/// <summary>
		/// Collects the pages of the current refresh; it is null when no refresh is running or
		/// after an abort.
		/// </summary>
		List<Profile> newFollowedUsers;
		public List<Profile> followedUsers = new List<Profile>();
		FollowManager followManager;

		bool retryRequest;
		DateTime lastRetry = DateTime.MinValue;
		int retries;
		string nextPageCursor;
		
		public Followings(User user, FollowManager followManager, string filepath)
		{
			this.user = user;
			this.followManager = followManager;
			this.isRefreshing = false;
			this.isLoaded = false;
		}

		public bool isLoaded {
			get;
			private set;
		}

		public bool isRefreshing {
			get;
			private set;
		}

		public bool didFail {
			get;
			private set;
		}

		public Profile GetUser(string userId)
		{
			// Linear search by id over the last complete list; returns null when the id is not
			// found.
			for (var i = 0; i < followedUsers.Count; i++) {
				if (followedUsers[i].userId == userId) {
					return followedUsers[i];
				}
			}

			return null;
		}

		public void Refresh()
		{
			// Calls are ignored while a refresh runs, so only one accumulator and one request
			// chain exist at a time.
			if (isRefreshing) return;

			newFollowedUsers = new List<Profile>();
			client = TurboNet.instance.InstantiateAuthenticatedClient(user);
			RequestNextPage(null);

			isRefreshing = true;
			didFail = false;
			retries = 0;
		}

		public void Poll()
		{
			if (client != null) {
				// Resends the page whose cursor was requested last, once retrySeconds have passed
				// since the failure.
				if (retryRequest && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetry, retrySeconds)) {
					retryRequest = false;
					// The counter is reset only in Refresh, so the two retries are shared across
					// all pages of one refresh rather than given to each page.
					retries++;
					RequestNextPage(nextPageCursor);
				}
				client.Poll();
			}
		}

		void RequestNextPage(string cursor)
		{
			nextPageCursor = cursor;

			var hash = new Dictionary<string, object>(2);
			hash["pageSize"] = pageSize;
			// A null cursor asks for the first page.
			hash["cursor"] = cursor;

			client.SendRequest("getfollowing", hash, delegate (IDictionary<string, object> responseData, bool success, ResponseStatus status) {
				if (success) {
					try {
						{
							var follows = responseData.GetRequiredValue<List<object>>("followedUsers");
							var nextPageCursor = responseData.GetValue<string>("nextPageCursor", null);
						
							for (var i = 0; i < follows.Count; i++) {
								var follow = follows[i] as Dictionary<string, object>;
								var profile = new Profile();
								profile.userId = follow.GetRequiredValue<string>("userId");
								profile.realName = follow.GetValue<string>("name", null);
								profile.name = follow.GetValue<string>("username", null);
								profile.facebookId = follow.GetValue<string>("facebookId", null);
								profile.twitterId = follow.GetValue<string>("twitterId", null);
								profile.twitterHandle = follow.GetValue<string>("twitterHandle", null);
								profile.level = follow.GetRequiredValue<long>("level");
								profile.paragon = follow.GetRequiredValue<long>("paragon");
								profile.levelProgress = follow.GetRequiredValue<double>("experienceProgress");

								// A profile without a username is skipped. The required fields
								// above are read first, so a missing level, for example, still
								// fails the whole page.
								if (profile.name == null) continue; // user has blanked out name


								// Replaces realName with the friend's Facebook name or "@handle",
								// or clears it to null when the user is not a friend.
								followManager.SetRealNameIfFriend(profile.facebookId, profile.twitterId, profile.twitterHandle, ref profile.realName);
								
								newFollowedUsers.Add(profile);
							}

							// No cursor marks the last page, and only then is the visible list
							// swapped. The client is kept after success, so Poll keeps pumping it.
							if (nextPageCursor == null) {
								followedUsers = newFollowedUsers;
								newFollowedUsers = null;
								isLoaded = true;
								isRefreshing = false;
							}
							else {
								RequestNextPage(nextPageCursor);
							}
						}
					}
					catch (Exception ex) {
						UnityEngine.Debug.LogException(ex);
						UnityEngine.Debug.LogError("Failed to read response from \"getfollowing\":\n" + JSON.Serialize(responseData));
						AbortRefresh();
					}
				}
				else if (status == ResponseStatus.WWW_ERROR) {
					// Only WWW errors are retried, and at most maxRetries times per refresh. Any
					// other status or a parse error calls AbortRefresh.
					if (retries < maxRetries) {
						lastRetry = DateTime.UtcNow;
						retryRequest = true;
					}
					else {
						AbortRefresh();
					}
				}
				else {
					AbortRefresh();
				}
			});
		}

		void AbortRefresh()
		{
			client = null;
			isRefreshing = false;
			newFollowedUsers = null;
			didFail = true;
		}
	}
}
