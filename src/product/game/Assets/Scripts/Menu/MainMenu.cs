using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;
using System.IO;

public class MainMenu : Menu
{
	public const string preJamTutorial = "PreJamTutorial";
	public const string cancelJamTutorial = "CancelJamTutorial";

	[SerializeField]
	private MenuButton[] accountSettings;
	[SerializeField]
	private MenuButton[] googlePlay;
	[SerializeField]
	private MenuButton[] gameCenter;
	[SerializeField]
	private MenuButton[] gameCircle;
	public MenuButton rateUsButton;
	public GameObject jamNotificationBadge;
	[SerializeField]
	private UIButton jamButton;
	[SerializeField]
	private GameObject jamMultiplayerLabel;
	[SerializeField]
	private GameObject jamLabel;
	private Pollable jamButtonEvent;
	private GUIStyle style;
	private GUIStyle styleShadow;
	private long latestHideShowTicks = DateTime.MinValue.Ticks;
	private readonly long hideShowInterval = new TimeSpan(0, 0, 1).Ticks;
	private FileCacheListener cachedJamRoundListener;
	private TurboNetLoginFlow login;
	
	private static readonly string taskResetDivision = "reset-division-to-11";
	
	private bool hideHighresButton
	{
		get { return Platform.device.wantedQuality != Platform.Device.Quality.High || GameResources.isHighresPackLoaded
#if !TURBO_EXTRA_BUNDLES
			|| (DebugSettings.instance.debugAssetBundleLoading && !HighresAssets.isAvailable)
#endif
			; }
	}

	private float timeLastEasterEgg = 0.0f;

	[SerializeField]
	private GameObject[] easterEggs;
	[SerializeField]
	private GameObject hiResButton;
	[SerializeField]
	private GameObject cheatMoveToJamDiv11Button;
	[SerializeField]
	private GameObject challengeBadge;
	[SerializeField]
	private UILabel challengeBadgeNumber;

	private static bool isFirstEnter = true;

	private List<GameObject> activeEggs = new List<GameObject>();
	private bool isUsingEventButton;

	void Awake ()
	{
		timeLastEasterEgg = Time.time;
		LocalNotification.ClearBadge();
		if (hideHighresButton) 
		{
			hiResButton.SetActive(false);
		}
		cheatMoveToJamDiv11Button.SetActive(false);
		BetaPermission.instance.TrackTask(taskResetDivision);
	}
	
	public void OnClickDownloadHiRes()
	{
		StartCoroutine (DownloadHiRes ());
	}

	IEnumerator DownloadHiRes()
	{
		while (File.Exists(InstallAssets.skippedDownloadPath))
		{
			File.Delete(InstallAssets.skippedDownloadPath);
			yield return new WaitForEndOfFrame();
		}
		PublicProfile.DestroyMe();
		DestroyImmediate(PrivateProfile.instance);
		SceneLoader.Load(Scenes.installAssets,
		() =>
		{
			var jamEventManager = TurboNet.instance.jamEventManager;
			jamEventManager.DiscardAllTextures();
			Resources.UnloadUnusedAssets();
			GC.Collect();
		});
	}

	static bool hasAttemptedToResendCompletedAchievements = false;
	
	protected override void Start()
	{
		base.Start();
		style = new GUIStyle();
		style.font = GameResources.LoadFont("Fonts/DebugFont");
		style.normal.textColor = Color.white;
		styleShadow = new GUIStyle(style);
		styleShadow.normal.textColor = Color.black;
		FreeRocketManager.TryGetDailyFreeRocket();
		SetupEvent();

#if TURBO_EXTRA_BUNDLES
		GameResources.DownloadExtraBundles();
#endif
	}

