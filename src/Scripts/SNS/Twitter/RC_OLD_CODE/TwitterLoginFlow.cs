/*
 * Runs the whole interactive Twitter sign-in as a temporary component. It clears any earlier
 * Twitter session, shows the login dialog and verifies the account through the Twitter API. It
 * then either logs in to the game server with those credentials or, when a game account is already
 * signed in, asks to attach Twitter to it. Each pending operation is stored in a field and polled
 * from Update, and clearing a field stops its polling. Each path ends in the success, failure or
 * cancel callback followed by Destroy, and done keeps OnDestroy from aborting a flow that has
 * already ended.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Drasania.Net;

public class TwitterLoginFlow : MonoBehaviour
{
	private SharedActivityPopup activityPopup;
	private Action<User, TwitterFriendManager> onSuccessAction;
	private Action onFailedAction;
	private Action onCanceledAction;
	/// <summary>
	/// True once the flow has ended by success, failure or cancel; OnDestroy aborts only while it
	/// is false.
	/// </summary>
	private bool done;

	private TwitterCredentials twitterCredentials;
	private User user;
	private TwitterFriendManager twitterFriendManager;
	private TwitterSDKLogin twitterLoginDialog;
	private TwitterLogin twitterLogin;
	private AttachTwitter attachTwitter;
	private TwitterRequestHandler twitterRequestHandler;

	/// <summary>
	/// The flow lives as a component on attachee and removes itself when finished, so the returned
	/// object is only valid until then.
	/// </summary>
	public static TwitterLoginFlow Login (
		GameObject attachee,
		SharedActivityPopup activityPopup,
		Action<User, TwitterFriendManager> onSuccess,
		Action onFailed = null,
		Action onCanceled = null
	)
	{
		var flow = attachee.AddComponent<TwitterLoginFlow> ();
		flow.activityPopup = activityPopup;
		flow.Login (onSuccess, onFailed, onCanceled);
		return flow;
	}

	private void Login (Action<User, TwitterFriendManager> onSuccess, Action onFailed, Action onCanceled)
	{
		// Clears both the server's stored Twitter credentials and the SDK session first, so the
		// dialog always starts a new Twitter login.
		TurboNet.instance.LogOut<TwitterCredentials> ();
		TwitterSDK.Logout ();

		Debug.Log ("Logging in with Twitter.");
		done = false;
		onSuccessAction = onSuccess;
		onFailedAction = onFailed;
		onCanceledAction = onCanceled;
		// Closing the popup cancels the flow at any stage that still shows it.
		activityPopup.Show ("Connecting with Twitter...", () => {
			LoginCanceled ("User closed activity popup.");
		});

		twitterLoginDialog = TwitterSDK.Login (TwitterLoginSuccessful, TwitterLoginCanceled, TwitterLoginFailed);
	}


	private void TwitterLoginSuccessful ()
	{
		Debug.Log ("TwitterLoginSuccessful");
		twitterLoginDialog = null;
		activityPopup.Show ("Verifying credentials...", () => {
			LoginCanceled ("User closed activity popup.");
		});

		// Stored so Update polls it. The callback clears it first, so polling stops once the
		// answer arrives.
		twitterRequestHandler = new TwitterRequestHandler ();
		twitterRequestHandler.SendRequest (HTTPRequestHandler.Method.GET,
		                                   "account/verify_credentials.json",
		                                   null,
		                                   (bool success,
		    IDictionary<string, object> dictionary,
		    IList<object> list,
		    string error,
		    int? errorCode) => {

			twitterRequestHandler = null;
			if (success) {
				try {
					// id_str and screen_name are required, and a missing one throws and fails the
					// login; the profile image URL is optional.
					TwitterSDK.userId = dictionary.GetRequiredValue<string> ("id_str");
					TwitterSDK.twitterHandle = dictionary.GetRequiredValue<string> ("screen_name");
					TwitterSDK.profileImageUrl = dictionary.GetValue<string> ("profile_image_url", null);

					int followersCount = (int) dictionary.GetValue<long> ("followers_count", 0L);
					// When PowerUserNotification.IsPowerUser accepts the follower count, a
					// notification object is handed to TurboNet, unless it reports its email as
					// already sent.
					if (PowerUserNotification.IsPowerUser (followersCount)) {
						var powerUserNotification = new PowerUserNotification (TwitterSDK.userId, TwitterSDK.twitterHandle, followersCount);
						if (!powerUserNotification.didSendEmail) {
							TurboNet.instance.powerUserNotification = powerUserNotification;
						}
					}
				} catch (Exception e) {
					Debug.LogException (e);
					LoginFailed ("Twitter returned invalid information when verifying your credentials. Please try again.", e.Message);
					return;
				}
				// The OAuth token pair comes from TwitterSDK, filled in by the SDK login step,
				// while the id and handle come from the verify response just parsed.
				var credentials = new TwitterCredentials (TwitterSDK.userId, TwitterSDK.twitterHandle, TwitterSDK.oauthToken, TwitterSDK.oauthTokenSecret);
				LoginTurboNetUser (credentials);
			} else {
				string errorCodeString = string.Empty;
				if (errorCode.HasValue) {
					// Example: errorCode 401 appends "(401)" to the message; with no code, nothing
					// is appended.
					errorCodeString = string.Format ("({0})", errorCode.Value);
				}
				LoginFailed ("We couldn't fetch user information from Twitter. " + errorCodeString, error);
			}
		});
	}

	private void TwitterLoginCanceled ()
	{
		twitterLoginDialog = null;
		LoginCanceled ("User canceled Twitter login.");
	}

	private void TwitterLoginFailed (string errorMessage)
	{
		Debug.Log ("TwitterLoginFailed");
		twitterLoginDialog = null;
		LoginFailed ("We couldn't log you in with Twitter. Please try again.", errorMessage);
	}

	private void LoginTurboNetUser (TwitterCredentials credentials)
	{
		var turboNet = TurboNet.instance;
		done = false;
		twitterCredentials = credentials;
		// With a signed-in game account, Twitter is attached to that account after the user
		// confirms. Otherwise a TwitterLogin signs in with the credentials.
		if (turboNet.IsAuthenticated ()) {
			string handle = GetMyAtTwitterHandle ();
			Alert.Show ("Connect with Twitter", "Are you sure you want to connect " + handle + " to your account " + turboNet.user.username + "?", Alert.Type.YesNo, (popup, action) => {
				// Any action other than the one compared here cancels the flow.
				if (action == "是") {
					Debug.Log ("Attach Twitter to the current account.");
					attachTwitter = new AttachTwitter (
						turboNet.game,
						turboNet.gameVersion,
						turboNet.platform,
						turboNet.user,
						credentials,
						false,
						AttachTwitterSuccessful,
						AttachTwitterFailed);
				} else {
					LoginCanceled ("User didn't want to attach Twitter.");
				}
			});
		} else {
			twitterLogin = new TwitterLogin (
				turboNet.game,
				turboNet.gameVersion,
				turboNet.platform,
				credentials,
				TurboNetTwitterLoginSuccessful,
				TurboNetTwitterLoginFailed);
		}
	}

	private string GetMyAtTwitterHandle ()
	{
		// Prefers this flow's credentials, then the SDK's handle. For example, handle "abc" gives
		// "@abc", and null gives a generic phrase.
		string myHandle = (twitterCredentials == null) ? TwitterSDK.twitterHandle : twitterCredentials.twitterHandle;
		if (myHandle == null) {
			return "this Twitter account";
		} else {
			return "@" + myHandle;
		}
	}
	
	private void TurboNetTwitterLoginSuccessful (User user)
	{
		twitterLogin = null;
		this.user = user;
		FetchTwitterFriends ();
	}
	
	private void TurboNetTwitterLoginFailed (ResponseStatus status, string errorMessage)
	{
		switch (status) {
		case ResponseStatus.BELONGS_TO_OTHER_USER:
			LoginFailed ("That username is already taken by another player. Please select a different name.", errorMessage);
			break;
		case ResponseStatus.USER_MESSAGE:
			LoginFailed (errorMessage);
			break;
		case ResponseStatus.WWW_ERROR:
			LoginFailed ("It looks like you don't have an Internet connection. Please try again.", errorMessage);
			break;
		default:
			LoginFailed ("Couldn't sign in to the Mad Skills Motocross 2 server. Please try again.", status + ": " + errorMessage);
			break;
		}
	}
	
	private void AttachTwitterSuccessful (TwitterCredentials credentials)
	{
		attachTwitter = null;
		twitterCredentials = credentials;
		User currentUser = TurboNet.instance.user;
		// Builds a TwitterUser from the signed-in game user's fields plus the attached
		// credentials, so the success callback receives a Twitter-backed user.
		user = new TwitterUser (currentUser.userId, currentUser.password, currentUser.username, currentUser.name, credentials);
		FetchTwitterFriends ();
	}
	
	private void AttachTwitterFailed (ResponseStatus status, string errorMessage)
	{
		switch (status) {
		case ResponseStatus.BELONGS_TO_OTHER_USER:
			// When the Twitter account already belongs to another game account, the user may move
			// it here; moving re-sends the attach with overwrite set.
			Alert.Show ("Your Twitter user \"" + GetMyAtTwitterHandle () + "\" is registered with another account. Would you like to move your Twitter user to your current account \"" + TurboNet.instance.user.username + "\" instead? Note that you won't be able to login with your other account if you do this.", Alert.Type.YesNo, delegate(MessagePopup popup, string action) {

				if (action == "是") {
					MoveCredentials ();
				} else {
					LoginCanceled ("User didn't want to move the Twitter user.");
				}
			});
			break;
		case ResponseStatus.USER_MESSAGE:
			LoginFailed (errorMessage);
			break;
		case ResponseStatus.WWW_ERROR:
			LoginFailed ("It looks like you don't have an Internet connection. Please try again.", errorMessage);
			break;
		default:
			LoginFailed ("Couldn't sign in to the Mad Skills Motocross 2 server. Please try again.", status + ": " + errorMessage);
			break;
		}
	}

	private void MoveCredentials ()
	{
		TurboNet turboNet = TurboNet.instance;
		// With overwrite true, the attach is sent again for the same account. Any failure of the
		// move ends with the same message, whatever the status.
		bool overwrite = true;
		attachTwitter = new AttachTwitter (
			turboNet.game,
			turboNet.gameVersion,
			turboNet.platform,
			turboNet.user,
			twitterCredentials,
			overwrite,
			delegate(TwitterCredentials credentials) {
				AttachTwitterSuccessful (credentials);
			},
			delegate(ResponseStatus satus, string errorMessage) {
				LoginFailed ("Your Twitter user couldn't be moved to your current account. Please try again.", errorMessage);
			});
	}
	
	private void FetchTwitterFriends ()
	{
		// No friend pages are requested here. An empty manager is created and success is reported
		// straight away, so the caller receives a manager it can update with StartUpdateFriends.
		twitterFriendManager = new TwitterFriendManager (user);
		TwitterFriendsUpdated (twitterFriendManager, true);
	}

	private void TwitterFriendsUpdated (TwitterFriendManager manager, bool friendsChanged)
	{
		Debug.Log ("Login successful.");
		// Set before Destroy so OnDestroy does not run AbortLogin, which would log the SDK out
		// after a successful login.
		done = true;
		onSuccessAction (user, twitterFriendManager);
		Destroy (this);
	}
	
	private void TwitterFriendsUpdateFailed (TwitterFriendManager manager)
	{
		LoginFailed ("We couldn't fetch the people you follow on Twitter. Please try again.");
	}
	
	/// <summary>
	/// AbortLogin hides the popup and sets done before the caller's failure action and the error
	/// alert run, and Destroy follows.
	/// </summary>
	private void LoginFailed (string userFriendlyMessage, string errorMessage = null)
	{
		string log = userFriendlyMessage;
		if (errorMessage != null) {
			log += "\n" + errorMessage;
		}
		Debug.LogWarning ("Login failed: " + log);
		AbortLogin ();
		
		if (onFailedAction != null) {
			onFailedAction ();
		}
		
		Alert.ShowError (userFriendlyMessage, errorMessage);
		Destroy (this);
	}

	private void LoginCanceled (string cancelMessage)
	{
		Debug.Log ("Login canceled: " + cancelMessage);
		AbortLogin ();
		
		if (onCanceledAction != null) {
			onCanceledAction ();
		}
		
		Destroy (this);
	}

	private void AbortLogin ()
	{
		activityPopup.Hide ();

		twitterLoginDialog = null;
		twitterLogin = null;
		attachTwitter = null;
		twitterFriendManager = null;
		twitterRequestHandler = null;
		// Logs the SDK out too, so a failed or canceled flow leaves no Twitter session in
		// TwitterSDK.
		TwitterSDK.Logout ();
		done = true;
	}

	/// <summary>
	/// Polls every pending operation each frame; a null field means that step is not running.
	/// </summary>
	void Update ()
	{
		if (twitterLoginDialog != null) {
			twitterLoginDialog.Poll ();
		}
		
		if (twitterLogin != null) {
			twitterLogin.Poll ();
		}
		
		if (attachTwitter != null) {
			attachTwitter.Poll ();
		}
		
		if (twitterFriendManager != null) {
			twitterFriendManager.Poll ();
		}
		
		if (twitterRequestHandler != null) {
			twitterRequestHandler.Poll ();
		}
	}

	/// <summary>
	/// Covers the component being destroyed mid-flow, either directly or together with its
	/// GameObject.
	/// </summary>
	void OnDestroy ()
	{
		if (!done) {
			AbortLogin ();
		}
	}

}
