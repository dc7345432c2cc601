/*
 * Drives the account settings screen: it shows the username and the Facebook, Twitter and Google
 * Play connection buttons, starts login flows, and lets the player pick a profile picture from
 * avatars gathered from several sources. Start sets up the default avatar, then draws the buttons,
 * opens a login flow when the player is not authenticated, and begins loading avatars. Update
 * polls the avatar manager and any active login flow every frame, and redraws the buttons only
 * when a cached connection flag differs from TurboNet's live state. Leaving through DoBack first
 * saves a changed avatar choice, and logging out forces a cloud sync before the user is
 * disconnected.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Drasania.Net;

public class AccountSettingsMenu : Menu
{
	[SerializeField]
	private LoginMethod twitterMethod;
	
	[SerializeField]
	private LoginMethod facebookMethod;
	
	[SerializeField]
	private LoginMethod vendorSpecificMethod;

	[SerializeField]
	private UILabel usernameLabel;

	[SerializeField]
	private UITexture avatar;

	[SerializeField]
	private UISprite avatarIcon;

	[SerializeField]
	private GameObject avatarSelector;

	[SerializeField]
	private UIButton avatarNextArrow;

	[SerializeField]
	private UIButton avatarLastArrow;

	[SerializeField]
	private GameObject avatarLoading;

	[SerializeField]
	private GameObject avatarRetryButton;

	[SerializeField]
	private UILabel avatarUsageInfo;

	/// <summary>
	/// Cached connection state that Update compares against TurboNet each frame;
	/// UpdateConnectionStatus draws from these cached values, not from live queries.
	/// </summary>
	private bool isAuthenticated;

	private bool isConnectedToFacebook;
	
	private bool isConnectedToTwitter;
	
	private bool isConnectedToVendorSpecific;

	private TurboNetLoginFlow login;

	private ForcedSynchronization forcedSync;

	/// <summary>
	/// Counts finished avatar requests against numAvatarsToAdd; readyToShowAvatars stays false
	/// until every request has been issued, so an early callback cannot reveal a half-filled
	/// selector.
	/// </summary>
	private int numAddedAvatars;

	private int numAvatarsToAdd;

	private bool readyToShowAvatars;
	
	private int avatarIndex;
	
	private Texture2D currentAvatarTexture;
	
	private Texture2D defaultAvatarTexture;

	private AvatarManager avatarManager;
	
	/// <summary>
	/// Keyed by negated priority so that ascending order puts the highest priority first: the
	/// profile avatar (key -4), then Facebook (-3), Twitter (-2), Google Play (-1) and the default
	/// picture (0). avatarIndex indexes Values.
	/// </summary>
	private SortedList<int, AvatarGroup> availableAvatars = new SortedList<int, AvatarGroup>();
	
	/// <summary>
	/// Pairs an avatar texture with the sprite name of its source icon; the icon is null for the
	/// profile and default pictures.
	/// </summary>
	private class AvatarGroup
	{
		public Texture2D texture;
		
		public string icon;
		
		public AvatarGroup(Texture2D texture, string icon)
		{
			this.texture = texture;
			this.icon = icon;
		}
	}
	
	protected override void Start()
	{
		base.Start();
		
		// Setup default avatar (same as no avatar chosen).
		defaultAvatarTexture = GameResources.LoadTexture("default_profile_picture");
		avatar.mainTexture = defaultAvatarTexture;

		string vendor = null;
		vendor = "google";

		if(vendor == null)
		{
			vendorSpecificMethod.button.gameObject.SetActive(false);
			vendorSpecificMethod = null;
		}
		else
		{
			vendorSpecificMethod.button.gameObject.SetActive(true);
			vendorSpecificMethod.icon.spriteName = vendor;
		}

		// Runs while the cached flags are still false, so the buttons start in the disconnected
		// state until the first Update sees a difference.
		UpdateConnectionStatus();
		PopupLogin();
		RefreshAvatars();
	}


	protected override void OnClickBack()
	{
		DoBack();
	}
	
	protected override void DoBack()
	{
		// Only a visible selector can hold a new choice; otherwise the menu closes at once.
		if (avatarSelector.gameObject.activeSelf)
		{
			AvatarGroup avatar = availableAvatars.Values[avatarIndex];
			// Only save when avatar has changed.
			if(avatar.texture != currentAvatarTexture)
			{
				ActivityPopup.Show("Saving...", null);
				// Choosing the default picture clears the stored avatar instead of uploading the
				// default texture. Both paths close the Saving popup and leave the menu, on
				// success and on error alike.
				if(avatar.texture == defaultAvatarTexture)
				{
					avatarManager.ClearAvatar(() => 
                    {
						MonoSingleton<PopupSystem>.instance.Pop(null);
						base.DoBack();
                    }, (error) => 
                    {
						MonoSingleton<PopupSystem>.instance.Pop(null);
						Alert.ShowError("Your profile picture couldn't be saved. Please check your Internet connection.", error);
						Debug.LogError(error);
						base.DoBack();
                    });
				}
				else
				{
					avatarManager.UploadAvatar(avatar.texture, () => 
                    {
						MonoSingleton<PopupSystem>.instance.Pop(null);
						base.DoBack();
                    }, (error) => 
                    {
						MonoSingleton<PopupSystem>.instance.Pop(null);
						Alert.ShowError("Your profile picture couldn't be saved. Please check your Internet connection.", error);
						Debug.LogError(error);
						base.DoBack();
                    });
				}
				
				// Returning here keeps the menu open until the save callback calls base.DoBack.
				return;
			}
		}
		
		base.DoBack();
	}
	
	private void RefreshAvatars()
	{
		// Hides every avatar widget and empties the list first, so an unauthenticated player sees
		// none of them.
		avatarSelector.SetActive(false);
		avatarLoading.SetActive(false);
		avatarRetryButton.SetActive(false);
		avatarUsageInfo.gameObject.SetActive(false);
		availableAvatars.Clear();
		
		if (!TurboNet.instance.IsAuthenticated())
		{
			return;
		}
		
		avatarLoading.SetActive(true);
		
		// Each refresh gets a fresh manager and fresh counters; the retry button calls this method
		// again to restart all downloads.
		avatarManager = new AvatarManager();
		avatarIndex = 0;
		currentAvatarTexture = defaultAvatarTexture;
		numAddedAvatars = 0;
		numAvatarsToAdd = 0;
		readyToShowAvatars = false;
		PublicProfile userProfile = PublicProfile.GetMe();
		// Each request raises numAvatarsToAdd before it starts, and each callback ends in
		// AddAvatar, which raises numAddedAvatars.
		numAvatarsToAdd++;
		avatarManager.GetAvatar(userProfile, (avatar) =>
		{
			Texture2D avatarTexture = avatar.texture;
			// Example: a player who never chose an avatar gets no texture back, so the else branch
			// counts and adds the default at key 0. currentAvatarTexture stays the default, and
			// AddAvatar with a null texture only counts. A chosen avatar with no texture puts the
			// default at key -4 instead.
			if (avatar.hasChosenAvatar && avatarTexture == null) // Also covers default avatar
			{
				avatarTexture = defaultAvatarTexture;
			}
			else
			{
				// This extra count is added before its AddAvatar, so the totals stay balanced even
				// if this callback arrives last.
				numAvatarsToAdd++;
				AddAvatar(defaultAvatarTexture, null, 0);
			}
			
			if (avatarTexture != null)
			{
				currentAvatarTexture = avatarTexture;
			}

			AddAvatar(avatarTexture, null, 4);
		});
		
		// Facebook is queried only when the profile has an id and Facebook credentials are logged
		// in. Twitter below needs only the id, and Google Play is always queried.
		if (!String.IsNullOrEmpty(userProfile.facebookId) && TurboNet.instance.IsLoggedIn<FacebookCredentials>())
		{
			numAvatarsToAdd++;
			avatarManager.GetFacebookAvatar(userProfile.facebookId, (avatar) =>
			{
				AddAvatar(avatar.texture, "facebook", 3);
			});
		}

		if (!String.IsNullOrEmpty(userProfile.twitterId))
		{
			numAvatarsToAdd++;
			avatarManager.GetTwitterAvatar(userProfile.twitterId, (avatar) =>
			{
				AddAvatar(avatar.texture, "twitter", 2);
			});
		}
		
		numAvatarsToAdd++;
		avatarManager.GetGooglePlayAvatar((avatar) =>
		{
			AddAvatar(avatar.texture, "google", 1);
		});
		
		// Set after all requests are issued; the direct call covers callbacks that already
		// completed before this point.
		readyToShowAvatars = true;
		ShowAvatarsIfDownloaded();
	}
	
	private void AddAvatar(Texture2D texture, string icon, int priority)
	{
		if (texture != null)
		{
			// A null texture is skipped but still counted as done.
			availableAvatars.Add(-priority, new AvatarGroup(texture, icon));
		}
		
		numAddedAvatars++;
		
		ShowAvatarsIfDownloaded();
	}
	
	private void ShowAvatarsIfDownloaded()
	{
		// Waits until every issued request has reported back.
		if (!readyToShowAvatars || numAddedAvatars < numAvatarsToAdd)
		{
			return;
		}
		
		avatarSelector.SetActive(true);
		avatarLoading.SetActive(false);
		avatarRetryButton.SetActive(false);
		
		// The arrows and the usage hint appear only when there is more than one avatar to switch
		// between.
		bool selectGroupIsEnabled = (availableAvatars.Count > 1);
		avatarNextArrow.gameObject.SetActive(selectGroupIsEnabled);
		avatarLastArrow.gameObject.SetActive(selectGroupIsEnabled);
		avatarUsageInfo.gameObject.SetActive(selectGroupIsEnabled);
		
		UpdateCurrentAvatar();
	}
	
	private void UpdateCurrentAvatar()
	{
		// avatarIndex must lie within availableAvatars; the navigation handlers wrap it.
		AvatarGroup avatarGroup = availableAvatars.Values[avatarIndex];
		avatar.mainTexture = avatarGroup.texture;
		avatar.gameObject.SetActive(avatarGroup.texture != null);
		
		// A null icon keeps the previous sprite name but hides the icon.
		if (avatarGroup.icon != null)
		{
			avatarIcon.spriteName = avatarGroup.icon;
		}
		
		avatarIcon.enabled = (avatarGroup.icon != null);
	}
	
	private void OnClickRetryAvatarDownload()
	{
		RefreshAvatars();
	}
	
	private void PopupLogin()
	{
		if (!TurboNet.instance.IsAuthenticated())
		{
			// A successful login refreshes the avatars; the other two outcomes leave the menu.
			login = new TurboNetLoginFlow(base.gameObject, "account_settings", () =>
			{
				RefreshAvatars();
			}, 
			() => {
				DoBack();
			}, 
			() => {
				DoBack();
			});
			login.Start();
		}
	}

	private void OnClickFacebook()
	{
		// When connected, ask for confirmation and then hard log out. The labels update on a later
		// Update, once the flags change. When not connected, start a Facebook-only login with the
		// attach popup suppressed.
		if (CheckFacebookLogin())
		{
			string whichOne = TurboNet.instance.user.GetCredentials<FacebookCredentials>().name;
			Alert.Show("Would you like to disconnect your Facebook account " + whichOne + "?", Alert.Type.YesNo, (popup, action) =>
			{
				// The disconnect runs only for this action id from the yes/no alert.
				if (action == "是")
				{
					TurboNet.instance.LogOutHard<FacebookCredentials>();
				}
			});
		}
		else
		{
			login = new TurboNetLoginFlow(base.gameObject, "account_settings", () =>
			{
				login = null;
				Alert.Show("You're now connected with Facebook.", Alert.Type.Ok);
				RefreshAvatars();
			}, LoginCancelled, LoginCancelled);
			login.showAttachPopup = false;
			login.LoginFacebook();
		}
	}

	private void OnClickConnectTwitter()
	{
		// Twitter offers no disconnect here, and UpdateConnectionStatus disables its button once
		// it is connected.
		if (TurboNet.instance.IsLoggedIn<TwitterCredentials>())
		{
			Debug.Log("Already logged in");
		}
		else
		{
			login = new TurboNetLoginFlow(base.gameObject, "account_settings", () =>
			{
				login = null;
				Alert.Show("You're now connected with Twitter.", Alert.Type.Ok);
				RefreshAvatars();
			}, LoginCancelled, LoginCancelled);
			login.showAttachPopup = false;
			login.LoginTwitter();
		}
	}

	private void OnClickConnectVendorSpecific()
	{
		// Disconnecting Google Play also signs out of Play Games services.
		if (CheckVendorSpecificLogin())
		{
			string vendor = TurboNet.instance.user.GetCredentials<GooglePlayCredentials>().alias;
			Alert.Show("Would you like to disconnect your Google Play account " + vendor + "?", Alert.Type.YesNo, (popup, action) =>
			{
				if (action == "是")
				{
					TurboNet.instance.LogOutHard<GooglePlayCredentials>();
					PlayGameServices.signOut();
				}
			});
		}
		else
		{
			login = new TurboNetLoginFlow(base.gameObject, "account_settings", () =>
			{
				login = null;
				Alert.Show("You're now connected with Google Play.", Alert.Type.Ok);
				RefreshAvatars();
			}, LoginCancelled, LoginCancelled);
			login.showAttachPopup = false;
			login.LoginGooglePlay();
		}
	}
	
	private void OnClickFindFriend()
	{
		if (TurboNet.instance.IsAuthenticated())
		{
			MonoSingleton<PopupSystem>.instance.Push("FindFriend");
		}
	}
	
	private void OnClickPreviousAvatar()
	{
		// Wraps to the last entry: with 3 avatars, index 0 becomes -1 and then 2.
		--avatarIndex;
		
		if (avatarIndex < 0)
		{
			avatarIndex = availableAvatars.Count - 1;
		}
		
		UpdateCurrentAvatar();
	}
	
	private void OnClickNextAvatar()
	{
		// Wraps forward: with 3 avatars, 2 becomes (2+1)%3 = 0.
		avatarIndex = (avatarIndex + 1) % availableAvatars.Count;
		
		UpdateCurrentAvatar();
	}
	
	private void OnClickChangeUsername()
	{
		Alert.Show("Not yet implemented", Alert.Type.Ok);
	}
	
	private void OnClickChangeCountryRegion()
	{
		Alert.Show("Not yet implemented", Alert.Type.Ok);
	}

	/// <summary>
	/// Clearing login stops Update from polling the abandoned flow.
	/// </summary>
	private void LoginCancelled()
	{
		login = null;
	}

	private void OnLogoutSyncSuccess()
	{
		forcedSync = null;

		// The sync succeeded, so close the progress popup before swapping the user.
		MonoSingleton<PopupSystem>.instance.Pop(null);
		SwapUser();
	}

	private void OnLogoutSyncFailure(ResponseStatus status, string errorMessage)
	{
		forcedSync = null;
		// Pops only when the activity popup is still on top, so that a different popup is not
		// closed.
		if (MonoSingleton<PopupSystem>.instance.Peek() is ActivityPopup)
			MonoSingleton<PopupSystem>.instance.Pop(null);

		Alert.Callback callback = (popup, action) => 
		{
			switch(action)
			{
				case "logout":
                    SwapUser();
			        break;
				case "cancel":
					break;
				default:
					Debug.LogError("no action specified for " + action);
					break;
			}
		};
		// Log out still swaps the user; Cancel, which is also the default action id, leaves
		// everything as it is.
		Alert.Show("Could not upload progress!", "Could not upload current progress, logging out now would mean that you might lose some progress.\nDo you still want to log out?",
				   callback, false, defaultActionId: "cancel", buttons: new Alert.Button[] {
		                           new Alert.Button("Log out", "logout"),
		                           new Alert.Button("Cancel", "cancel") });
	}

	private void CancelPopup(ActivityPopup popup)
	{
		// Cancelling the progress popup is treated as a failed sync, so the player gets the same
		// choice about risking lost progress.
		OnLogoutSyncFailure(ResponseStatus.FAILED, "Cancelled");
	}

    private void SwapUser()
    {
        // After disconnecting, PopupLogin starts a fresh login flow if TurboNet no longer reports
        // an authenticated user.
        TurboNet.instance.DisconnectUser();
        PopupLogin();
    }
	
	private void OnClickSwapUser()
	{
		Alert.Callback callback = (popup, action) => 
		{
			switch (action)
			{
			case "logout":
				// Logging out first forces a sync without saving to disk; the result goes to
				// OnLogoutSyncSuccess or OnLogoutSyncFailure.
				ActivityPopup.Show("Logout progress", CancelPopup);
				
				bool saveToDisk = false;
				Synchronizer.instance.ForceSynchronization(saveToDisk, OnLogoutSyncSuccess, OnLogoutSyncFailure);
				
				break;
			case "cancel":
				break;
			default:
				Debug.LogError("no action specified for " + action);
				break;
			}
		};
		Alert.Show("Are you sure you want to log out?", "All progress will be wiped on this device and you will have to log in again to restore your progress from the cloud.", callback, false, defaultActionId: "cancel", buttons: new Alert.Button[] {
			new Alert.Button("Log out", "logout"),
			new Alert.Button("Cancel", "cancel")
		});
	}

	private bool CheckFacebookLogin()
	{
		TurboNet turbonet = TurboNet.instance;
		return turbonet.IsLoggedIn<FacebookCredentials>();
	}
	
	private bool CheckVendorSpecificLogin()
	{
		TurboNet turbonet = TurboNet.instance;
		// Counts as connected only when TurboNet holds Google Play credentials and the game
		// service binding reports an authenticated player.
		return turbonet.IsLoggedIn<GooglePlayCredentials>() && GameService.Binding.isPlayerAuthenticated;
	}

	protected override void Update()
	{
		base.Update();

		TurboNet turbonet = TurboNet.instance;

		if (avatarManager != null)
		{
			// If the manager is retrying before the selector has appeared, the loading indicator
			// is replaced by the retry button.
			if (avatarManager.isRetrying && !avatarSelector.gameObject.activeSelf)
			{
				avatarLoading.SetActive(false);
				avatarRetryButton.SetActive(true);
			}
			
			avatarManager.Poll();
		}
		
		if (login != null)
		{
			login.Poll();
		}

		if (forcedSync != null)
		{
			forcedSync.Poll();
		}
		
		bool connectedFacebook = CheckFacebookLogin();

		bool connectedVendorSpecific = CheckVendorSpecificLogin();

		// Redraws only on change, so the labels are not reset every frame.
		if(turbonet.IsAuthenticated() != isAuthenticated || connectedFacebook != isConnectedToFacebook || 
		   turbonet.IsLoggedIn<TwitterCredentials>() != isConnectedToTwitter || connectedVendorSpecific != isConnectedToVendorSpecific)
		{
			isAuthenticated = turbonet.IsAuthenticated();

			isConnectedToFacebook = connectedFacebook;

			isConnectedToTwitter = turbonet.IsLoggedIn<TwitterCredentials>();

			isConnectedToVendorSpecific = connectedVendorSpecific;
			
			UpdateConnectionStatus();
		}
	}

	private void UpdateConnectionStatus()
	{
		TurboNet turbonet = TurboNet.instance;

		usernameLabel.gameObject.SetActive(isAuthenticated);
		twitterMethod.button.isEnabled = !isConnectedToTwitter;

		if (isAuthenticated)
		{
			usernameLabel.text = TurboNet.instance.user.username;
		}

		if (isConnectedToFacebook)
		{
			facebookMethod.label.text = "Disconnect\n" + TurboNet.instance.user.GetCredentials<FacebookCredentials>().name;
		}
		else
		{
			facebookMethod.label.text = "Connect";
		}

		if (isConnectedToTwitter)
		{
			twitterMethod.label.text = "@" + TurboNet.instance.user.GetCredentials<TwitterCredentials>().twitterHandle;
		}
		else
		{
			twitterMethod.label.text = "Connect";
		}
		
		// The vendor button stays enabled in both states, because it either connects or
		// disconnects.
		if(isConnectedToVendorSpecific)
		{
			string username = turbonet.user.GetCredentials<GooglePlayCredentials>().alias;
			vendorSpecificMethod.label.text = "Disconnect\n" + username;
			vendorSpecificMethod.button.isEnabled = true;
		}
		else
		{
			vendorSpecificMethod.label.text = "Connect";
			vendorSpecificMethod.button.isEnabled = true;
		}
	}
	
	/// <summary>
	/// Serializable so that each login method's label, button and icon can be assigned together in
	/// the Inspector.
	/// </summary>
	[Serializable]
	public class LoginMethod
	{
		public UILabel label;
		public UIButton button;
		public UISprite icon;
	}
}
