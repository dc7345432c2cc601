/*
 * Runs a Facebook login in stages for a user who already holds Facebook credentials, driven by
 * repeated Poll calls until IsDone returns true. Login checks the SDK session and registers a
 * friend manager. It then fetches the app id and the Facebook id in parallel on one graph request
 * handler. Each fetch callback sets its flag, and CheckLoginWithFacebook starts the real
 * FacebookLogin only once both flags are set. A mismatch, an invalid token or a final failure logs
 * the user out and ends the attempt. Retryable failures set a timer that Poll checks before
 * pumping whichever request object is still non-null.
 */
using System;
using UnityEngine;

using FacebookCredentials = Drasania.Net.FacebookCredentials;
using FacebookLogin = Drasania.Net.FacebookLogin;
using FBGraphRequestHandler = Drasania.Net.FBGraphRequestHandler;
using ResponseStatus = Drasania.Net.ResponseStatus;
using User = Drasania.Net.User;

namespace Drasania.Net
{
	
	public class FacebookAutoLogin : Pollable
	{
		/// <summary>
		/// Wait between a failed step and its retry; Poll compares it against lastRetryTime.
		/// </summary>
		private const float RetrySeconds = 5.0f;

		/// <summary>
		/// Becomes true when the attempt ends, whether it succeeded, logged out or gave up; IsDone
		/// reports it.
		/// </summary>
		bool done = false;
		bool retryLogin = false;
		/// <summary>
		/// UTC time of the last ScheduleRetry; it is only meaningful while retryLogin is true.
		/// </summary>
		DateTime lastRetryTime;

		/// <summary>
		/// Non-null only during the credential fetch phase, and Poll pumps it only while set.
		/// Clearing it stops any fetch still pending on it from being polled.
		/// </summary>
		FBGraphRequestHandler fbRequestHandler = null;

		FacebookLogin facebookLogin = null;
		/// <summary>
		/// The stored credentials with the refreshed token; their facebookId is the value a fresh
		/// fetch must match.
		/// </summary>
		FacebookCredentials oldFacebookCredentials = null;
		FacebookCredentials newFacebookCredentials = null;
		
		/// <summary>
		/// Both flags must be true before login starts. They are never reset, so a retry after a
		/// failed login skips the fetch phase.
		/// </summary>
		bool hasFetchedFacebookId = false;
		bool hasFetchedFacebookAppId = false;
		
		public FacebookAutoLogin()
		{
		}
		
		/// <summary>
		/// Assumes the user has FacebookCredentials, because the result is used without a null
		/// check. With an invalid SDK session, it logs out and finishes at once.
		/// </summary>
		public void Login(User user, string friendsFile)
		{
			FacebookCredentials facebookCredentials = user.GetCredentials<FacebookCredentials>();
			
			if (FacebookSDK.isSessionValid())
			{
				// The access token might have changed, so we update it
				facebookCredentials.accessToken = FacebookSDK.accessToken;

				FacebookFriendManager friendManager = FacebookFriendManager.Load(friendsFile, user);
				
				// A missing friends file gives null here, so a new manager is built in its place.
				if (friendManager == null)
				{
					/*
					 * When user is autologged in, but no friends-file is found, we always 
					 * create the FacebookFriendManager where the getJIT will call for fb
					 * friend updates which will always return new friends.
					 */
					friendManager = new FacebookFriendManager(user);
				}
				friendManager.LogFriends();
				TurboNet.instance.SetFacebookFriendManager(friendManager);
				
				oldFacebookCredentials = facebookCredentials;
				// The friend manager is registered before the id checks. A logout caused by a
				// later mismatch does not undo that registration here.
				FetchFacebookCredentials();
			}
			else
			{
				Debug.LogWarning("TurboNet user has Facebook credentials but the session isn't valid.");
				TurboNet.instance.LogOut<FacebookCredentials>();
				done = true;
			}
		}
		
		/// <summary>
		/// Each call builds a new handler from the stored token and requests both values again,
		/// even if one of them already arrived on an earlier try.
		/// </summary>
		private void FetchFacebookCredentials()
		{
			string accessToken = oldFacebookCredentials.accessToken;
			fbRequestHandler = new FBGraphRequestHandler(accessToken);
			newFacebookCredentials = new FacebookCredentials(accessToken);
			newFacebookCredentials.FetchFacebookAppId(fbRequestHandler, FetchFacebookAppIdFinished);
			newFacebookCredentials.FetchFacebookId(fbRequestHandler, FetchFacebookIdFinished);
		}
		
		private void FetchFacebookIdFinished(bool success, FacebookCredentials credentials, string errorMessage, bool validAccessToken)
		{
			if (success)
			{
				newFacebookCredentials = credentials;
				
				// A different id means the SDK session now belongs to another account than the
				// stored user, so that user is logged out instead of being switched over.
				if (oldFacebookCredentials.facebookId != newFacebookCredentials.facebookId)
				{
					Debug.LogWarning("User changed login from facebookId=" + oldFacebookCredentials.facebookId +
					                 " to facebookId=" + newFacebookCredentials.facebookId + " and will now be logged out.");
					TurboNet.instance.LogOut<FacebookCredentials>();
					fbRequestHandler = null;
					done = true;
				}
				else
				{
					hasFetchedFacebookId = true;
					CheckLoginWithFacebook();
				}
			}
			else
			{	
				FetchFacebookCredentialsFailed(validAccessToken);
			}
		}