	public override void OnEnter()
	{
		base.OnEnter();
		var profile = PrivateProfile.instance;
		var config = Config.instance;

		int? jamAttemptsRequirement = GameABTests.rateUsJamAttemptsRequirement;
		int jamAttempts = AchievementSystem.instance.GetVariable ("jam_attempts", 0);
		bool hasReachedJamRequirement = jamAttemptsRequirement.HasValue &&
			jamAttempts >= jamAttemptsRequirement.Value;

		bool hasUnratedCurrentVersion = profile.versionRated < 33554433;

		bool? hasShownRateUsOften =
			GameABTests.rateUsShownNumberOfTimes.HasValue
				? profile.rateUsShownNumberOfTimes >= GameABTests.rateUsShownNumberOfTimes.Value
				: default(bool?);

		bool shouldShowRateUsButton =
			hasUnratedCurrentVersion &&
			hasReachedJamRequirement &&
			hasShownRateUsOften != true;

		rateUsButton.gameObject.SetActive(shouldShowRateUsButton);
		if (shouldShowRateUsButton)
		{
			profile.IncreaseTimesRateButtonHasBeenShown();
		}
		
		var rateUsLabel = rateUsButton.GetComponentInChildren<UILabel>();
		if (profile.versionRated != 0 && rateUsLabel)
		{
			rateUsLabel.text = "Rate version " + Game.version;
		}

		timeLastEasterEgg = Time.time;
		if (isFirstEnter)
		{
			isFirstEnter = false;
			AdManager.instance.ShowAd("Start Game", null);
		}
		else
		{
			AdManager.instance.ShowAd("Back to Main", null);
		}
		if (TurboNet.instance.IsAuthenticated())
		{
			var numberOfChallenges = ChallengeController.instance.badges.totalNumberOfUpdates;
			challengeBadge.SetActive(numberOfChallenges > 0);
			challengeBadgeNumber.text = numberOfChallenges.ToString();
		}
		
		UpdateJamRoundBadge();
		
		if (config.isJoystickConnected && config.joystickType == Config.JoystickType.None)
		{
			if (!profile.HasSeen("hasAskedAboutGamepadConfigure"))
			{
				profile.DidSee("hasAskedAboutGamepadConfigure");
				Alert.Show("Game Controller", "I see that you have a game controller connected...\nDo you want to configure it now?", Alert.Type.YesNo, (popup, action) =>
				{
					if (action == "是")
					{
						var menuSystem = MenuSystem.instance;
						var options = menuSystem.CreateMenu<OptionsMenu>("Options");
						menuSystem.Push(menu => { options.OnClickGamepadSettings(); }, options);
					}
					else
					{
						Alert.Show("Remember: You can always configure your controllers from the Options menu", Alert.Type.Ok);
					}
				});
			}
		}

		SetupEventJamButton();
	}

	void SetupEvent()
	{
		var jamEventManager = TurboNet.instance.jamEventManager;

		jamButtonEvent = new EventMenuHelper.ButtonRestore(
			jamEventManager.cachedCurrentEvent,
			jamButton,
			"main_menu_jam_button_up_v2",
			"main_menu_jam_button_down_v2",
			() => { SetupEventJamButton(); }, 
			()=> 
			{
				jamMultiplayerLabel.SetActive(true);
				jamLabel.SetActive(true);
				
				// stop the pulsing animation
				var animation = jamButton.GetComponent<Animation>();
				if (animation) { animation.Stop(); }
			});

		// Poll once to pickup current state
		jamButtonEvent.Poll();
	}

	void SetupEventJamButton()
	{
		var jamEventManager = TurboNet.instance.jamEventManager;
		var evnt = jamEventManager.cachedCurrentEvent.Get();

		if (jamEventManager.IsAllEventDataLoaded(evnt) &&
			jamButton.sprite.atlas == jamEventManager.GetAtlas(evnt))
		{
			// disable these objects when bundle has been overridden
			jamMultiplayerLabel.SetActive(false);
			jamLabel.SetActive(false);
			
			// play the pulsing animation
			var animation = jamButton.GetComponent<Animation>();
			if (animation)
			{
				animation.Play();
			}
		}
	}
	
