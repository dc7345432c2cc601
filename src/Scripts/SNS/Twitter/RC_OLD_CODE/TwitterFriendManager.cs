/*
 * Keeps a cached map from Twitter ids to screen names for the accounts a logged-in user follows,
 * filled page by page from the friends/list endpoint. StartUpdateFriends sends the first page, and
 * FetchFriendPageFinished merges each page and follows the next cursor until none is left. It then
 * fires the success or failure delegates once. The owner must call Poll regularly: it drives the
 * request handler, re-sends a page that got no answer within pageRequestTimeout seconds, and
 * starts a new update once the list is older than listGoesStaleAfter seconds. Save and Load
 * persist only the id-to-name map as JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	public class TwitterFriendManager : Pollable
	{
		public delegate void FriendsUpdatedDelegate (TwitterFriendManager theFriendManager, bool friendsChanged);
		public delegate void FriendsUpdateFailedDelegate (TwitterFriendManager theFriendManager);
		public delegate void InvalidAccessTokenListener (TwitterCredentials credentials);

		/// <summary>
		/// Seconds, passed to TimeUtil.IsUpToDate in Poll, after which a page request with no
		/// answer is sent again.
		/// </summary>
		public static readonly int pageRequestTimeout = 20;
		/// <summary>
		/// Seconds (15 minutes) after friendsLastUpdated at which Poll starts a new update.
		/// </summary>
		public static readonly double listGoesStaleAfter = 900d;

		public User user;
		/// <summary>
		/// Stamped with UtcNow each time a page is requested. It starts as DateTime's default,
		/// MinValue, so the first Poll sees no request in progress.
		/// </summary>
		public DateTime requestLastSent { private get; set; }
		/// <summary>
		/// Stays MinValue until a full update succeeds, which makes GetListAgeSeconds report a very
		/// large age and lets Poll start an update at once.
		/// </summary>
		public DateTime friendsLastUpdated { get; set; }
		
		private bool isUpdatingFriendList;
		/// <summary>
		/// Cursor of the page in flight, null for the first page. It is kept so a timed-out page
		/// can be re-requested, and so the first page knows to clear the old map.
		/// </summary>
		private string nextFetchFriendPageCursor;
		private TwitterRequestHandler requestHandler;
		/// <summary>
		/// Keys are decimal id strings built from the numeric user id, and values are screen names.
		/// </summary>
		private Dictionary<string, string> friendsIdToName;
		
		/// <summary>
		/// Multicast callbacks. StartUpdateFriends adds to them, and they are cleared just before
		/// being invoked, so each registered handler hears about one finished update only.
		/// </summary>
		public FriendsUpdatedDelegate friendsUpdatedDelegate;
		public FriendsUpdateFailedDelegate friendsUpdateFailedDelegate;
		public InvalidAccessTokenListener invalidAccessTokenListener;
		
		public TwitterFriendManager (User user, InvalidAccessTokenListener invalidAccessTokenListener = null)
		{
			this.user = user;
			this.invalidAccessTokenListener = invalidAccessTokenListener;
			this.friendsIdToName = new Dictionary<string, string> ();
			this.friendsLastUpdated = DateTime.MinValue;
		}

		public string GetFriendName (string twitterId)
		{
			if ((friendsIdToName != null) && friendsIdToName.ContainsKey (twitterId)) {
				return friendsIdToName[twitterId];
			} else {
				return null;
			}
		}

		public bool IsFriend (string twitterId)
		{
			return (friendsIdToName != null) && friendsIdToName.ContainsKey (twitterId);
		}

		public IList<string> GetFriendIds ()
		{
			// Returns a copy, so callers can keep it while the map is refilled.
			return new List<string> (friendsIdToName.Keys);
		}
		
		public bool IsUpdatingFriendList ()
		{
			return isUpdatingFriendList;
		}

		public void StartUpdateFriends()
		{
			StartUpdateFriends(null, null);
		}

		public void StartUpdateFriends (FriendsUpdatedDelegate onSuccess, FriendsUpdateFailedDelegate onFail)
		{
			// Handlers are attached before the early return, so a caller arriving during a running
			// update is told when that update ends. If the user is not logged in, the handlers
			// wait for a later update.
			this.friendsUpdatedDelegate += onSuccess;
			this.friendsUpdateFailedDelegate += onFail;

			if (IsUpdatingFriendList () || !user.IsLoggedIn<TwitterCredentials> ()) {
				return;
			}
			
			// The first page has no cursor, which also tells FetchFriendPageFinished to clear the
			// old map.
			FetchNextFriendPage (null);
			
			isUpdatingFriendList = true;
		}
		
		private void FetchNextFriendPage (string pageCursor)
		{
			TwitterCredentials credentials = user.GetCredentials<TwitterCredentials> ();

			nextFetchFriendPageCursor = pageCursor;
			requestLastSent = DateTime.UtcNow;

			StringBuilder parameters = new StringBuilder ();
			parameters.Append ("/friends/list.json?user_id=");
			parameters.Append (credentials.twitterId);
			if (pageCursor != null) {
				parameters.Append ("&cursor=");
				parameters.Append (pageCursor);
			}
			parameters.Append ("&skip_status=true");

			// Poll only drives the handler stored here, so a re-sent page replaces the earlier
			// request in polling.
			requestHandler = new TwitterRequestHandler ();
			requestHandler.SendRequest (HTTPRequestHandler.Method.GET,
			                            parameters.ToString (),
			                            null,
			                            FetchFriendPageFinished);
		}

		private void FetchFriendPageFinished (bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
		{
			if (success) {
				try {
					// A missing or wrongly typed "users" or cursor field throws here or below and
					// is handled as a failure.
					MutableDictionary data = new MutableDictionary (new Dictionary<string, object> (dictionary));
					
					MutableDictionary.Array users = (MutableDictionary.Array) data["users"];
					if (DebugSettings.instance.verboseTwitterLogging) {
						Debug.Log ("Got " + users.Count + " Twitter friends cursor=" + nextFetchFriendPageCursor + " dictionary:\n" + data.Serialize ());
					} else {
						Debug.Log ("Got " + users.Count + " Twitter friends cursor=" + nextFetchFriendPageCursor);
					}
					
					// Only the first page, with its null cursor, clears the map, so names from
					// earlier pages of the same update are kept.
					if (nextFetchFriendPageCursor == null) {
						friendsIdToName.Clear ();
					}
					
					for (int index = 0; index < users.Count; index ++) {
						MutableDictionary user = (MutableDictionary) users[index];
						long? userId = ((long?) user["id"]);
						// Entries without an id are skipped.
						if (!userId.HasValue) {
							continue;
						}
						
						string id_str = userId.Value.ToString ();
						string screenName = (string) user["screen_name"];
						// On a duplicate id, the first screen name seen wins.
						if (!friendsIdToName.ContainsKey (id_str)) {
							friendsIdToName[id_str] = screenName;
						}
					}
					
					string	previous = (string) data["previous_cursor_str"],
					next = (string) data["next_cursor_str"];
					// Follows the next page unless the cursor is missing, equals the previous
					// cursor, or is "0". For example, next "1234" with previous "0" fetches page
					// 1234, while next "0" ends the update. The early return keeps
					// isUpdatingFriendList set.
					if ((next != null) && (!next.Equals (previous)) && (!next.Equals ("0"))) {
						Debug.Log ("Fetching next Twitter friends page...");
						FetchNextFriendPage (next);
						return;
					}
				} catch (Exception exception) {
					Debug.LogException (exception);
					success = false;
				}
				
				if (success) {
					friendsLastUpdated = DateTime.UtcNow;
					// The delegates are copied, then cleared before invoking, so a handler may
					// call StartUpdateFriends again without being called twice for this update.
					// friendsChanged is passed as true.
					FriendsUpdatedDelegate OnSuccess = friendsUpdatedDelegate;
					{
						friendsUpdatedDelegate = null;
						friendsUpdateFailedDelegate = null;
						if (OnSuccess != null) {
							OnSuccess (this, true);
						}
					}
				}
			}
			
			if (!success) {
				FriendsUpdateFailedDelegate OnFail = friendsUpdateFailedDelegate;
				{
					friendsUpdatedDelegate = null;
					friendsUpdateFailedDelegate = null;
					if (OnFail != null) {
						OnFail (this);
					}
				}
				// For errorCode 88, the method returns before clearing isUpdatingFriendList and
				// requestHandler. The update stays marked as running, and Poll re-sends the same
				// cursor once pageRequestTimeout has passed.
				if (errorCode.HasValue && (errorCode.Value == 88)) {
					return;
				}
			}
			
			// Reached after a finished update or a failure other than code 88. From here, Poll may
			// start a new update once the list goes stale.
			isUpdatingFriendList = false;
			requestHandler = null;
		}
		
		public void Poll ()
		{
			if (requestHandler != null) {
				requestHandler.Poll ();
			}
			DateTime now = DateTime.UtcNow;
			// Counts as in progress while TimeUtil.IsUpToDate says requestLastSent is within
			// pageRequestTimeout seconds of now. This also holds back the stale-list check right
			// after any page is sent.
			bool requestIsInProgress = TimeUtil.IsUpToDate (now, requestLastSent, pageRequestTimeout);
			if (IsUpdatingFriendList () && !requestIsInProgress) {
				// The page request timed out, fetch it again
				FetchNextFriendPage (nextFetchFriendPageCursor);
			}
			
			// Example: 1000 seconds after the last update with no request pending, 1000 > 900, so
			// a new update starts.
			if (!IsUpdatingFriendList ()  && (GetListAgeSeconds () > listGoesStaleAfter) && !requestIsInProgress) {
				// Too old friends list, update
				StartUpdateFriends ();
			}
		}
		
		public double GetListAgeSeconds ()
		{
			double listAge = DateTime.UtcNow.Subtract (friendsLastUpdated).TotalSeconds;
			// A non-positive age, meaning friendsLastUpdated is at or after now, is reported as
			// double.MaxValue, so the list counts as stale.
			return listAge > 0 ? listAge : double.MaxValue;
		}

		public void Save (string filepath)
		{
			try {
				var writer = new Dictionary<string, object> ();
				// Only the map is written, under "friends". A loaded manager therefore starts with
				// friendsLastUpdated at MinValue, and Poll treats its list as stale.
				writer["friends"] = friendsIdToName;
				// Creates the folder first so saving into a new directory works. Any exception is
				// logged, not thrown.
				Directory.CreateDirectory (Path.GetDirectoryName (filepath));
				JSON.SaveToFile (filepath, writer);
			} catch (Exception e) {
				Debug.LogError ("Could not save TwitterFriendManager: " + e);
			}
		}

		public static TwitterFriendManager Load (string filepath, User user)
		{
			string json = null;
			try {
				// Returns null both for a missing file and for any read or parse error, so callers
				// must create a new manager in either case.
				if (!File.Exists (filepath)) {
					return null;
				}
				json = File.ReadAllText (filepath);
				var root = JSON.DeserializeString (json);
				var friends = root.GetRequiredValue<Dictionary<string, object>> ("friends");
				var friendManager = new TwitterFriendManager (user);
				foreach (var user_id in friends) {
					// Values are cast to string; a non-string value throws, and the whole load
					// returns null.
					friendManager.friendsIdToName.Add (user_id.Key, (string) user_id.Value);
				}
				return friendManager;
			} catch (Exception e) {
				Debug.LogError ("Could not load TwitterFriendManager:\n" + json + "\nException: " + e);
				return null;
			}
		}

		public void LogFriends ()
		{
			StringBuilder output = new StringBuilder ();
			output.Append ("Twitter friends: " + friendsIdToName.Count + "\n");
			foreach (KeyValuePair<string, string> user_id in friendsIdToName) {
				output.Append (user_id.Value);
				output.Append (" (" + user_id.Key + ")\n");
			}
			Debug.Log (output);
		}

	}
}
