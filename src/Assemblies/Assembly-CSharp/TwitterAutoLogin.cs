/*
 * Restores a saved Twitter sign-in without any popups. It copies the Twitter SDK tokens into the
 * user's credentials, loads the saved friend list, and verifies the credentials against the
 * Twitter API. It then logs in to the game service with them and connects the user. Requests run
 * through handler objects that advance only when Poll is called, and Poll also times retries
 * against lastRetryTime. IsDone turns true when the SDK session is missing, when the account or
 * service user changed, when a failure leaves the user logged out, or after a one-time avatar
 * check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	public class TwitterAutoLogin : Pollable
	{
		/// <summary>
		/// Gated by a PlayerPrefs flag. If the current avatar is exactly 48 by 48, it fetches the
		/// Twitter avatar and uploads it, setting the flag only after a successful upload.
		/// </summary>
		private class FixAvatarHack : Pollable
		{
			private const string playerPrefsKey = "twitter_avatar_reuploaded";

			private AvatarManager avatarManager;

			public FixAvatarHack(Action onDone)
			{
				// When the flag is already set, onDone runs synchronously inside the constructor.
				if (PlayerPrefs.GetInt("twitter_avatar_reuploaded", 0) == 0)
				{
					TryFixTwitterAvatar(onDone);
				}
				else
				{
					onDone();
				}
			}

			public void Poll()
			{
				if (avatarManager != null)
				{
					avatarManager.Poll();
				}
			}

			private void TryFixTwitterAvatar(Action onDone)
			{
				PublicProfile profile = PublicProfile.GetMe();
				avatarManager = new AvatarManager();
				avatarManager.GetAvatar(profile, delegate(Avatar currentAvatar)
				{
					// A missing texture or any other size finishes without uploading and without
					// setting the flag, so the check runs again on the next auto login.
					if (currentAvatar.texture != null && currentAvatar.texture.width == 48 && currentAvatar.texture.height == 48)
					{
						avatarManager.GetTwitterAvatar(profile.twitterId, delegate(Avatar twitterAvatar)
						{
							avatarManager.UploadAvatar(twitterAvatar.texture, delegate
							{
								PlayerPrefs.SetInt("twitter_avatar_reuploaded", 1);
								PlayerPrefs.Save();
								onDone();
							}, delegate
							{
								onDone();
							});
						});
					}
					else
					{
						onDone();
					}
				});
			}
		}

		/// <summary>
		/// Delay after an ordinary failure; rate limiting uses the longer delay below.
		/// </summary>
		private const float RetrySeconds = 5f;

		private const float RetryRateLimitExceededSeconds = 300f;

		private bool done;

		private bool retryLogin;

		private DateTime lastRetryTime;

		/// <summary>
		/// Set by ScheduleRetry to either 5 or 300 seconds.
		/// </summary>
		private float retryDelaySeconds = RetrySeconds;

		private global::Drasania.Net.TwitterCredentials credentials;

		private global::Drasania.Net.TwitterRequestHandler requestHandler;

		private global::Drasania.Net.TwitterLogin twitterLogin;

		private FixAvatarHack fixAvatarHack;

		public TwitterAutoLogin()
		{
		}

		public void Login(global::Drasania.Net.User user, string friendsFile)
		{
			credentials = user.GetCredentials<global::Drasania.Net.TwitterCredentials>();
			// Without an SDK session the saved tokens cannot be refreshed, so only the Twitter
			// credentials are logged out and the flow ends.
			if (TwitterSDK.IsLoggedIn())
			{
				credentials.accessToken = TwitterSDK.oauthToken;
				credentials.accessTokenSecret = TwitterSDK.oauthTokenSecret;
				// A missing friends file yields an empty manager for this user. Either way, it is
				// installed with persistToDisk false.
				TwitterFriendManager twitterFriendManager = TwitterFriendManager.Load(friendsFile, user);
				if (twitterFriendManager == null)
				{
					twitterFriendManager = new TwitterFriendManager(user, null);
				}
				twitterFriendManager.LogFriends();
				MonoSingleton<TurboNet>.instance.SetTwitterFriendManager(twitterFriendManager, persistToDisk: false);
				VerifyCredentials();
			}
			else
			{
				Debug.LogWarning("TurboNet user has Twitter credentials but the user is not logged in to Twitter.");
				MonoSingleton<TurboNet>.instance.LogOut<global::Drasania.Net.TwitterCredentials>();
				done = true;
			}
		}

		private void VerifyCredentials()
		{
			requestHandler = new global::Drasania.Net.TwitterRequestHandler();
			requestHandler.SendRequest(HTTPRequestHandler.Method.GET, "account/verify_credentials.json?include_entities=false&skip_status=true", null, VerifyCredentialsFinished);
		}

		private void VerifyCredentialsFinished(bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
		{
			// Clearing the handler stops Poll from polling a finished request.
			requestHandler = null;
			if (success)
			{
				try
				{
					string requiredValue = dictionary.GetRequiredValue<string>("id_str");
					string requiredValue2 = dictionary.GetRequiredValue<string>("screen_name");
					// followers_count defaults to 0 when absent. If reading any value throws, the
					// catch below treats the response as a failure.
					int value = (int)dictionary.GetValue("followers_count", 0L);
					// A different Twitter id means another account is signed in to the SDK, so the
					// saved credentials are logged out instead of connected.
					if (credentials.twitterId != requiredValue)
					{
						Debug.LogWarning("User changed login from twitterId=" + credentials.twitterId + " to twitterId=" + requiredValue + " and will now be logged out.");
						MonoSingleton<TurboNet>.instance.LogOut<global::Drasania.Net.TwitterCredentials>();
						done = true;
						return;
					}
					bool flag = false;
					if (credentials.twitterHandle != requiredValue2)
					{
						Debug.Log("User changed Twitter handle from " + credentials.twitterHandle + " to " + requiredValue2 + ".");
						flag = true;
					}
					if (global::Drasania.Net.PowerUserNotification.IsPowerUser(value))
					{
						global::Drasania.Net.PowerUserNotification powerUserNotification = new global::Drasania.Net.PowerUserNotification(requiredValue, requiredValue2, value);
						if (!powerUserNotification.didSendEmail)
						{
							MonoSingleton<TurboNet>.instance.powerUserNotification = powerUserNotification;
						}
					}
					GamePrefs.numTwitterFollowers = value;
					LoginTwitterOnTurboNet();
					return;
				}
				catch (Exception ex)
				{
					Debug.LogWarning("Invalid Twitter response: " + ex.ToString());
					success = false;
				}
			}
			if (!success)
			{
				// Error code 88 is logged as a rate limit and retried after 300 seconds without
				// calling HandleTwitterFailure. Other errors go to HandleTwitterFailure, and a
				// 5-second retry follows only if the user is still logged in afterwards.
				if (errorCode == 88)
				{
					Debug.LogWarning("Rate limit exceeded in Twitter auto login.\n" + error);
					ScheduleRetry(RetryRateLimitExceededSeconds, error);
					return;
				}
				MonoSingleton<TurboNet>.instance.HandleTwitterFailure(error, errorCode);
				if (MonoSingleton<TurboNet>.instance.IsLoggedIn<global::Drasania.Net.TwitterCredentials>())
				{
					ScheduleRetry(RetrySeconds, error);
				}
				else
				{
					Debug.LogWarning("Twitter auto login failed: " + error);
					done = true;
				}
			}
		}

		private void LoginTwitterOnTurboNet()
		{
			twitterLogin = new global::Drasania.Net.TwitterLogin(MonoSingleton<TurboNet>.instance.game, MonoSingleton<TurboNet>.instance.gameVersion, MonoSingleton<TurboNet>.instance.platform, credentials, TurboNetTwitterLoginSuccessful, TurboNetTwitterLoginFailed);
		}

		private void TurboNetTwitterLoginSuccessful(global::Drasania.Net.User user)
		{
			TurboNet instance = MonoSingleton<TurboNet>.instance;
			twitterLogin = null;
			// Compares the service user id with the connected one, which is null when nobody is
			// connected. A mismatch logs out instead of switching users.
			string text = ((instance.user != null) ? instance.user.userId : null);
			if (text != user.userId)
			{
				Debug.LogWarning("User changed login from userId=" + text + " to userId=" + user.userId + " and will now be logged out.");
				instance.LogOut<global::Drasania.Net.TwitterCredentials>();
				done = true;
			}
			else
			{
				instance.ConnectUser(user);
				AutoLoginFinished();
			}
		}

		private void TurboNetTwitterLoginFailed(ResponseStatus status, string errorMessage)
		{
			TurboNet instance = MonoSingleton<TurboNet>.instance;
			twitterLogin = null;
			instance.HandleTwitterFailure(status);
			if (instance.IsLoggedIn<global::Drasania.Net.TwitterCredentials>())
			{
				ScheduleRetry(RetrySeconds, errorMessage);
			}
			else
			{
				Debug.LogWarning("Twitter auto login failed: " + errorMessage);
				done = true;
			}
		}

		private void AutoLoginFinished()
		{
			Debug.Log("Twitter auto login finished.");
			fixAvatarHack = new FixAvatarHack(delegate
			{
				done = true;
			});
		}

		/// <summary>
		/// Poll reads these values, and each call overwrites any earlier schedule.
		/// </summary>
		private void ScheduleRetry(float seconds, string message = "")
		{
			Debug.Log("Twitter auto login failed and will be retried in " + seconds + " seconds.\n" + message);
			retryLogin = true;
			retryDelaySeconds = seconds;
			lastRetryTime = DateTime.UtcNow;
		}

		public bool IsDone()
		{
			return done;
		}

		public void Poll()
		{
			// Once TimeUtil no longer reports lastRetryTime as up to date for retryDelaySeconds,
			// the retry restarts from credential verification, even when the failure came from the
			// service login.
			if (retryLogin && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetryTime, retryDelaySeconds))
			{
				retryLogin = false;
				VerifyCredentials();
			}
			if (requestHandler != null)
			{
				requestHandler.Poll();
			}
			if (twitterLogin != null)
			{
				twitterLogin.Poll();
			}
			if (fixAvatarHack != null)
			{
				fixAvatarHack.Poll();
			}
		}
	}
}
