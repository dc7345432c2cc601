/*
 * Static wrapper that passes Facebook session checks, login, sharing and logout through to the
 * Prime31 FacebookAndroid plugin, so the rest of the game reads the session state and token from
 * one place.
 */
using UnityEngine;
using System;
using Prime31;
using System.Collections.Generic;

public static class FacebookSDK
{
	public const string facebookApi = "2.0";
	public static string accessToken {
		get
		{
			string accessToken = string.Empty;
			accessToken = FacebookAndroid.getAccessToken();
			return accessToken;
		}
	}

	public static bool isSessionValid()
	{
		bool sessionValid = false;
		// A session counts as valid only when the plugin reports it valid and also returns a
		// non-empty access token. If either check fails, the result is false.
		sessionValid = FacebookAndroid.isSessionValid() && !string.IsNullOrEmpty(FacebookAndroid.getAccessToken());
		return sessionValid;
	}

	public static void Init()
	{
		Debug.Log("Facebook SDK Init");
		FacebookAndroid.init(true);
	}

	public static void LoginWithReadPermissions(string[] permissions)
	{
		FacebookAndroid.loginWithReadPermissions(permissions);
	}

	public static void AddLoginListeners( Action loginSuccessful, Action<P31Error> loginFailed )
	{
	}

	public static void RemoveLoginListeners( Action loginSuccessful, Action<P31Error> loginFailed )
	{
	}

	public static bool canComposeMessage {
		get {
			return false;
		}
	}

	public static void ComposeMessage(string message)
	{
	}

	public static void Share(string link, string name, string caption, string[] friends, string description, string picture)
	{
		// Builds the share dialog parameters and leaves out every null argument, so the dialog
		// gets only the fields that were supplied. The description goes under the key
		// "linkDescription", not "description".
		Dictionary<string, object> hash = new Dictionary<string, object>();
		if( link != null ) hash["link"] = link;
		if( name != null ) hash["name"] = name;
		if( caption != null ) hash["caption"] = caption;
		if( friends != null ) hash["friends"] = friends;
		if( description != null ) hash["linkDescription"] = description;
		if( picture != null ) hash["picture"] = picture;
		FacebookAndroid.showFacebookShareDialog( hash );
	}

	public static void Logout()
	{
		FacebookAndroid.logout();
	}
}