	void UpdateJamRoundBadge()
	{
		if (GamePrefs.lastEnteredJamRound == null || jamNotificationBadge == null)
		{
			return;
		}
		
		var turboNet = TurboNet.instance;
		jamNotificationBadge.SetActive(false);
		if (turboNet.IsAuthenticationIntact())
		{
			var cachedJamRound = turboNet.jamManager.cachedJamRound;
			var jamRound = cachedJamRound.Get();
			if (jamRound == null || jamRound.isClosed)
			{
				cachedJamRoundListener = new FileCacheListener((fileStatus, status, errorMessage) =>
				{
					cachedJamRoundListener = null;
					switch (status)
					{
					case FileCacheStatus.Success: 
						jamRound = cachedJamRound.Get();
						if (jamRound != null && GamePrefs.lastEnteredJamRound != null &&
							jamRound.roundNumber > GamePrefs.lastEnteredJamRound.Value)
						{
							jamNotificationBadge.SetActive(true);
						}
						break;
					case FileCacheStatus.Retrying: break;
					default: Debug.Log("Could not fetch Jam Round due to: " + errorMessage); break;
					}
				});
				cachedJamRound.MarkOutOfDate();
				cachedJamRound.RefreshNow(cachedJamRoundListener);
			}
			else
			{
				if (GamePrefs.lastEnteredJamRound != null &&
					jamRound.roundNumber > GamePrefs.lastEnteredJamRound.Value)
				{
					jamNotificationBadge.SetActive(true);
				}
			}
		}
	}

	void HideOrShowAchievementsButton(string playerId = null)
	{
		SetButtonsActive(googlePlay, false);
		SetButtonsActive(gameCircle, false);
		SetButtonsActive(gameCenter, true);
		
		bool showButtons = GameService.Binding.isPlayerAuthenticated;
		SetButtonsActive(accountSettings, false);
		SetButtonsActive(googlePlay, showButtons);
	}

