/*
 * Shows one weekly jam round: a title, countdown text, a leaderboard summary and one button per
 * level, plus previous-week and next-week navigation. Its data comes from a CachedJamRound that
 * Update refreshes every frame through cachedJamRoundListener. When the cache holds a different
 * round, StartNewRound rebuilds everything; a same-round update or a phase change calls
 * UpdateRound, which rebuilds only the buttons. Week navigation loads another round into
 * cachedJamRoundToOpen and then replaces this menu with a new JamMain. The new menu gets the
 * shared roundIdHistory stack, so the user can walk forward again, and event branding comes from
 * the base JamMenu.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class JamMain : JamMenu
{
	private const string inJamTutorial = "InJamTutorial";

	[SerializeField]
	private UILabel title;

	[SerializeField]
	private UILabel lblNextJam;

	[SerializeField]
	private GameObject templateLevelButton;

	[SerializeField]
	private GameObject leftBlock;

	[SerializeField]
	private GameObject trackActivityIndicator;

	[SerializeField]
	private NoConnection noConnection;

	[SerializeField]
	private LeaderboardSummary leaderboardSummary;

	[SerializeField]
	private HelpArrow helpArrow;

	[SerializeField]
	private MenuButton previousWeekButton;

	[SerializeField]
	private MenuButton nextWeekButton;

	[SerializeField]
	private UILabel nextWeekLabel;

	[SerializeField]
	private UILabel previousWeekLabel;

	/// <summary>
	/// Round this menu shows; InitWithCurrentRound or InitWithPreviousRound must set it before
	/// Start runs, since Start and every Update call Get on it.
	/// </summary>
	[RestoreFromStash]
	private CachedJamRound cachedJamRound;

	private FileCacheListener cachedJamRoundListener;

	/// <summary>
	/// Round being loaded by OpenJamRound; while it is non-null, Update polls only this load and
	/// skips refreshing the round on screen.
	/// </summary>
	private CachedJamRound cachedJamRoundToOpen;

	private FileCacheListener cachedJamRoundToOpenListener;

	[RestoreFromStash]
	private bool isCurrentRound = true;

	/// <summary>
	/// Ids of rounds left by stepping back a week, most recent on top; the next-week button shows
	/// only while this holds any id.
	/// </summary>
	[RestoreFromStash]
	private Stack<string> roundIdHistory;

	/// <summary>
	/// Board id and round number from the last StartNewRound; the cache listener compares them to
	/// detect that the cache now holds a different round.
	/// </summary>
	private string jamRoundBoardId;

	/// <summary>
	/// Phase seen in the last Update; a change rebuilds the level buttons.
	/// </summary>
	private JamRound.Phase jamRoundPhase;

	private long jamRoundNumber;

	private int divisionNumber;

	private long premiumRoundsLeft;

	/// <summary>
	/// Set on exit and on stash restore so that the next OnEnter rebuilds the round and picks up
	/// scores changed while away.
	/// </summary>
	private bool roundNeedsUpdate;

	private void Awake()
	{
		// The template is cloned once per level in UpdateRound; keeping it inactive keeps it
		// hidden, and each clone is activated on its own.
		templateLevelButton.SetActive(false);
		trackActivityIndicator.SetActive(false);
		noConnection.Hide();
	}

	public void InitWithCurrentRound()
	{
		cachedJamRound = TurboNet.instance.jamManager.cachedJamRound;
		isCurrentRound = true;
		// A fresh empty stack keeps the next-week button hidden, since the current round is the
		// newest.
		roundIdHistory = new Stack<string>();
		StartNewRound();
	}

	public void InitWithPreviousRound(CachedJamRound cachedRound, Stack<string> roundIdHistory)
	{
		cachedJamRound = cachedRound;
		// The stack is shared by reference with the menu that opened this one, so pushes and pops
		// carry across JamMain instances.
		this.roundIdHistory = roundIdHistory;
		isCurrentRound = false;
		StartNewRound();
	}

	public override void StashRestore()
	{
		roundNeedsUpdate = true;
	}

	public override void OnEnter()
	{
		base.OnEnter();
		if (roundNeedsUpdate)
		{
			StartNewRound();
			roundNeedsUpdate = false;
		}
		// On the first entry the tutorial popup appears and is recorded as seen; later entries
		// show an ad instead, and no single entry shows both.
		if (!PrivateProfile.instance.HasSeen("InJamTutorial"))
		{
			PrivateProfile.instance.DidSee("InJamTutorial");
			MultiMessagePopup.Show("InJamTutorial");
		}
		else
		{
			AdManager.instance.ShowAd("Enter Jam Main");
		}
	}

	public override void OnExit()
	{
		base.OnExit();
		roundNeedsUpdate = true;
	}

	protected override void Start()
	{
		base.Start();
		// Only an Updated success rebuilds anything; any success hides the no-connection banner, a
		// connection failure shows it, and other statuses are ignored.
		cachedJamRoundListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			switch (status)
			{
			case FileCacheStatus.Success:
				if (fileStatus == FileCacheFileStatus.Updated)
				{
					JamRound jamRound = cachedJamRound.Get();
					// A different board id or round number means a new round, for example week 12
					// rolling over to 13, so the whole header is rebuilt rather than just the
					// buttons.
					if (jamRoundBoardId != jamRound.boardId.id || jamRoundNumber != jamRound.roundNumber)
					{
						if (isCurrentRound)
						{
							// The current event belonged to the old round, so it is marked stale
							// and fetched again.
							TurboNet.instance.jamEventManager.cachedCurrentEvent.MarkOutOfDate();
						}
						StartNewRound();
					}
					else
					{
						UpdateRound();
					}
				}
				noConnection.Hide();
				break;
			case FileCacheStatus.ConnectionFailed:
				noConnection.Show();
				break;
			}
		});
		// runOnlyOnce is false here, so JamMenu.Update keeps polling the event for later changes.
		CachedJamEvent @event = GetEvent(cachedJamRound.Get(), isCurrentRound);
		SetupEvent(@event, false);
	}

	public void StartNewRound()
	{
		JamRound jamRound = cachedJamRound.Get();
		JamDivision jamDivision = TurboNet.instance.jamManager.jamDivision;
		jamRoundBoardId = jamRound.boardId.id;
		jamRoundNumber = jamRound.roundNumber;
		jamRoundPhase = jamRound.GetPhaseFromCurrentTime();
		divisionNumber = jamDivision.division;
		// For round 12 the title reads WEEK 12, and the navigation labels read 13 and 11.
		title.text = "WEEK " + jamRound.roundNumber;
		nextWeekLabel.text = string.Empty + (jamRound.roundNumber + 1L);
		previousWeekLabel.text = string.Empty + (jamRound.roundNumber - 1L);
		leaderboardSummary.Refresh(jamRound.boardId);
		UpdateRound();
		// Next week can be reached only after stepping back at least once.
		nextWeekButton.gameObject.SetActive(roundIdHistory.Count > 0);
	}

	private void UpdateRound()
	{
		JamRound jamRound = cachedJamRound.Get();
		// Old buttons are destroyed before new ones are built, and Unity delays the actual
		// destruction until the end of the frame.
		JamMainLevelButton[] componentsInChildren = leftBlock.GetComponentsInChildren<JamMainLevelButton>();
		foreach (JamMainLevelButton jamMainLevelButton in componentsInChildren)
		{
			UnityEngine.Object.Destroy(jamMainLevelButton.gameObject);
		}
		for (int j = 0; j < jamRound.levels.Length; j++)
		{
			JamRound.Level level = jamRound.levels[j];
			GameObject gameObject = UnityEngine.Object.Instantiate(templateLevelButton) as GameObject;
			JamMainLevelButton component = gameObject.GetComponent<JamMainLevelButton>();
			gameObject.SetActive(true);
			// The index stored as text is parsed back by OnClickTrack to open this level.
			component.menuButton.arguments[0] = j.ToString();
			component.lblButtonText.text = level.name;
			if (component.lblBestScore != null)
			{
				// Best score text is shown only for RACE levels and is blank for other modes.
				if (level.gameMode == "RACE")
				{
					component.lblBestScore.text = $"{level.GetScoreText()}";
				}
				else
				{
					component.lblBestScore.text = string.Format(string.Empty);
				}
			}
			if (component.sprFlag != null && component.sprDisabledFlag != null)
			{
				// The flag shows once the level has a positive score; a score of zero or less
				// shows the disabled flag.
				if (level.GetScore() <= 0)
				{
					component.sprFlag.enabled = false;
					component.sprDisabledFlag.enabled = true;
				}
				else
				{
					component.sprFlag.enabled = true;
					component.sprDisabledFlag.enabled = false;
				}
			}
			// The help arrow is moved onto the first level's button.
			if (j == 0 && helpArrow != null)
			{
				GameObjectTools.AddChild(component.menuButton.transform, helpArrow.transform);
				helpArrow.SetTargetButton(component.menuButton);
			}
			// Buttons stack downward: with heightAndMargins 80, level 2 sits at y = -160.
			gameObject.transform.localPosition = new Vector3(0f, (float)(-j) * component.heightAndMargins, 0f);
			GameObjectTools.AddChild(leftBlock.transform, gameObject.transform);
		}
	}

	private void OnClickLeaderboard()
	{
		JamRound jamRound = cachedJamRound.Get();
		MenuSystem instance = MonoSingleton<MenuSystem>.instance;
		// Playing from the leaderboard is allowed only for the current round while it is still
		// open.
		bool flag = isCurrentRound && !jamRound.isClosed;
		// Several levels open a combined round board, one level opens that track's own board, and
		// a round with no levels opens nothing.
		if (jamRound.levels.Length > 1)
		{
			TrackLeaderboard trackLeaderboard = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>();
			trackLeaderboard.InitCombined(jamRound.boardId, "WEEK " + jamRound.roundNumber, true);
			instance.Push(trackLeaderboard);
		}
		else if (jamRound.levels.Length > 0)
		{
			JamRound.Level level = jamRound.levels[0];
			TrackDescriptor track = level.CreateTrackDescriptor();
			CachedJamEvent @event = GetEvent(jamRound, isCurrentRound);
			bool isRaceResults = false;
			bool enablePlay = flag;
			TrackLeaderboard trackLeaderboard2 = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>();
			trackLeaderboard2.Init(track, isRaceResults, enablePlay, @event);
			instance.Push(trackLeaderboard2);
		}
	}

	private void OnClickInfo()
	{
		TutorialPopup tutorialPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<TutorialPopup>("JamTutorialPopup");
		MonoSingleton<PopupSystem>.instance.Push(tutorialPopup);
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push("Pits");
	}

	private void OnClickProfile(MenuButton.ClickEvent e)
	{
		if (e.arguments.Count > 0)
		{
			PlayerProfilePopup.Show(e.arguments[0]);
		}
	}

	private void OnClickPremium()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		PremiumJamPopup premiumJamPopup = instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		premiumJamPopup.Init("jam_main");
		instance.Push(premiumJamPopup);
	}

	private void OnClickTrack(MenuButton.ClickEvent e)
	{
		int index = int.Parse(e.arguments[0]);
		OpenLevel(index);
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		MonoSingleton<MenuSystem>.instance.RestoreBackground();
		JamEventManager jamEventManager = TurboNet.instance.jamEventManager;
		// Leaving resets the background and drops the manager's old cached events; memory is freed
		// in the pop callback.
		jamEventManager.ClearOldCachedEvents();
		MonoSingleton<MenuSystem>.instance.Pop(delegate
		{
			GC.Collect();
			Resources.UnloadUnusedAssets();
		});
	}

	private void OpenLevel(int index)
	{
		MenuSystem instance = MonoSingleton<MenuSystem>.instance;
		JamRound jamRound = cachedJamRound.Get();
		JamRound.Level level = jamRound.levels[index];
		JamTrack jamTrack = instance.CreateMenu<JamTrack>();
		jamTrack.Init(jamRound, index, isCurrentRound);
		instance.Push(jamTrack);
	}

	protected override void Update()
	{
		base.Update();
		previousWeekButton.gameObject.SetActive(hasPreviousWeek);
		// During menu transitions only the previous-week button is updated, and all polling waits.
		if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			return;
		}
		if (cachedJamRoundToOpen != null)
		{
			cachedJamRoundToOpen.Poll();
			cachedJamRoundToOpenListener.Poll();
			return;
		}
		// Refresh runs every frame with the listener; results arrive through the listener's Poll.
		cachedJamRound.Refresh(cachedJamRoundListener);
		cachedJamRoundListener.Poll();
		JamRound jamRound = cachedJamRound.Get();
		JamRound.Phase phaseFromCurrentTime = jamRound.GetPhaseFromCurrentTime();
		if (jamRoundPhase != phaseFromCurrentTime)
		{
			jamRoundPhase = phaseFromCurrentTime;
			UpdateRound();
		}
		UpdateTimeToNextJam();
		if (isCurrentRound)
		{
			DateTime? serverTimeAccurate = TimeUtil.serverTimeAccurate;
			// A closed current round whose saved copy fails TimeUtil.IsUpToDate against accurate
			// server time, with a 5f tolerance, is marked out of date so it is fetched again.
			if (jamRound.isClosed && serverTimeAccurate.HasValue && !TimeUtil.IsUpToDate(serverTimeAccurate.Value, cachedJamRound.lastSaveTime, 5f))
			{
				cachedJamRound.MarkOutOfDate();
			}
			JamDivision jamDivision = TurboNet.instance.jamManager.jamDivision;
			if (divisionNumber != jamDivision.division)
			{
				divisionNumber = jamDivision.division;
				leaderboardSummary.Refresh(jamRound.boardId);
			}
			// The flag is cleared and saved before the popup is pushed, so the popup appears once;
			// no popup appears if the division number is unchanged.
			if (jamDivision.isNewDivision)
			{
				jamDivision.isNewDivision = false;
				jamDivision.Save();
				if (jamDivision.division != jamDivision.previousDivision)
				{
					JamDivisionUpdate jamDivisionUpdate = MonoSingleton<PopupSystem>.instance.CreatePopup<JamDivisionUpdate>("JamDivisionUpdate");
					jamDivisionUpdate.Init(jamDivision.previousDivision, jamDivision.division);
					MonoSingleton<PopupSystem>.instance.Push(jamDivisionUpdate);
				}
			}
			GameAchievements.CheckReachDivision(jamDivision);
			JamRoundNotification.CheckSendNotification(jamRound);
			GameAnalytics.SpendPremiumRounds(jamRound);
			// The round number is saved whenever it differs from the stored value or no value is
			// stored yet.
			int num = (int)jamRound.roundNumber;
			int? lastEnteredJamRound = GamePrefs.lastEnteredJamRound;
			if (num != lastEnteredJamRound.GetValueOrDefault() || !lastEnteredJamRound.HasValue)
			{
				GamePrefs.lastEnteredJamRound = num;
				GamePrefs.Save();
			}
		}
		if (leaderboardSummary.DidPlayerUploadNewScore())
		{
			leaderboardSummary.MarkOutOfDate();
		}
		CachedJamEvent @event = GetEvent(jamRound, isCurrentRound);
		// The spinner shows while the round, the leaderboard summary or an existing event's data
		// is still loading, unless the no-connection banner is already visible.
		bool flag = true;
		flag = cachedJamRound.isUpToDate;
		flag &= leaderboardSummary.IsUpToDate();
		if (@event != null && @event.HasItem() && @event.Get().exists)
		{
			flag &= TurboNet.instance.jamEventManager.IsAllEventDataLoaded(@event.Get());
		}
		trackActivityIndicator.SetActive(!flag && !noConnection.isVisible);
	}

	private void UpdateTimeToNextJam()
	{
		JamRound jamRound = cachedJamRound.Get();
		lblNextJam.text = jamRound.GetJamTimeText(isCurrentRound);
	}

	private void OnClickPreviousWeek(MenuButton.ClickEvent e)
	{
		GC.Collect();
		if (hasPreviousWeek)
		{
			// The previous week is reached through previousRoundId; hasPreviousWeek rules out
			// rounds without one and week 1.
			JamRound jamRound = cachedJamRound.Get();
			string roundId = jamRound.previousRoundId;
			OpenJamRound(roundId, true);
			AdManager.instance.ShowAd("Previous Jam Week");
		}
	}

	private void OnClickNextWeek(MenuButton.ClickEvent e)
	{
		GC.Collect();
		// The top id is only peeked here; OpenJamRound pops it once that round actually opens.
		if (roundIdHistory.Count != 0)
		{
			string roundId = roundIdHistory.Peek();
			OpenJamRound(roundId, false);
		}
	}

	private void OpenJamRound(string roundId, bool isPreviousRound)
	{
		JamManager jamManager = TurboNet.instance.jamManager;
		// Returning to the manager's current round builds a fresh current-round menu, which starts
		// a new empty history.
		if (roundId == jamManager.cachedJamRound.Get().id)
		{
			JamMain jamMain = MonoSingleton<MenuSystem>.instance.CreateMenu<JamMain>();
			jamMain.InitWithCurrentRound();
			SwitchToMenu(jamMain);
			return;
		}
		cachedJamRoundToOpen = new CachedJamRound(jamManager.userCacheDirectory, roundId, !DebugSettings.instance.useRawUserFiles);
		// A round already in the local cache opens at once, with no loading popup.
		if (cachedJamRoundToOpen.HasItem())
		{
			OpenJamRound(cachedJamRoundToOpen, isPreviousRound);
			return;
		}
		string text = isPreviousRound ? "Loading Previous Week..." : "Loading Next Week...";
		// Cancelling the loading popup clears the pending fields, so Update stops polling this
		// load.
		ActivityPopup.Show(text, delegate
		{
			cachedJamRoundToOpen = null;
			cachedJamRoundToOpenListener = null;
		});
		cachedJamRoundToOpenListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			// The loading popup is removed before the result is handled, whatever the status.
			MonoSingleton<PopupSystem>.instance.Pop();
			switch (status)
			{
			case FileCacheStatus.Success:
				OpenJamRound(cachedJamRoundToOpen, isPreviousRound);
				break;
			default:
				if (isPreviousRound)
				{
					string message3 = "Couldn't load the previous week. Please make sure you have an Internet connection and try again.";
					Alert.ShowError(message3, errorMessage);
				}
				else
				{
					string message4 = "Couldn't load the next week. Please make sure you have an Internet connection.";
					// If the next week fails to load, the history is cleared and the jam screen is
					// left once the alert is dismissed; if the previous week fails, the alert
					// shows and the menu stays.
					Alert.ShowError(message4, errorMessage, Alert.Type.Ok, delegate
					{
						roundIdHistory.Clear();
						OnClickBack();
					});
				}
				break;
			}
			cachedJamRoundToOpen = null;
			cachedJamRoundToOpenListener = null;
		});
		// RefreshNow starts the load, and Update then polls cachedJamRoundToOpen and this listener
		// each frame.
		cachedJamRoundToOpen.RefreshNow(cachedJamRoundToOpenListener);
	}

	private void OpenJamRound(CachedJamRound previousCachedJamRound, bool isPreviousRound)
	{
		MenuSystem instance = MonoSingleton<MenuSystem>.instance;
		instance.RestoreBackground();
		if (isPreviousRound)
		{
			// Going back pushes the id of the round being left, so next week can return to it;
			// going forward pops the id that OnClickNextWeek peeked.
			roundIdHistory.Push(cachedJamRound.Get().id);
		}
		else
		{
			roundIdHistory.Pop();
		}
		JamMain jamMain = instance.CreateMenu<JamMain>();
		jamMain.InitWithPreviousRound(previousCachedJamRound, roundIdHistory);
		SwitchToMenu(jamMain);
	}

	private void SwitchToMenu(JamMain jamMain)
	{
		MenuSystem instance = MonoSingleton<MenuSystem>.instance;
		// The new menu is inserted at index Count - 1 and this one is popped, so the new JamMain
		// takes this menu's place instead of stacking above it.
		instance.Insert(jamMain, instance.Count - 1);
		instance.Pop();
	}

	private bool hasPreviousWeek
	{
		get
		{
			JamRound jamRound = cachedJamRound.Get();
			// Both a previousRoundId and a round number above 1 are needed, so week 1 shows no
			// previous button even when an id is set.
			return !string.IsNullOrEmpty(jamRound.previousRoundId) && jamRound.roundNumber > 1;
		}
	}
}
