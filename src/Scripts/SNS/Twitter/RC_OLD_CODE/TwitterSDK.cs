/*
 * Wraps the Android Twitter plugin behind static state: the current handle, user id, OAuth token
 * pair and consumer key pair live in static properties. Init configures the plugin and, if it
 * already holds a session, reloads the token pair from Android shared preferences. Login returns a
 * TwitterSDKLogin whose status is set later by LoginSuccessful or LoginFailed. API calls are
 * queued by PerformRequest and sent one at a time from Update. RequestDidFinish and RequestDidFail
 * record the result on the head request and dequeue it, which lets the next one go out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TwitterSDK
{
	public const int messageLimit = 140;
	
	public static string twitterHandle { get; set; }
	public static string oauthToken { get; set; }
	public static string profileImageUrl { get; set; }
	public static string oauthTokenSecret { get; set; }
	public static string userId { get; set; }
	public static string oauthVerifier { get; set; }
	
	public static string consumerKey { get; private set; }
	public static string consumerSecret { get; private set; }

	public static void Init (string consumerKey, string consumerSecret)
	{
		TwitterSDK.consumerKey = consumerKey;
		TwitterSDK.consumerSecret = consumerSecret;
		TwitterAndroid.init (consumerKey, consumerSecret, "twitterplugin");
		
		bool retrieved = TwitterAndroid.isLoggedIn ();
		if (retrieved) {
			Debug.Log ("User is logged in with Twitter plugin.");
			string errorMessage;
			
			if (!ParseLoggedInUser (out errorMessage)) {
				Debug.LogError ("Invalid Twitter plugin credentials. " + errorMessage);
				Logout ();
			}
		}
	}

	public static TwitterSDKLogin Login (TwitterSDKLogin.OnSuccess onSuccess, TwitterSDKLogin.OnCancel onCancel, TwitterSDKLogin.OnFailure onFailure)
	{
		// Reuses a login already in progress, so repeated calls add their callbacks to the same
		// object; the plugin dialog is still shown each time.
		if (loginInProgress == null) {
			loginInProgress = new TwitterSDKLogin ();
		}
		loginInProgress.onSuccess += onSuccess;
		loginInProgress.onCancel += onCancel;
		loginInProgress.onFailure += onFailure;
		TwitterAndroid.showLoginDialog (false);
		return loginInProgress;
	}

	public static bool IsLoggedIn ()
	{
		// Needs both a token loaded here and a session reported by the plugin.
		return (oauthToken != null) && TwitterAndroid.isLoggedIn ();
	}

	public static bool CanIOSUserTweet ()
	{
		return false;
	}

	public static void ShowIOSTweetComposer (string msg)
	{
	}

	public static void ForcePostStatusUpdate (string status)
	{
		var parameters = new Dictionary<string, string> ();
		parameters.Add ("status", status);
		// Goes through the request queue, so it is sent on a later Update, not immediately.
		PerformRequest ("post", "/1.1/statuses/update.json", parameters);
	}

	public static void OpenBrowserStatusUpdate (string msg, string related = null)
	{
		string url;
		if (related == null) {
			url = string.Format ("https://twitter.com/intent/tweet?text={0}", WWW.EscapeURL (msg));
		} else {
			url = string.Format ("https://twitter.com/intent/tweet?text={0}&related={1}", WWW.EscapeURL (msg), related);
		}
		Application.OpenURL (url);
	}

	public static TwitterSDKRequest PerformRequest (string methodType, string path, Dictionary<string, string> parameters)
	{
		TwitterSDKRequest theRequest = new TwitterSDKRequest (methodType, path, parameters);
		requestQueue.Enqueue (theRequest);
		return theRequest;
	}

	public static void Update ()
	{
		// Sends only when nothing is in flight. The request is peeked, not removed, and stays at
		// the queue head until RequestDidFinish or RequestDidFail dequeues it.
		if ((requestQueue.Count > 0) && (currentRequest == null)) {
			currentRequest = requestQueue.Peek ();
			TwitterAndroid.performRequest (currentRequest.methodType, currentRequest.path, currentRequest.parameters);
		}
	}

	public static void Logout ()
	{
		TwitterAndroid.logout ();
		
		// oauthToken and profileImageUrl are left as they are; IsLoggedIn also checks the plugin's
		// own state.
		twitterHandle = null;
		oauthTokenSecret = null;
		userId = null;
		oauthVerifier = null;
	}

	private static bool ParseLoggedInUser (out string errorMessage)
	{
		AndroidJNIHelper.debug = true;
		using (Android.DisposePool.NewPool ()) {
			try {
				// Missing keys yield null tokens, and the method still returns true in that case.
				// Only an exception from the Android calls makes it fail.
				Android.SharedPreferences preferences = Android.UnityPlayer.currentActivity.GetSharedPreferences ("Twitter_Preferences", 0);
				oauthToken = preferences.GetString ("auth_key", null);
				oauthTokenSecret = preferences.GetString ("auth_secret_key", null);
			} catch (Exception exception) {
				Debug.LogException (exception);
				errorMessage = exception.Message;
				return false;
			}
		}
		errorMessage = null;
		return true;
	}

	private static void LoginSuccessful (string screenName)
	{
		// A success with no login pending is only logged.
		if (loginInProgress == null) {
			Debug.LogError ("Twitter login successful without any login in progress. Screen name: " + screenName);
			return;
		}
		string errorMessage;
		if (ParseLoggedInUser (out errorMessage)) {
			try {
				PlayerPrefs.Save ();
			} catch (Exception exception) {
				Debug.LogException (exception);
			}
			// Setting status is the only signal given to the waiting TwitterSDKLogin. The field is
			// then cleared so the next Login starts a new object.
			loginInProgress.status = TwitterSDKLogin.Status.Successful;
			loginInProgress = null;
		} else {
			LoginFailed (errorMessage);
		}
	}

	private static void LoginFailed (string errorMessage)
	{
		if (loginInProgress == null) {
			// The message checked here is not logged when no login is pending.
			if (errorMessage != "twitterInitialized") {
				Debug.LogError ("Twitter login failed without any login in progress. Message: " + errorMessage);
			}
			return;
		}
		loginInProgress.error = errorMessage;
		loginInProgress.status = TwitterSDKLogin.Status.Failed;
		loginInProgress = null;
	}

	private static void RequestDidFinish (object response)
	{
		if (currentRequest == null) {
			Debug.LogError ("Twitter request finished without any request being in progress.");
			return;
		}
		if (DebugSettings.instance.verboseTwitterLogging) {
			try {
				string json = JSON.Serialize (response);
				Debug.Log ("TwitterSDK.RequestDidFinish=" + json);
			} catch (Exception exception) {
				Debug.LogException (exception);
			}
		}
		currentRequest.status = TwitterSDKRequest.Status.Successful;
		currentRequest.response = response;
		currentRequest = null;
		// Removes the request that Update peeked, since only one is sent at a time.
		requestQueue.Dequeue ();
	}

	private static void RequestDidFail (string error)
	{
		if (currentRequest == null) {
			Debug.LogError ("Twitter request failed without any request being in progress. Error: " + error);
			return;
		}
		// Parameters are logged only when verbose logging is on and there are parameters.
		if (DebugSettings.instance.verboseTwitterLogging && (currentRequest.parameters != null)) {
			string json = JSON.Serialize (currentRequest.parameters);
			Debug.LogWarning ("Twitter request failed for path=" + currentRequest.path + " with error=\"" + error + "\".\nParamaters:\n" + json);
		} else {
			Debug.LogWarning ("Twitter request failed for path=" + currentRequest.path + " with error=\"" + error + "\".");
		}
		currentRequest.status = TwitterSDKRequest.Status.Failed;
		currentRequest.error = error;
		currentRequest = null;
		requestQueue.Dequeue ();
	}
	
	/// <summary>
	/// The request handed to the plugin and awaiting its result; null means Update may send the
	/// next queued one.
	/// </summary>
	private static TwitterSDKRequest currentRequest;
	
	/// <summary>
	/// Shared by all Login calls until LoginSuccessful or LoginFailed clears it.
	/// </summary>
	private static TwitterSDKLogin loginInProgress;
	
	private static Queue<TwitterSDKRequest> requestQueue = new Queue<TwitterSDKRequest> ();
	
}
