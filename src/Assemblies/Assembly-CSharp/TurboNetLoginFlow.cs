/*
 * Drives an interactive sign-in as a chain of popups and callbacks: a provider choice (Facebook,
 * Twitter or Google Play), a profile download, country detection and a nation choice when the
 * profile has none, a username prompt when the user has none, saving user data, and finally a
 * forced progress synchronization. Each step starts the next from its success callback, so the
 * callbacks fix the order. The client and forcedSync fields hold the network work in progress, and
 * the owner must call Poll repeatedly for their callbacks to fire. Once the provider popup has
 * opened, failures and cancels return to it. After that, onCancelled fires only from its cancel
 * button, and onFailure only when a failure happens before that popup was ever shown.
 */
using System;
using Drasania.Net;
using UnityEngine;

public class TurboNetLoginFlow : Drasania.Net.Pollable
{
	private Action onSuccess;

	private Action onFailure;

	private Action onCancelled;

	private GameObject attachee;

	private global::Drasania.Net.User user;

	private global::Drasania.Net.FacebookFriendManager fbFriendManager;

	private global::Drasania.Net.TwitterFriendManager twFriendManager;

	private global::Drasania.Net.DummyFriendManager gpFriendManager;

	private global::Drasania.Net.Nation nation;

	private global::Drasania.Net.Region region;

	private PublicProfile profile;

	private AuthenticatedClient client;

	private ForcedSynchronization forcedSync;

	/// <summary>
	/// Set once the provider popup has been shown. From then on, LoginFailed and LoginCancelled
	/// reopen that popup instead of calling the caller's delegates.
	/// </summary>
	private bool didOpenLoginFlowFirst;

	private string openedFromMenu;

	/// <summary>
	/// Label built by TrackLoginStart; for example, openedFromMenu "settings" on an unauthenticated
	/// first attempt gives "login.from_settings.first".
	/// </summary>
	private string loginType;

	/// <summary>
	/// Each step overwrites this, so it holds only the latest stage reached.
	/// </summary>
	private string loginStage;

	private AvatarManager avatarManager;

	/// <summary>
	/// When true, a successful flow ends on the attach popup, whose done button receives onSuccess;
	/// when false, onSuccess runs at once.
	/// </summary>
	public bool showAttachPopup = true;

	/// <summary>
	/// One activity popup is reused by every waiting step, each showing it with its own text and
	/// hiding it before pushing popups or alerts.
	/// </summary>
	private SharedActivityPopup activityPopup = new SharedActivityPopup();

	public TurboNetLoginFlow(GameObject attachee, string openedFromMenu, Action onSuccess, Action onFailure, Action onCancelled)
	{
		this.openedFromMenu = openedFromMenu;
		this.onSuccess = onSuccess;
		this.onFailure = onFailure;
		this.onCancelled = onCancelled;
		this.attachee = attachee;
	}

	/// <summary>
	/// Entry point: opens the provider popup as a first attempt.
	/// </summary>
	public void Start()
	{
		OpenLoginFlowFirst(false);
	}

