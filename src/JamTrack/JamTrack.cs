/*
 * Drives the jam track menu screen: it shows a track's name, designer, attempts and best time, a
 * leaderboard summary and the time to the next jam, and starts races against other players'
 * replays. Init must run first, either directly or through StashRestore, because it sets the
 * round, level and division that every later handler and Update read. Update runs once per frame
 * outside menu transitions. It polls whichever track downloader, replay downloader or file cache
 * listener a click handler left in a field, and each of those is cleared to null when its callback
 * finishes. The trackInfo dictionary is the shared model for the info label, and Update redraws
 * the label whenever its contents differ from the copy last drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;

public class JamTrack : JamMenu
{
	[SerializeField]
	private UILabel lblTrackName;

	[SerializeField]
	private UILabel lblNextJam;

	[SerializeField]
	private UILabel lblTitle;

	[SerializeField]
	private UILabel lblTrackInfoText;

	[SerializeField]
	private GameObject trackActivityIndicator;

	[SerializeField]
	private LeaderboardSummary leaderboardSummary;

	[SerializeField]
	private MenuButton playButton;

	[SerializeField]
	private MenuButton cycleOpponentCountButton;

	[SerializeField]
	private NoConnection noConnection;

	[SerializeField]
	private UISprite spriteCycleOpponentCount;

	/// <summary>
	/// These three fields are the only state StashRestore needs, because it rebuilds everything
	/// else by calling Init again.
	/// </summary>
	[RestoreFromStash]
	private int levelIndex;

	[RestoreFromStash]
	private JamRound jamRound;

	[RestoreFromStash]
	private bool isCurrentRound;

	private JamRound.Level level;

	private int currentOpponentIndex;

	/// <summary>
	/// Last phase applied to the buttons; Update compares it with the current phase so that
	/// OnJamPhaseChanged runs only when the phase changes.
	/// </summary>
	private JamRound.Phase jamRoundPhase;

	private int divisionNumber;

	/// <summary>
	/// While one of these three fields is non-null, Update polls it every frame. Setting it back to
	/// null stops that polling.
	/// </summary>
	private TrackDownloader trackDownloader;

	private ReplayDownloader replayDownloader;

	private FileCacheListener fileCacheListener;

	/// <summary>
	/// Maps row labels to values for the info label; a null value keeps the row but hides it from
	/// the text.
	/// </summary>
	private Dictionary<string, string> trackInfo = new Dictionary<string, string>();

	/// <summary>
	/// Copy of the dictionary most recently drawn, kept separate so that edits to trackInfo show up
	/// as a difference.
	/// </summary>
	private Dictionary<string, string> latestDisplayedTrackInfo;

	private string highlightColor = "[F9D042]";

	private static readonly int[] validOpponentCounts = new int[]
	{
		1,
		2,
		3
	};

	private int opponentCount
	{
		get
		{
			return validOpponentCounts[this.currentOpponentIndex];
		}
		set
		{
			// IndexOf returns -1 for a value not in the table, and Max clamps that to index 0. A
			// stored count of 5 therefore becomes 1. Setting this property also updates the button
			// sprite and saves the count to Config.
			this.currentOpponentIndex = Mathf.Max(Array.IndexOf<int>(validOpponentCounts, value), 0);
			int num = validOpponentCounts[this.currentOpponentIndex];
			this.spriteCycleOpponentCount.spriteName = "opponents-" + num;
			Config.instance.jamOpponentCount = num;
		}
	}

	private void Awake()
	{
		this.trackActivityIndicator.SetActive(false);
		this.lblTrackInfoText.text = string.Empty;
		this.noConnection.Hide();
	}

	public void Init(JamRound jamRound, int levelIndex, bool isCurrentRound)
	{
		this.jamRound = jamRound;
		this.levelIndex = levelIndex;
		this.isCurrentRound = isCurrentRound;
		// Reads the level for levelIndex; an index outside jamRound.levels throws here.
		this.level = jamRound.levels[levelIndex];
		this.lblTitle.text = "TRACK " + (levelIndex + 1);
		this.lblTrackName.text = this.level.name;
		this.trackInfo["Designer"] = this.level.designer;
		JamManager jamManager = TurboNet.instance.jamManager;
		JamDivision jamDivision = jamManager.jamDivision;
		this.divisionNumber = jamDivision.division;
		this.LoadOpponentCount();
		this.leaderboardSummary.MarkOutOfDate();
		this.leaderboardSummary.Refresh(this.level.boardId);
		// For the current round, a missing track file is fetched in the background with no
		// callbacks. Update polls it, and the Play and Preview handlers recheck hasTrackFile
		// before they use the file.
		if (!this.level.hasTrackFile && isCurrentRound)
		{
			this.trackDownloader = new TrackDownloader();
			this.trackDownloader.DownloadTrack(this.level.CreateTrackDescriptor(), null, null);
		}
		CachedJamEvent @event = this.GetEvent(jamRound, isCurrentRound);
		this.SetupEvent(@event, true);
	}

	private void LoadOpponentCount()
	{
		// Only premium rounds restore the saved count, so non-premium players always start with a
		// single opponent.
		if (this.jamRound.hasPremium)
		{
			this.opponentCount = Config.instance.jamOpponentCount;
		}
		else
		{
			this.opponentCount = validOpponentCounts[0];
		}
	}

	public override void StashRestore()
	{
		this.Init(this.jamRound, this.levelIndex, this.isCurrentRound);
	}

	public override void OnEnter()
	{
		base.OnEnter();
		this.UpdateTimeToNextJam();
		// Applies the phase unconditionally here, so the buttons are correct on entry even if
		// jamRoundPhase already holds that value.
		this.OnJamPhaseChanged(this.jamRound.GetPhaseFromCurrentTime());
		this.UpdateAttempts();
	}

	public override void OnExit()
	{
		base.OnExit();
	}

	private void UpdateAttempts()
	{
		long num = this.level.attempts;
		// Negative server counts are clamped to zero, so that the pending local attempts added
		// below are not cancelled out.
		num = ((num < 0L) ? 0L : num);
		long num2 = this.level.userAttempts;
		num2 = ((num2 < 0L) ? 0L : num2);
		TrackDescriptor trackDescriptor = this.level.CreateTrackDescriptor();
		long notUploadedAttempts = PrivateProfile.instance.attempts.GetNotUploadedAttempts(trackDescriptor);
		long notDownloadedAttempts = PrivateProfile.instance.attempts.GetNotDownloadedAttempts(trackDescriptor);
		// Adds attempts that have not yet been uploaded or downloaded to both totals. For example,
		// 10 global, 3 for the user and 2 pending give 12 and 5.
		num += notUploadedAttempts + notDownloadedAttempts;
		num2 += notUploadedAttempts + notDownloadedAttempts;
		// A total of zero stores null, which hides that row in SetTrackInfoTexts.
		this.trackInfo["Global Attempts"] = ((num <= 0L) ? null : string.Format("{0:n0}", num));
		this.trackInfo["Your Attempts"] = ((num2 <= 0L) ? null : string.Format("{0:n0}", num2));
		this.trackInfo["Your Time"] = RaceTimeUtil.FormatScore(this.level.GetScore(), "N/A");
	}

	private void SetTrackInfoTexts(Dictionary<string, string> texts)
	{
		string text = string.Empty;
		// Builds one line per non-null entry, in the dictionary's enumeration order. Each line is
		// the key, then the value wrapped in the highlight colour tag and the closing "[-]" tag.
		foreach (string text2 in texts.Keys)
		{
			string text3 = texts[text2];
			if (text3 != null)
			{
				// A newline goes in only after the first shown row, so the text has no leading
				// newline even when earlier entries are null.
				if (text != string.Empty)
				{
					text += "\n";
				}
				text = text + text2 + ": " + this.highlightColor + text3 + "[-]";
			}
		}
		this.lblTrackInfoText.text = text;
		this.latestDisplayedTrackInfo = new Dictionary<string, string>(texts);
	}

	private void OnClickRateIt()
	{
		Debug.Log("Rate It");
		Alert.Show("Rate Track", "NOT YET AVAILABLE", Alert.Type.Ok, null);
	}

	private void OnClickDesigner()
	{
		Debug.Log("Designer");
		Alert.Show("Designer", "NOT YET AVAILABLE", Alert.Type.Ok, null);
	}

	private void OnClickNemesis()
	{
		Debug.Log("Nemesis");
		Alert.Show("Nemesis", "NOT YET AVAILABLE", Alert.Type.Ok, null);
	}

	private void OnClickProfile(MenuButton.ClickEvent e)
	{
		// The player to show is passed as the first click argument; a click with no arguments does
		// nothing.
		if (e.arguments.Count > 0)
		{
			PlayerProfilePopup.Show(e.arguments[0], null);
		}
	}

	private void OnClickLeaderboard()
	{
		TrackDescriptor trackDescriptor = this.level.CreateTrackDescriptor();
		CachedJamEvent @event = this.GetEvent(this.jamRound, this.isCurrentRound);
		bool showLocal = false;
		// The nemesis view is offered only while this is the current round and the round is still
		// open.
		bool showNemesis = this.isCurrentRound && !this.jamRound.isClosed;
		TrackLeaderboard trackLeaderboard = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>("TrackLeaderboard", null);
		trackLeaderboard.Init(trackDescriptor, showLocal, showNemesis, @event);
		MonoSingleton<MenuSystem>.instance.Push(trackLeaderboard);
	}

	private void OnClickPreview()
	{
		JamRound currentJamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		// Both checks read the round held by the jam manager, not this screen's jamRound, and the
		// debug premium flag bypasses them. A missing round counts as non-premium.
		if (currentJamRound == null || (!currentJamRound.hasPremium && !DebugSettings.instance.premiumEnabled))
		{
			PremiumTrackPreviewNag premiumTrackPreviewNag = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumTrackPreviewNag>("PremiumTrackPreviewNag");
			MonoSingleton<PopupSystem>.instance.Push(premiumTrackPreviewNag);
			return;
		}
		if (!this.level.hasTrackFile)
		{
			// Cancelling the activity popup nulls the downloader, so Update stops polling it.
			ActivityPopup.Show("Downloading Track...", delegate(ActivityPopup popup)
			{
				this.trackDownloader = null;
			});
			this.trackDownloader = new TrackDownloader();
			this.trackDownloader.DownloadTrack(this.level.CreateTrackDescriptor(), delegate
			{
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				// After a successful download, re-enters this handler so the premium and file
				// checks run again before the preview starts.
				this.OnClickPreview();
			}, delegate(string errorMessage)
			{
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				Alert.ShowError("Failed to download track.", errorMessage, Alert.Type.Ok, null);
			});
			return;
		}
		TrackPreview.PreviewTrack(this.level.CreateTrackDescriptor(), GameSystem.GameMode.Jam);
	}

	private void OnClickOpponentCountCycle()
	{
		JamRound currentJamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		if (currentJamRound == null || (!currentJamRound.hasPremium && !DebugSettings.instance.premiumEnabled))
		{
			MultiOpponentIntroPopup multiOpponentIntroPopup = MultiOpponentIntroPopup.Show();
			multiOpponentIntroPopup.onClickOK = delegate()
			{
				PremiumJamPopup premiumJamPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
				premiumJamPopup.Init("multi_opponents", null);
				MonoSingleton<PopupSystem>.instance.Push(premiumJamPopup);
			};
			// Non-premium players see the intro popup every time, and its OK button leads to the
			// premium upsell. The first time, this only records that the intro was seen.
			if (!MonoSingleton<PrivateProfile>.instance.HasSeen("firstTimeMultipleOpponents"))
			{
				MonoSingleton<PrivateProfile>.instance.DidSee("firstTimeMultipleOpponents");
				return;
			}
		}
		else
		{
			// On a premium player's first tap, the intro popup is shown instead of cycling. Its OK
			// button calls this handler again, which then finds the intro seen and cycles.
			if (!MonoSingleton<PrivateProfile>.instance.HasSeen("firstTimeMultipleOpponents"))
			{
				MonoSingleton<PrivateProfile>.instance.DidSee("firstTimeMultipleOpponents");
				MultiOpponentIntroPopup multiOpponentIntroPopup2 = MultiOpponentIntroPopup.Show();
				multiOpponentIntroPopup2.onClickOK = new Action(this.OnClickOpponentCountCycle);
				return;
			}
			this.CycleOpponentCount();
		}
	}

	private void CycleOpponentCount()
	{
		// Advances with wraparound, 1 to 2 to 3 and back to 1. The setter then updates the sprite
		// and saves the new count.
		this.currentOpponentIndex = (this.currentOpponentIndex + 1) % validOpponentCounts.Length;
		this.opponentCount = validOpponentCounts[this.currentOpponentIndex];
	}

	private void OnClickInfo()
	{
		TutorialPopup tutorialPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<TutorialPopup>("JamTutorialPopup");
		MonoSingleton<PopupSystem>.instance.Push(tutorialPopup);
	}

	private void OnClickPlay()
	{
		TrackDescriptor track = this.level.CreateTrackDescriptor();
		// Same download-then-retry pattern as the preview handler: a successful download re-enters
		// OnClickPlay, and a failed one pops the activity popup and shows an error.
		if (!this.level.hasTrackFile)
		{
			ActivityPopup.Show("Downloading track...", delegate(ActivityPopup popup)
			{
				this.trackDownloader = null;
			});
			this.trackDownloader = new TrackDownloader();
			this.trackDownloader.DownloadTrack(track, delegate
			{
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				this.OnClickPlay();
			}, delegate(string errorMessage)
			{
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				Alert.ShowError("Failed to download track.", errorMessage, Alert.Type.Ok, null);
			});
			return;
		}
		JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		if (jamRound == null || (!jamRound.hasPremium && !DebugSettings.instance.premiumEnabled))
		{
			// Non-premium players are forced back to index 0, so the opponent count is 1 and the
			// single-opponent path below runs.
			this.currentOpponentIndex = 0;
		}
		if (this.opponentCount != 1)
		{
			ActivityPopup.Show("Finding opponents...", delegate(ActivityPopup popup)
			{
				this.fileCacheListener = null;
			});
			CachedMultipleHighscores cachedMultipleHighscore = MonoSingleton<TurboNet>.instance.jamManager.GetCachedMultipleHighscore(this.level.boardId.id, this.opponentCount, this.opponentCount * 2);
			this.fileCacheListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
			{
				this.fileCacheListener = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				MultipleHighscores multipleHighscores = cachedMultipleHighscore.Get();
				this.replayDownloader = new ReplayDownloader();
				CachedJamEvent event2 = this.GetEvent(jamRound, this.isCurrentRound);
				GameSystemSettings gameSystemSettings = new GameSystemSettings();
				gameSystemSettings.isPlayingMultiplePeople = true;
				gameSystemSettings.evnt = ((event2 == null) ? null : event2.Get());
				// When no other scores are found, the player races their own cached replay
				// instead, and the two downloader alerts are cleared.
				if (multipleHighscores == null || (multipleHighscores.betterScores.Count == 0 && multipleHighscores.worseScores.Count == 0))
				{
					gameSystemSettings.isPlayingAgainstMyself = true;
					this.replayDownloader.alertPlayAgainstMyself = null;
					this.replayDownloader.alertPlayWithoutOpponent = null;
					Profile item = PublicProfile.GetMe().ToProfile();
					string cachedReplayPath = MonoSingleton<TurboNet>.instance.jamManager.GetCachedReplayPath(this.level.boardId.id, item.userId);
					this.replayDownloader.DownloadAndPlayReplay(track, this.level.boardId.id, item, gameSystemSettings, GameSystem.GameMode.Jam, true, cachedReplayPath, null, null, null, true);
					return;
				}
				List<Profile> list = new List<Profile>();
				int count = multipleHighscores.betterScores.Count;
				int count2 = multipleHighscores.worseScores.Count;
				// Aims for half the opponents, rounded down, from better scores and the rest from
				// worse ones. Any shortfall in better scores is moved to the worse side. For a
				// count of 3 there is 1 better and 2 worse; with no better scores, 3 worse are
				// taken.
				int num = this.opponentCount / 2;
				int num2 = this.opponentCount - num;
				num2 += Mathf.Max(0, num - count);
				for (int i = 0; i < num2; i++)
				{
					if (i >= count2)
					{
						break;
					}
					// Takes worse scores starting from the end of the list.
					list.Add(multipleHighscores.worseScores[count2 - 1 - i].ToProfile());
				}
				// Fills any remaining places from the start of betterScores. For example, with a
				// count of 3, one worse score and two better scores, the list ends with one worse
				// and two better.
				num = Mathf.Max(0, this.opponentCount - list.Count);
				for (int j = 0; j < num; j++)
				{
					if (j >= count)
					{
						break;
					}
					list.Add(multipleHighscores.betterScores[j].ToProfile());
				}
				foreach (Profile profile in list)
				{
					if (string.IsNullOrEmpty(profile.name))
					{
						profile.name = "<Missing Nickname>";
					}
				}
				// Sorts by a random key so that the opponents' order is shuffled.
				list = (from i in list
				orderby UnityEngine.Random.Range(0, 10000)
				select i).ToList<Profile>();
				this.replayDownloader.DownloadAndPlayReplays(GameSystem.GameMode.Jam, track, this.level.boardId.id, list.ToArray(), gameSystemSettings, null, null, true);
			});
			// Starts the refresh; the listener's callback runs when Update polls it, and it reads
			// the cache whatever status it reports.
			cachedMultipleHighscore.RefreshNow(this.fileCacheListener);
			return;
		}
		ActivityPopup.Show("Finding opponent...", delegate(ActivityPopup popup)
		{
			this.fileCacheListener = null;
		});
		CachedBetterHighscore cachedBetterHighscore = MonoSingleton<TurboNet>.instance.jamManager.GetCachedBetterHighscore(this.level.boardId.id);
		this.fileCacheListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			this.fileCacheListener = null;
			MonoSingleton<PopupSystem>.instance.Pop(null);
			BetterHighscore betterHighscore = cachedBetterHighscore.Get();
			this.replayDownloader = new ReplayDownloader();
			CachedJamEvent event2 = this.GetEvent(jamRound, this.isCurrentRound);
			GameSystemSettings gameSystemSettings = new GameSystemSettings();
			gameSystemSettings.evnt = ((event2 == null) ? null : event2.Get());
			Profile profile2;
			// A missing score, missing user id or zero score falls back to racing the player's own
			// replay.
			if (betterHighscore == null || betterHighscore.userId == null || betterHighscore.score == 0L)
			{
				gameSystemSettings.isPlayingAgainstMyself = true;
				this.replayDownloader.alertPlayAgainstMyself = null;
				this.replayDownloader.alertPlayWithoutOpponent = null;
				profile2 = PublicProfile.GetMe().ToProfile();
			}
			else
			{
				profile2 = new Profile();
				profile2.userId = betterHighscore.userId;
				profile2.name = betterHighscore.username;
				profile2.facebookId = betterHighscore.facebookId;
				profile2.twitterId = betterHighscore.twitterId;
				profile2.twitterHandle = betterHighscore.twitterHandle;
				if (string.IsNullOrEmpty(profile2.name))
				{
					profile2.name = "<Missing Nickname>";
				}
				Debug.Log(string.Concat(new object[]
				{
					"Play against better score=",
					betterHighscore.score,
					" userId=",
					betterHighscore.userId,
					" name=",
					betterHighscore.name,
					"."
				}));
			}
			string cachedReplayPath = MonoSingleton<TurboNet>.instance.jamManager.GetCachedReplayPath(this.level.boardId.id, profile2.userId);
			this.replayDownloader.DownloadAndPlayReplay(track, this.level.boardId.id, profile2, gameSystemSettings, GameSystem.GameMode.Jam, true, cachedReplayPath, null, null, null, true);
		});
		cachedBetterHighscore.RefreshNow(this.fileCacheListener);
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push("Pits");
	}

	private void OnClickPremium()
	{
		PremiumJamPopup premiumJamPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		premiumJamPopup.Init("jam_track", null);
		MonoSingleton<PopupSystem>.instance.Push(premiumJamPopup);
	}

	protected override void Update()
	{
		base.Update();
		// Downloads and listeners are not polled during menu transitions, so their callbacks never
		// fire mid-transition.
		if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			if (this.trackDownloader != null)
			{
				this.trackDownloader.Poll();
			}
			if (this.replayDownloader != null)
			{
				this.replayDownloader.Poll();
			}
			if (this.fileCacheListener != null)
			{
				this.fileCacheListener.Poll();
			}
			TurboNet instance = MonoSingleton<TurboNet>.instance;
			JamManager jamManager = instance.jamManager;
			JamDivision jamDivision = jamManager.jamDivision;
			if (this.jamRound != null)
			{
				this.UpdateTimeToNextJam();
				JamRound.Phase phaseFromCurrentTime = this.jamRound.GetPhaseFromCurrentTime();
				if (this.jamRoundPhase != phaseFromCurrentTime)
				{
					this.OnJamPhaseChanged(phaseFromCurrentTime);
				}
				// A change of division, or a new score uploaded by the player, marks the
				// leaderboard summary stale.
				if (this.divisionNumber != jamDivision.division)
				{
					this.divisionNumber = jamDivision.division;
					this.leaderboardSummary.MarkOutOfDate();
				}
				if (this.leaderboardSummary.DidPlayerUploadNewScore())
				{
					this.leaderboardSummary.MarkOutOfDate();
				}
				CachedJamEvent @event = this.GetEvent(this.jamRound, this.isCurrentRound);
				bool flag = true;
				// The activity indicator shows while the leaderboard, or the data of an existing
				// event, is still loading. It stays hidden while the no-connection panel is
				// visible.
				flag &= this.leaderboardSummary.IsUpToDate();
				if (@event != null && @event.HasItem() && @event.Get().exists)
				{
					flag &= MonoSingleton<TurboNet>.instance.jamEventManager.IsAllEventDataLoaded(@event.Get());
				}
				this.trackActivityIndicator.SetActive(!flag && !this.noConnection.isVisible);
			}
			// Redraws only when the contents differ. The count check comes first, because
			// SequenceEqual compares the key/value pairs in enumeration order.
			if (this.latestDisplayedTrackInfo == null || this.trackInfo.Count != this.latestDisplayedTrackInfo.Count || !this.trackInfo.SequenceEqual(this.latestDisplayedTrackInfo))
			{
				this.SetTrackInfoTexts(this.trackInfo);
			}
		}
	}

	private void UpdateTimeToNextJam()
	{
		this.lblNextJam.text = this.jamRound.GetJamTimeText(this.isCurrentRound);
	}

	private void OnJamPhaseChanged(JamRound.Phase phase)
	{
		this.jamRoundPhase = phase;
		// Play and the opponent-count button appear only during the OPEN phase of the current
		// round.
		bool flag = this.isCurrentRound && phase == JamRound.Phase.OPEN;
		this.playButton.gameObject.SetActive(flag);
		this.cycleOpponentCountButton.gameObject.SetActive(flag);
	}
}