		private void FetchFacebookAppIdFinished(bool success, string facebookAppId, string errorMessage, bool validAccessToken)
		{
			if (success)
			{
				TurboNet turboNet = TurboNet.instance;
				// The app id reported for the token must equal the one TurboNet is configured
				// with, or the session is rejected.
				if (facebookAppId != turboNet.facebookAppId)
				{
					Debug.LogWarning("Invalid facebookAppId=" + facebookAppId + ". Expected facebookAppId=" + turboNet.facebookAppId +
						                 ". User will now be logged out.");
					turboNet.LogOut<FacebookCredentials>();
					fbRequestHandler = null;
					done = true;
				}
				else
				{
					hasFetchedFacebookAppId = true;
					CheckLoginWithFacebook();
				}
			}
			else
			{
				FetchFacebookCredentialsFailed(validAccessToken);
			}
		}
		
		private void FetchFacebookCredentialsFailed(bool validAccessToken)
		{
			TurboNet turboNet = TurboNet.instance;
			fbRequestHandler = null;
			
			// A token the server rejected cannot be fixed by retrying, so it logs out. Other
			// failures are passed to TurboNet.HandleFailure, which chooses between retrying and
			// ending the attempt.
			if (!validAccessToken)
			{
				Debug.LogWarning("Facebook accessToken is invalid. Logging out.");
				turboNet.LogOut<FacebookCredentials>();
				done = true;
			}
			else
			{
				switch (TurboNet.instance.HandleFailure())
				{
				case FailureAction.Retry:
					ScheduleRetry();
					break;
					
				case FailureAction.LoginAgain:
					done = true;
					break;
				}
			}
		}
		
		/// <summary>
		/// Called from both fetch callbacks and from Poll. It does nothing until the second flag is
		/// set, so only the later callback starts the login.
		/// </summary>
		private void CheckLoginWithFacebook()
		{
			TurboNet turboNet = TurboNet.instance;
			
			if (hasFetchedFacebookId && hasFetchedFacebookAppId)
			{
				// The fetch phase is over, so Poll stops pumping the graph handler and pumps
				// facebookLogin instead.
				fbRequestHandler = null;
				facebookLogin = new FacebookLogin(turboNet.game,
				                                  turboNet.gameVersion,
				                                  turboNet.platform,
				                                  newFacebookCredentials,
				                                  FacebookLoginFinished,
				                                  FacebookLoginFailed);
			}
		}
		
		private void FacebookLoginFinished(User user)
		{
			facebookLogin = null;
			Debug.Log("Facebook auto login completed, connecting user");
			TurboNet.instance.ConnectUser(user);
			done = true;
		}
		
		private void FacebookLoginFailed(ResponseStatus status, string errorMessage)
		{
			TurboNet turboNet = TurboNet.instance;
			facebookLogin = null;
			// TurboNet handles the status first. The check below then reads the state that
			// handling left behind to decide between retrying and giving up.
			turboNet.HandleFacebookFailure(status);
			
			//If we need to relogin again the user object will exist again, and still have FacebookCredentials
			if (turboNet.IsAuthenticated() && turboNet.user.GetCredentials<FacebookCredentials>() != null)
			{
				ScheduleRetry();
			}
			else
			{
				Debug.LogWarning("Facebook auto login failed: " + errorMessage);
				done = true;
			}
		}
		
		/// <summary>
		/// Only arms the timer; the actual retry happens in a later Poll.
		/// </summary>
		private void ScheduleRetry()
		{
			Debug.Log("Facebook auto login failed and will be retried in " + RetrySeconds + " seconds.");
			retryLogin = true;
			lastRetryTime = DateTime.UtcNow;
		}
		
		public bool IsDone()
		{
			return done;
		}

		public void Poll()
		{
			if (retryLogin)
			{
				// The retry fires once TimeUtil.IsUpToDate no longer holds for lastRetryTime with
				// RetrySeconds. The flag is cleared first so it fires only once.
				if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetryTime, RetrySeconds))
				{
					retryLogin = false;
					
					// If either fetch is missing, both are requested again; if both values are
					// known, only the login step is repeated.
					if (!hasFetchedFacebookId || !hasFetchedFacebookAppId)
					{
						FetchFacebookCredentials();
					}
					else
					{
						CheckLoginWithFacebook();
					}
				}
			}
			
			// Runs after the retry check, so a request restarted above is polled in the same call.
			if (fbRequestHandler != null)
			{
				fbRequestHandler.Poll();
			}
			
			if (facebookLogin != null)
			{
				facebookLogin.Poll();
			}
		}
	}
}