	/// <summary>
	/// didFailOrCancel only changes the tracking label, to "restart" for an unauthenticated user.
	/// </summary>
	private void OpenLoginFlowFirst(bool didFailOrCancel)
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		TrackLoginStart(didFailOrCancel);
		LoginFlowFirst loginFlowFirst = instance.CreatePopup<LoginFlowFirst>("LoginFlowFirst");
		loginFlowFirst.onClickFacebook = LoginFacebook;
		loginFlowFirst.onClickTwitter = LoginTwitter;
		loginFlowFirst.onClickGooglePlay = delegate
		{
			LoginGooglePlay();
		};
		// Once the popup is open, this button is the only way the flow ends in onCancelled, since
		// later cancels return here.
		loginFlowFirst.onClickCancel = delegate
		{
			AbortLogin();
			if (onCancelled != null)
			{
				onCancelled();
			}
		};
		instance.Push(loginFlowFirst);
		didOpenLoginFlowFirst = true;
	}

	private void TrackLoginStart(bool didFailOrCancel)
	{
		TurboNet instance = MonoSingleton<TurboNet>.instance;
		string text = null;
		// Not authenticated gives "first", or "restart" after a failure or cancel; authenticated
		// but not intact gives "recover"; authenticated and intact gives "add".
		text = ((!instance.IsAuthenticated()) ? ((!didFailOrCancel) ? "first" : "restart") : ((!instance.IsAuthenticationIntact()) ? "recover" : "add"));
		loginType = "login.from_" + openedFromMenu + "." + text;
	}

	private void TrackLoginStage(string stage)
	{
		// The public Login methods can be called without Start, so a missing login type is filled
		// in as a first attempt.
		if (loginType == null)
		{
			TrackLoginStart(false);
		}
		loginStage = stage;
	}

	public void LoginFacebook()
	{
		TrackLoginStage("facebook");
		// The success callback keeps the user and the provider's friend manager for
		// LoginSuccessful, and failure and cancel go to the shared handlers; the Twitter and
		// Google Play methods follow the same pattern.
		FacebookLoginFlow.Login(attachee, activityPopup, delegate(global::Drasania.Net.User user, global::Drasania.Net.FacebookFriendManager fbFriendManager)
		{
			this.user = user;
			this.fbFriendManager = fbFriendManager;
			LoginMethodFinished();
		}, LoginFailed, LoginCancelled);
	}

	public void LoginTwitter()
	{
		TrackLoginStage("twitter");
		TwitterLoginFlow.Login(attachee, activityPopup, delegate(global::Drasania.Net.User user, global::Drasania.Net.TwitterFriendManager twFriendManager)
		{
			this.user = user;
			this.twFriendManager = twFriendManager;
			LoginMethodFinished();
		}, LoginFailed, LoginCancelled);
	}

	public void LoginGooglePlay()
	{
		TrackLoginStage("googleplay");
		GooglePlayLoginFlow.Login(attachee, activityPopup, delegate(global::Drasania.Net.User user, global::Drasania.Net.DummyFriendManager gpFriendManager)
		{
			this.user = user;
			this.gpFriendManager = gpFriendManager;
			LoginMethodFinished();
		}, LoginFailed, LoginCancelled);
	}

	private void LoginMethodFinished()
	{
		TrackLoginStage("load_profile");
		LoadProfile();
	}

	private void LoadProfile()
	{
		TurboNet instance = MonoSingleton<TurboNet>.instance;
		// An existing client is reused, so a retry after a failed download keeps it. Username
		// failures and AbortLogin clear it, which forces a new client built from the current user.
		client = client ?? new AuthenticatedClient(instance.game, instance.gameVersion, instance.platform, "0.7", user);
		profile = PublicProfile.GetMe();
		activityPopup.Show("Loading your profile...", LoginCancelled);
		// The download fills the local profile. A stored nation skips country detection and the
		// nation popup and goes straight to OnClickNationDone.
		client.GetUserData(delegate
		{
			if (profile.nation != null)
			{
				OnClickNationDone(profile.nation, profile.region);
			}
			else
			{
				DetectCountry();
			}
		}, delegate(ResponseStatus status, string errorMessage)
		{
			activityPopup.Hide();
			// Retry reruns this method; declining goes to LoginFailed and back to the provider
			// popup.
			AlertRetry(status, "Failed to download your profile.", errorMessage, LoadProfile);
		}, profile);
	}

	private void DetectCountry()
	{
		TrackLoginStage("detect_country");
		// An empty country code means no location yet, so detection runs behind a cancellable
		// activity popup; otherwise the nation popup opens at once.
		if (string.IsNullOrEmpty(MonoSingleton<CountryDetection>.instance.countryCode))
		{
			activityPopup.Show("Locating country...", delegate
			{
				MonoSingleton<CountryDetection>.instance.StopLocating();
				LoginCancelled();
			});
			MonoSingleton<CountryDetection>.instance.LocateNow(delegate
			{
				activityPopup.Hide();
				OpenLoginFlowNation();
			});
		}
		else
		{
			activityPopup.Hide();
			OpenLoginFlowNation();
		}
	}

	private void OpenLoginFlowNation()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		TrackLoginStage("select_nation");
		LoginFlowNation loginFlowNation = instance.CreatePopup<LoginFlowNation>("LoginFlowNation");
		loginFlowNation.onClickDone = OnClickNationDone;
		loginFlowNation.onClickCancel = LoginCancelled;
		instance.Push(loginFlowNation);
	}

	/// <summary>
	/// Stores the choice on the flow, for LoginSuccessful's profile copy, and on the downloaded
	/// profile, for SetUserData. A user who already has a username skips the prompt and saves that
	/// name again directly.
	/// </summary>
	private void OnClickNationDone(global::Drasania.Net.Nation nation, global::Drasania.Net.Region region)
	{
		this.nation = nation;
		this.region = region;
		profile.nation = nation;
		profile.region = region;
		if (user.username == null)
		{
			activityPopup.Hide();
			TrackLoginStage("select_username");
			OpenLoginFlowUsername();
		}
		else
		{
			OnClickUsernameDone(user.username);
		}
	}

	private void OpenLoginFlowUsername()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		LoginFlowUsername loginFlowUsername = instance.CreatePopup<LoginFlowUsername>("LoginFlowUsername");
		// Prefills the name with the Twitter handle, or else the Game Center alias; Twitter wins
		// when both exist.
		TwitterCredentials credentials = user.GetCredentials<TwitterCredentials>();
		GameCenterCredentials credentials2 = user.GetCredentials<GameCenterCredentials>();
		if (credentials != null)
		{
			loginFlowUsername.SetDefaultText(credentials.twitterHandle);
		}
		else if (credentials2 != null)
		{
			loginFlowUsername.SetDefaultText(credentials2.alias);
		}
		loginFlowUsername.onClickDone = OnClickUsernameDone;
		loginFlowUsername.onClickCancel = LoginCancelled;
		instance.Push(loginFlowUsername);
	}

	private void OnClickUsernameDone(string username)
	{
		TurboNet instance = MonoSingleton<TurboNet>.instance;
		client = client ?? new AuthenticatedClient(instance.game, instance.gameVersion, instance.platform, "0.7", user);
		activityPopup.Show("Saving your username...", LoginCancelled);
		// Two chained requests: UpdateUser claims the name, then SetUserData uploads the profile
		// with its nation and region. The local username is set only after both succeed.
		client.UpdateUser(username, delegate
		{
			AuthenticatedClient.RequestSucceededDelegate onSuccess = delegate
			{
				user.username = username;
				LoginSuccessful();
			};
			global::Drasania.Net.Client.RequestFailedDelegate onFailure2 = delegate(ResponseStatus status, string message)
			{
				activityPopup.Hide();
				// Dropping the client makes the next attempt build a fresh one.
				client = null;
				AlertRetry(status, "Failed to save your username.", message, OpenLoginFlowUsername);
			};
			client.SetUserData(onSuccess, onFailure2, profile);
		}, delegate(ResponseStatus status, string message)
		{
			activityPopup.Hide();
			client = null;
			// A taken name reopens the username popup with a plain alert instead of a retry
			// prompt.
			if (status == ResponseStatus.BELONGS_TO_OTHER_USER)
			{
				OpenLoginFlowUsername();
				Alert.Show("Username is not available.\nPlease pick another.", Alert.Type.Ok, null);
			}
			else
			{
				AlertRetry(status, "Failed to save your username.", message, OpenLoginFlowUsername);
			}
		});
	}

	private void OpenLoginFlowAttach(Action onClickDone)
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		LoginFlowAttach loginFlowAttach = instance.CreatePopup<LoginFlowAttach>("LoginFlowAttach");
		loginFlowAttach.Init(openedFromMenu);
		loginFlowAttach.onClickDone = onClickDone;
		instance.Push(loginFlowAttach);
	}

	/// <summary>
	/// WWW_ERROR replaces the friendly text with a connection message, and any other status is
	/// prefixed to the technical message. Without onCancel, declining goes to LoginFailed.
	/// </summary>
	private void AlertRetry(ResponseStatus status, string userFriendlyMessage, string errorMessage, Action onRetry, Action onCancel = null)
	{
		ResponseStatus responseStatus = status;
		if (responseStatus != ResponseStatus.WWW_ERROR)
		{
			errorMessage = status + ": " + errorMessage;
		}
		else
		{
			userFriendlyMessage = "It looks like you don't have an Internet connection.";
		}
		userFriendlyMessage += "\nWould you like to try again?";
		Alert.ShowError(userFriendlyMessage, errorMessage, Alert.Type.YesNo, delegate(MessagePopup popup, string action)
		{
			// Only this exact action string counts as retry; any other answer is treated as
			// declining.
			if (action == "是")
			{
				onRetry();
			}
			else if (onCancel == null)
			{
				LoginFailed();
			}
			else
			{
				onCancel();
			}
		});
	}

	private void LoginSuccessful()
	{
		// Installs whichever friend manager the chosen provider produced and connects the user. It
		// then copies the user, nation and region into the saved local profile before syncing.
		TurboNet instance = MonoSingleton<TurboNet>.instance;
		if (fbFriendManager != null)
		{
			instance.SetFacebookFriendManager(fbFriendManager, persistToDisk: true);
		}
		if (twFriendManager != null)
		{
			instance.SetTwitterFriendManager(twFriendManager, persistToDisk: true);
		}
		if (gpFriendManager != null)
		{
			instance.SetGooglePlayFriendManager(gpFriendManager, persistToDisk: true);
		}
		instance.ConnectUser(user);
		PublicProfile me = PublicProfile.GetMe();
		me.CopyFromUser(instance.user);
		me.nation = nation;
		me.region = region;
		me.UpdateModificationDateAndSave();
		GameAchievements.LoginTurboNet();
		TrackLoginStage("synchronize");
		SynchronizeProgress();
	}

	private void SynchronizeProgress()
	{
		TurboNet instance = MonoSingleton<TurboNet>.instance;
		client = client ?? new AuthenticatedClient(instance.game, instance.gameVersion, instance.platform, "0.7", user);
		// Unlike the earlier steps, no cancel action is passed here.
		activityPopup.Show("Synchronizing...", null);
		PublicProfile.GetMe();
		// These singletons are ensured before syncing; the success handler reads PrivateProfile,
		// Purchases and AchievementSystem.
		MonoSingleton<PrivateProfile>.EnsureExistance();
		MonoSingleton<AchievementSystem>.EnsureExistance();
		MonoSingleton<TurboNet>.instance.EnsureJamManagerExists();
		MonoSingleton<Purchases>.EnsureExistance();
		Synchronizer instance2 = MonoSingleton<Synchronizer>.instance;
		bool saveToDisk = true;
		Synchronizer.OnSyncSuccess onSuccess = delegate
		{
			PrivateProfile instance3 = MonoSingleton<PrivateProfile>.instance;
			Purchases instance4 = MonoSingleton<Purchases>.instance;
			bool flag = false;
			// Each provider the user is logged into grants 5 free rockets once, guarded by a
			// per-provider flag in the private profile. For example, a first login with both
			// Facebook and Twitter grants 10.
			if (user.IsLoggedIn<FacebookCredentials>())
			{
				if (!instance3.gotFacebookRockets)
				{
					instance3.gotFacebookRockets = true;
					instance3.UpdateModificationDateAndSave();
					instance4.AddFreeRockets(5, "facebook_login");
					instance4.Save();
					flag = true;
				}
			}
			if (user.IsLoggedIn<TwitterCredentials>())
			{
				if (!instance3.gotTwitterRockets)
				{
					instance3.gotTwitterRockets = true;
					instance3.UpdateModificationDateAndSave();
					instance4.AddFreeRockets(5, "twitter_login");
					instance4.Save();
					flag = true;
				}
			}
			if (user.IsLoggedIn<GameCenterCredentials>())
			{
				if (!instance3.gotGameCenterRockets)
				{
					instance3.gotGameCenterRockets = true;
					instance3.UpdateModificationDateAndSave();
					instance4.AddFreeRockets(5, "game_center_login");
					instance4.Save();
					flag = true;
				}
			}
			if (user.IsLoggedIn<GooglePlayCredentials>())
			{
				if (!instance3.gotGooglePlayRockets)
				{
					instance3.gotGooglePlayRockets = true;
					instance3.UpdateModificationDateAndSave();
					instance4.AddFreeRockets(5, "google_play_login");
					instance4.Save();
					flag = true;
				}
			}
			if (user.IsLoggedIn<GameCircleCredentials>() && !MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets)
			{
				MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets = true;
				MonoSingleton<PrivateProfile>.instance.UpdateModificationDateAndSave();
				MonoSingleton<Purchases>.instance.AddFreeRockets(5, "gamecircle_login");
				MonoSingleton<Purchases>.instance.Save();
				flag = true;
			}
			// When any grant happened and cloud sync is enabled, both changed records are uploaded
			// with empty callbacks, so their results do not alter the flow.
			if (flag && DebugSettings.instance.syncWithTurboCloud)
			{
				client.SetUserData(delegate
				{
				}, delegate(ResponseStatus s, string m)
				{
				}, MonoSingleton<PrivateProfile>.instance);
				client.SetUserData(delegate
				{
				}, delegate(ResponseStatus s, string m)
				{
				}, MonoSingleton<Purchases>.instance);
			}
			MonoSingleton<AchievementSystem>.instance.FullUnlockCheck(Achievements.DisplayMode.Notification);
			MonoSingleton<ExternalAchievementService>.instance.VerifyAchievements();
			FinishLoginFlow();
		};
		Synchronizer.OnSyncFailure onFailure = delegate(ResponseStatus status, string message)
		{
			activityPopup.Hide();
			// Declining a sync retry still finishes the flow; LoginSuccessful has already
			// connected the user.
			AlertRetry(status, "Failed to synchronize your progress.", message, SynchronizeProgress, FinishLoginFlow);
		};
		// The handle is kept so Poll can advance the sync.
		forcedSync = instance2.ForceSynchronization(saveToDisk, onSuccess, onFailure, null);
	}

	private void FinishLoginFlow()
	{
		activityPopup.Hide();
		MonoSingleton<TurboNet>.instance.UploadSocialAvatar();
		// With the attach popup, onSuccess goes to its done button instead of being called here.
		if (showAttachPopup)
		{
			OpenLoginFlowAttach(onSuccess);
		}
		else if (onSuccess != null)
		{
			onSuccess();
		}
	}

	/// <summary>
	/// After Start this reopens the provider popup, so onFailure is reached only when that popup
	/// was never shown.
	/// </summary>
	private void LoginFailed()
	{
		if (didOpenLoginFlowFirst)
		{
			OpenLoginFlowFirst(true);
		}
		else if (onFailure != null)
		{
			onFailure();
		}
	}

	private void LoginCancelled()
	{
		// Unlike LoginFailed, cancelling first tears down state and signs out of the provider
		// SDKs.
		AbortLogin();
		if (didOpenLoginFlowFirst)
		{
			OpenLoginFlowFirst(true);
		}
		else if (onCancelled != null)
		{
			onCancelled();
		}
	}

	/// <summary>
	/// Drops the client and sync so Poll stops advancing them, and signs out of Facebook and
	/// Twitter when logged in. The user field itself is kept.
	/// </summary>
	private void AbortLogin()
	{
		activityPopup.Hide();
		client = null;
		forcedSync = null;
		if (user != null)
		{
			if (user.IsLoggedIn<FacebookCredentials>())
			{
				FacebookSDK.Logout();
			}
			if (user.IsLoggedIn<TwitterCredentials>())
			{
				TwitterSDK.Logout();
			}
		}
		nation = null;
		region = null;
	}

	/// <summary>
	/// The owner must call this regularly; it is the only place the client and forced sync are
	/// advanced.
	/// </summary>
	public void Poll()
	{
		if (client != null)
		{
			client.Poll();
		}
		if (forcedSync != null)
		{
			forcedSync.Poll();
		}
	}
}