	private void SetButtonsActive(MenuButton[] buttons, bool active)
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].gameObject.SetActive(active);
		}
	}

	public override void OnExit()
	{
		base.OnExit();
		for (int i = 0; i < activeEggs.Count; i++)
		{
			Destroy(activeEggs[i]);
		}
		activeEggs.Clear();
	}
	
	private void OnClickPlay()
	{
		int completeTracks;
		int acedTracks;
		Divisions.instance.CountCompletedTracks(out completeTracks, out acedTracks);
		if (completeTracks >= 1 || DebugSettings.instance.unlockAllTracks)
		{
			MenuSystem.instance.Push("GameMode");
		}
		else
		{
			GameMode.chosenMode = GameSystem.GameMode.Career;
			MenuSystem.instance.Push("DivisionSelect");
		}
	}
	
	public void OnClickJam()
	{
		var privateProfile = PrivateProfile.instance;
		
		if (!privateProfile.HasSeen(preJamTutorial))
		{
			MultiMessagePopup.Show(preJamTutorial, (popup, action) =>
			{
				PopupSystem.instance.Pop();
				PrivateProfile.instance.DidSee(preJamTutorial);
				Invoke("JamTryConnection", 0.01F);
			});
		}
		else
		{
			JamTryConnection();
		}
	}

	public void OnClickChallenges()
	{
		if (!TurboNet.instance.IsAuthenticationIntact())
		{
			login = new TurboNetLoginFlow(gameObject, "versus", () => { OnClickChallenges(); }, () => { }, () => { });
			login.Start();
		}
		else
		{
			ChallengeController.instance.OpenChallengeMode();
		}
	}

	void JamTryConnection()
	{
		if (!TurboNet.instance.IsAuthenticationIntact())
		{
			login = new TurboNetLoginFlow(gameObject, "jam", () => { JamTryConnection(); }, () => { }, () =>
			{
				if (!PrivateProfile.instance.HasSeen(cancelJamTutorial))
				{
					PrivateProfile.instance.DidSee(cancelJamTutorial);
					MultiMessagePopup.Show(cancelJamTutorial);
				}
			});
			login.Start();
		}
		else
		{
			var cachedJamRound = TurboNet.instance.jamManager.cachedJamRound;
			var jamRound = cachedJamRound.Get();
			if (jamRound == null || jamRound.isClosed)
			{
				ActivityPopup.Show("Contacting Server...", popup =>
				{
					cachedJamRoundListener = null;
				});
				cachedJamRoundListener = new FileCacheListener((fileStatus, status, errorMessage) =>
				{
					cachedJamRoundListener = null;
					PopupSystem.instance.Pop();
					switch (status)
					{
					case FileCacheStatus.Success: OpenJamMain(); break;
					case FileCacheStatus.Retrying: break;
					case FileCacheStatus.ConnectionFailed: Alert.ShowError("We couldn't connect to the Jam server. Please make sure you have an Internet connection and try again.", errorMessage); break;
					default: Alert.ShowError("Failed to open the Jam", errorMessage); break;
					}
				});
				cachedJamRound.MarkOutOfDate();
				cachedJamRound.RefreshNow(cachedJamRoundListener);
			}
			else
			{
				OpenJamMain();
			}
		}
	}

	private void OpenJamMain()
	{
		GameMode.chosenMode = GameSystem.GameMode.Jam;

		Action done = () =>
		{
			var menuSystem = MenuSystem.instance;
			var jamMain = menuSystem.CreateMenu<JamMain>();
			jamMain.InitWithCurrentRound();
			menuSystem.Push(menu => { menuSystem.Remove<JamEventIntro>(); }, jamMain);
			AdManager.instance.ShowAd("Open Jam Main", null);
		};

		var jamEventManager = TurboNet.instance.jamEventManager;
		var currentEvent = jamEventManager.cachedCurrentEvent.Get();

		if (currentEvent != null && currentEvent.exists && JamEventIntro.IsMenuNeeded(currentEvent) && jamEventManager.IsAllEventDataLoaded(currentEvent))
		{
			JamEventIntro menu = MenuSystem.instance.CreateMenu<JamEventIntro>();
			menu.onContinue = done;
			MenuSystem.instance.Push(menu);
		}
		else
		{
			done();
		}
	}

	private void OnClickPits()
	{
		MenuSystem.instance.Push("Pits");
	}

	private void OnClickBuyRockets()
	{
		BuyRocketsPopup popup = PopupSystem.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
		popup.Init(false, "main_menu", null);
		PopupSystem.instance.Push(popup);
	}

	private void OnClickRateUs()
	{
		string url = string.Empty;
		url = "market://details?id=" + Game.storeId;
		String titleStr = "Rate Mad Skills Motocross 2";
		String contStr = "\nWould you like to rate ";
		if (PrivateProfile.instance.versionRated != 0)
		{
			contStr = contStr + "version " + Game.version;
		}
		else
		{
			contStr += "this game";
		}
		contStr += "?\nIt'd be very much appreciated and it'll only take a few seconds of your time.";
		Alert.Show(titleStr, contStr, Alert.Type.YesNo, (popup, action) =>
		{
			if (action == "是")
			{
				Application.OpenURL(url);
			}
			rateUsButton.gameObject.SetActive(false);
			PrivateProfile.instance.CheckThisVersionAsRated();
		});
	}

	private void OnClickHelp()
	{
		Alert.Show(Language.Get("Help"), Alert.Type.Ok);
	}

	private void OnClickHelpPhone()
	{
		Alert.Show(Language.Get("Helpphone"), Alert.Type.Ok);
	}

	private void OnClickGift()
	{
		if (RecvAndroidMessage.cmsim)
		{
			PopupSystem system = PopupSystem.instance;
			BuyRocketsPopup popup28 = system.CreatePopup<BuyRocketsPopup>("GiftCM");
			popup28.Initpopup(Language.Get("Gift"), null, null, null, "0.1", "19", "29");
			PopupSystem.instance.Push(popup28);
		}
		else
		{
			PopupSystem system = PopupSystem.instance;
			BuyRocketsPopup popup28 = system.CreatePopup<BuyRocketsPopup>("GiftCU");
			popup28.Initpopup(Language.Get("Gift"), null, null, null, "0.1", "19", "29");
			PopupSystem.instance.Push(popup28);
		}
	}

	private void OnClickLoginEveryDay()
	{
		PopupSystem system = PopupSystem.instance;
		BuyRocketsPopup popup = system.CreatePopup<BuyRocketsPopup>("EverydayLogin");
		popup.Initpopups(PlayerPrefs.GetInt("EverydayLogin"));
		PopupSystem.instance.Push(popup);
	}

	private void OnClickAwards()
	{
		Alert.Show("NOT YET AVAILABLE!", Alert.Type.Ok);
	}

	private void OnClickOtherGames()
	{
		var debugSettings = DebugSettings.instance;
		if (debugSettings.userSelectsAdManagers)
		{
			debugSettings.SelectAdManagers();
		}
		else
		{
			Application.OpenURL("http://www.racing-game.example/credits");
		}
	}

	private void OnClickOptions()
	{
		MenuSystem.instance.Push("Options");
	}

	private void OnClickAccountSettings()
	{
		MenuSystem.instance.Push("AccountSettings");
	}

	private void OnClickGooglePlay()
	{
		if (!hasAttemptedToResendCompletedAchievements)
		{
			hasAttemptedToResendCompletedAchievements = true;
			foreach (var achievement in AchievementSystem.instance.GetAchievements())
			{
				achievement.ResendToExternalServiceIfNeeded(Achievements.DisplayMode.None);
			}
		}
		PlayGameServices.showAchievements();
	}
	
	private void OnClickGameCircle()
	{
	}

	private void OnClickGameCenter()
	{
	}

	protected override void DoBack()
	{
		if (Application.platform != RuntimePlatform.IPhonePlayer)
		{
			if (!RecvAndroidMessage.twogiftshow)
			{
				RecvAndroidMessage.ExitReq();
				return;
			}
			if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
			{
				PopupSystem system = PopupSystem.instance;
				BuyRocketsPopup popup19 = system.CreatePopup<BuyRocketsPopup>("19RMBGIFT_1");
				PopupSystem.instance.Push(popup19);
			}
			if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.cmsim && RecvAndroidMessage.twogiftshow)
			{
				PopupSystem system2 = PopupSystem.instance;
				BuyRocketsPopup popup29 = system2.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
				PopupSystem.instance.Push(popup29);
			}
		}
	}

	protected override void DoContextMenu()
	{
		OnClickOptions();
	}

	protected override void DoNextMenu()
	{
		OnClickPlay();
	}

	public void OnClickCheatMoveDivision()
	{
		TurboNet net = TurboNet.instance;
		if (net.IsAuthenticated())
		{
			var jamDivision = net.jamManager.jamDivision;
			if (jamDivision.division != 11)
			{
				Alert.Show("Update Division", "This will reset your division from your current Jam ranking.\n\nAre you sure you want to do this?", Alert.Type.YesNo, (popup, action) =>
				{
					if (action == "是")
					{
						jamDivision.NinjaUpdateDivision();
						jamDivision.Save();

						AuthenticatedClient client = net.InstantiateAuthenticatedClient();
						net.PollClient(client);
						client.SetUserData(() => { net.StopPollingClient(client); }, (status, errorMessage) => { net.StopPollingClient(client); }, jamDivision);
					}
				});
			}
		}
	}

	protected override void Update()
	{
		base.Update();
		cheatMoveToJamDiv11Button.SetActive(TurboNet.instance.IsAuthenticated() && BetaPermission.instance.HasPermissionForTask(taskResetDivision));

		if (!MenuSystem.instance.IsTransitioning())
		{
			if (cachedJamRoundListener != null)
			{
				cachedJamRoundListener.Poll();
			}
			if (jamButtonEvent != null)
			{
				jamButtonEvent.Poll();
			}
		}

		if (login != null)
		{
			login.Poll();
		}

		if (Time.time - timeLastEasterEgg > 180)
		{
			timeLastEasterEgg = Time.time;
			SpawnEasterEgg();
		}

		// Update only once per second
		var ticks = DateTime.Now.Ticks;
		if (ticks > latestHideShowTicks + hideShowInterval)
		{
			latestHideShowTicks = ticks;
			HideOrShowAchievementsButton();
		}
	}

	private void SpawnEasterEgg()
	{
		if (easterEggs != null && easterEggs.Length > 0)
		{
			int eggIndex = UnityEngine.Random.Range(0,easterEggs.Length);
			GameObject egg = (GameObject)Instantiate(easterEggs[eggIndex]);
			activeEggs.Add(egg);
			GameObjectTools.AddChild(transform, egg.transform);
			EasterEggManager.State("SpawnEasterEgg");
		}
	}
}
