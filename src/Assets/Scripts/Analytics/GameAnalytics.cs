/*
 * Gathers player statistics into string dictionaries keyed by dotted names. These cover career
 * progress, unlocked bikes, consumable counts, control settings, jam ranks and percentiles,
 * profile data and versus stats, plus win/lose streaks, login providers and challenge counts.
 * UpdateSessionUserProperties stamps its run time, and IsTimeToUpdateSessionUserProperties allows
 * another refresh 20 seconds later. Win/lose streaks and the premium-round count persist through
 * GamePrefs. Challenge counts and the last played track are kept in static fields.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Drasania.Net;

public static class GameAnalytics
{
	private const double UserPropertiesUpdateSeconds = 20.0;
	/// <summary>
	/// Stays "unknown" until SetLastPlayedTrack assigns it; modes not handled there keep the
	/// previous value.
	/// </summary>
	private static string lastPlayedTrack = "unknown";

	/// <summary>
	/// DateTime.MinValue makes the first time check return true.
	/// </summary>
	private static DateTime lastUserPropertiesUpdate = DateTime.MinValue;
	
	// social
	private static int numChallengeInvites = -1;
	private static int numActiveChallenges = -1;
	private static int numWaitingChallenges = -1;
	
	/// <summary>
	/// Subscribes TrackPurchasesSaved to purchase saves, then refreshes once. That refresh also
	/// starts the 20-second timer.
	/// </summary>
	public static void Init()
	{
		MonoSingleton<Purchases>.instance.purchaseSaveListener += TrackPurchasesSaved;
		
		UpdateSessionUserProperties();
	}
	
	/// <summary>
	/// Example with the last update at time t: t+21 s returns true and t+5 s returns false. A clock
	/// that moved back to t-60 s also returns true, so a clock change cannot block refreshes.
	/// </summary>
	public static bool IsTimeToUpdateSessionUserProperties()
	{
		var now = DateTime.UtcNow;
		DateTime timeout = lastUserPropertiesUpdate.AddSeconds(UserPropertiesUpdateSeconds);
		return now > timeout || now < lastUserPropertiesUpdate;
	}
	
	public static void UpdateSessionUserProperties()
	{
		lastUserPropertiesUpdate = DateTime.UtcNow;
		
		int numTracksCompleted;
		int numAcesCompleted;
		Divisions.instance.CountCompletedTracks(out numTracksCompleted, out numAcesCompleted);

		long? lastGlobalRank = null;
		long? lastDivisionRank = null;
		long? lastNationalRank = null;
		long? lastRegionalRank = null;
		
		// 100 is the worst percentile and is kept when no rank is known.
		float globalPercent = 100.0f;
		float divisionPercent = 100.0f;
		float nationalPercent = 100.0f;
		float regionalPercent = 100.0f;
		
		JamRound jamRound = null;
		JamDivision jamDivision = null;
		// Jam data is read only when authenticated and a cached round exists. Otherwise the ranks
		// stay null and their properties are left out.
		if(MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
			jamRound = jamManager.cachedJamRound.Get();
			if(jamRound != null)
			{
				jamDivision = jamManager.jamDivision;
				
				lastGlobalRank = jamDivision.lastGlobalRank;
				lastDivisionRank = jamDivision.lastDivisionRank;
				lastNationalRank = jamDivision.lastNationalRank;
				lastRegionalRank = jamDivision.lastRegionalRank;
				
				globalPercent = CalcRankPercent(lastGlobalRank, jamDivision.lastGlobalNumScores);
				divisionPercent = CalcRankPercent(lastDivisionRank, jamDivision.lastDivisionNumScores);
				nationalPercent = CalcRankPercent(lastNationalRank, jamDivision.lastNationalNumScores);
				regionalPercent = CalcRankPercent(lastRegionalRank, jamDivision.lastRegionalNumScores);
			}
		}
		
		int? numFacebookFriends = GamePrefs.numFacebookFriends;
		int? numTwitterFollowers = GamePrefs.numTwitterFollowers;
		
		// hasSocialFriends is true if either count is known, even a count of 0. Missing counts add
		// 0, so 10 friends and no follower count give 10.
		bool hasSocialFriends = numFacebookFriends != null || numTwitterFollowers != null;
		int numSocialFriends = (numFacebookFriends ?? 0) + (numTwitterFollowers ?? 0);
		
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		Achievements.Achievement bikeAchievement = null;
		int bikeUnlocked = 0;
		// Records the highest unlocked bike index among bike1 to bike7, not how many are unlocked.
		// If bike1, bike2 and bike4 are unlocked, the result is 4.
		for(int i = 1; i < 8; i++)
		{
			bikeAchievement = sys.GetAchievement("bike" + i);
			if(bikeAchievement != null && bikeAchievement.unlocked)
				bikeUnlocked = i;
		}
		
		
		PublicProfile publicProfile = PublicProfile.GetMe();
		PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
		Purchases purchases = MonoSingleton<Purchases>.instance;

		long? numPlayedJamRounds = privateProfile.numPlayedJamRounds;
		long? lastPlayedJamRound = privateProfile.lastPlayedJamRound;
		long? totalJamRoundAttempts = privateProfile.totalJamAttempts;
		var properties = new Dictionary<string, string>();
		properties["bought_anything"] = purchases.HasBoughtAnything().ToString();
		properties["career.tracks.completed"] = numTracksCompleted.ToString();
		properties["career.tracks.aced"] = numAcesCompleted.ToString();
		properties["bike.unlocked"] = bikeUnlocked.ToString();
		properties["rockets.available"] = purchases.GetNumberOfAvailableRockets().ToString();
		properties["rockets.bought"] = purchases.GetNumberOfBoughtRockets().ToString();
		properties["rockets.free"] = purchases.GetNumberOfFreeRockets().ToString();
		properties["timeextenders.available"] = purchases.GetNumberOfAvailableTimeExtenders().ToString();
		properties["timeextenders.bought"] = purchases.GetNumberOfBoughtTimeExtenders().ToString();
		properties["timeextendrs.free"] = purchases.GetNumberOfFreeTimeExtenders().ToString();
		properties["controls.throttle"] = (Config.instance.useAutoThrottle) ? "auto" : "regular";
		properties["controls.has_joystick"] = Config.instance.wasJoystickConnected.ToString();
		properties["android.version_code"] = Game.androidVersionCode.ToString();
		if(jamRound != null)
		{
			properties["premium.available"] = jamRound.premiumRoundsLeft.ToString();
			properties["premium.bought"] = privateProfile.premiumRoundsBought.ToString();
			properties["premium.free"] = privateProfile.premiumRoundsFree.ToString();
		}
		
		if(hasSocialFriends)
		{
			properties["social.num_friends"] = numSocialFriends.ToString();
		}

		if(MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			// A null long? turns into an empty string through ToString.
			properties["jam.num_played_rounds"] = numPlayedJamRounds.ToString();
			properties["jam.total_attempts"] = totalJamRoundAttempts.ToString();
			if(lastPlayedJamRound != null)
				properties["jam.last_played_round"] = lastPlayedJamRound.ToString();
		}
		
		if(jamDivision != null)
		{
			properties["jam.division"] = jamDivision.division.ToString();
		}
		
		if(lastGlobalRank != null)
		{
			properties["jam.rank.global"] = lastGlobalRank.ToString();
			properties["jam.rank.percent.global"] = globalPercent.ToString();
		}
		
		if(lastDivisionRank != null)
		{
			properties["jam.rank.division"] = lastDivisionRank.ToString();
			properties["jam.rank.percent.division"] = divisionPercent.ToString();
		}
		
		if(lastNationalRank != null)
		{
			properties["jam.rank.nation"] = lastNationalRank.ToString();
			properties["jam.rank.percent.nation"] = nationalPercent.ToString();
		}
		
		if(lastRegionalRank != null)
		{
			properties["jam.rank.region"] = lastRegionalRank.ToString();
			properties["jam.rank.percent.region"] = regionalPercent.ToString();
		}
		
		if(publicProfile.nation != null)
			properties["profile.nation"] = publicProfile.nation.id;
		
		if(publicProfile.region != null)
			properties["profile.region"] = publicProfile.region.id;
		
		properties["profile.level"] = publicProfile.level.ToString();
		// The highest position in the sorted reward list that is unlocked, or -1 when none is. If
		// positions 0 and 1 are unlocked, the result is 1.
		int rewardLevel = -1;
		
		var rewards = GameAchievements.GetPvpRewardAchievements();
		for(int i = 0; i < rewards.Count; i++)
		{
			if(rewards[i].unlocked)
			{
				rewardLevel = i;
			}
		}
		
		var pvpStats = publicProfile.pvpStats;
		
		properties["versus.unlocked_reward"] = rewardLevel.ToString();
		properties["versus.challenges_created"] = pvpStats.challengesCreated.ToString();
		properties["versus.challenges_accepted"] = pvpStats.challengesAccepted.ToString();
		properties["versus.challenges_completed"] = pvpStats.challengesCompleted.ToString();
		properties["versus.challenges_lost"] = pvpStats.challengesLost.ToString();
		properties["versus.challenges_won"] = pvpStats.challengesWon.ToString();
		properties["versus.losing_streak"] = pvpStats.losingStreak.ToString();
		properties["versus.win_streak"] = pvpStats.winStreak.ToString();
		properties["versus.random_matches_created"] = pvpStats.randomMatchesCreated.ToString();
		properties["versus.random_matches_accepted"] = pvpStats.randomMatchesAccepted.ToString();
		
		properties["platform"] = "google";
	}
	
	/// <summary>
	/// Divides rank by the number of scores and multiplies by 100: rank 50 of 200 gives 25, and
	/// rank 1 of 1000 gives 0.1. It returns 100 when either value is missing or the score count is
	/// 0 or less.
	/// </summary>
	private static float CalcRankPercent(long? rank, long? numScores)
	{
		if(rank != null && numScores != null)
		{
			long rankVal = rank.Value;
			long numScoresVal = numScores.Value;
			if(numScores != null && numScoresVal > 0)
			{
				// rank is sorted descending, so smaller is better!
				return (100.0f * (((float)rankVal)/((float)numScoresVal)));
			}
		}
		return 100.0f;
	}
	
	/// <summary>
	/// Career and ReplayAttack names include the division file name, for example
	/// "career.&lt;division&gt;.&lt;track number name&gt;". Challenge and Jam names use only the
	/// number name.
	/// </summary>
	public static void SetLastPlayedTrack(GameSystem.GameMode gameMode, TrackDescriptor track)
	{
		string trackNumber = track.ToTrackNumberName();
		
		if (gameMode == GameSystem.GameMode.Career) {
			lastPlayedTrack = "career." + track.division.filename + "." + trackNumber;
		} else if (gameMode == GameSystem.GameMode.ReplayAttack) {
			lastPlayedTrack = "attack." + track.division.filename + "." + trackNumber;
		} else if (gameMode == GameSystem.GameMode.Challenge) {
			lastPlayedTrack = "challenge." + trackNumber;
		} else if (gameMode == GameSystem.GameMode.Jam) {
			lastPlayedTrack = "jam." + trackNumber;
		}
	}
	
	/// <summary>
	/// A win adds to the win streak and clears the loss streak; a loss does the opposite. Example:
	/// 2 wins and 0 losses followed by a loss gives 0 and 1. Both values are saved to GamePrefs.
	/// </summary>
	public static void UpdateWinLoseStreak(bool didWin)
	{
		int wins = GamePrefs.winStreak;
		int loses = GamePrefs.loseStreak;
		
		if(didWin)
		{
			wins++;
			loses = 0;
		}
		else
		{
			wins = 0;
			loses++;
		}
		
		var properties = new Dictionary<string, string>();
		properties["winning_streak"] = wins.ToString();
		properties["losing_streak"] = loses.ToString();
		
		GamePrefs.winStreak = wins;
		GamePrefs.loseStreak = loses;
		GamePrefs.Save();

	}
	
	/// <summary>
	/// Adds a "true" entry only for each provider the user is logged in with; other providers have
	/// no entry.
	/// </summary>
	public static void UpdateLoginStatus(Drasania.Net.User user)
	{
		var props = new Dictionary<string, string>();
		if(user.IsLoggedIn<FacebookCredentials>())
		{
			props["login.facebook"] = "true";
		}
		if(user.IsLoggedIn<TwitterCredentials>())
		{
			props["login.twitter"] = "true";
		}
		if(user.IsLoggedIn<GameCenterCredentials>())
		{
			props["login.game_center"] = "true";
		}
		if(user.IsLoggedIn<GooglePlayCredentials>())
		{
			props["login.google_play"] = "true";
		}
	}
	
	/// <summary>
	/// Compares the stored premium-round count with the round's current count. Example: 5 stored, 3
	/// now gives numSpent 2 and stores 3. The saved value becomes the baseline for the next call,
	/// and equal counts do nothing.
	/// </summary>
	public static void SpendPremiumRounds(JamRound round)
	{
		int previousPremiumRoundsLeft = GamePrefs.analyticsPremiumRoundsLeft;
		if(previousPremiumRoundsLeft != round.premiumRoundsLeft)
		{
			int numSpent = (int)(previousPremiumRoundsLeft - round.premiumRoundsLeft);
			GamePrefs.analyticsPremiumRoundsLeft = (int)round.premiumRoundsLeft;
			GamePrefs.Save();
		}
	}
	
	/// <summary>
	/// Uses the live GameSystem mode when an instance exists, otherwise GameMode.chosenMode. Modes
	/// not listed map to "unknown".
	/// </summary>
	public static string GetGameModeName()
	{
		GameSystem.GameMode mode = MonoSingleton<GameSystem>.hasInstance ? MonoSingleton<GameSystem>.instance.gameMode : GameMode.chosenMode;
		switch(mode)
		{
			case GameSystem.GameMode.Career: return "career";
			case GameSystem.GameMode.ReplayAttack: return "attack";
			case GameSystem.GameMode.Jam : return "jam";
			case GameSystem.GameMode.Challenge : return "challenge";
		}
		return "unknown";
	}
	
	private static void TrackPurchasesSaved()
	{
		// rockets
		long totalUsedRockets = MonoSingleton<Purchases>.instance.GetNumberOfUsedRockets();
		long oldUsedRockets = MonoSingleton<Purchases>.instance.GetPreviousNumberOfUsedRockets();
		
		// Rockets used since the previously saved total, narrowed from long to int.
		int numUsedRocketsThisTime = (int)(totalUsedRockets - oldUsedRockets);
		if(numUsedRocketsThisTime > 0)
		{
		}
	}
	
	public static void UpdateNumChallenges(int numInvites, int numActive, int numWaiting)
	{
		// Skips the call when all three counts match the last ones stored. The fields are updated
		// only after the map is built.
		if(numInvites == numChallengeInvites && numActive == numActiveChallenges && numWaiting == numWaitingChallenges)
			return;
		
		int totalChallenges = numInvites + numActive + numWaiting;
		
		var properties = new Dictionary<string, string>();
		properties["versus.num_challenges"] = totalChallenges.ToString();
		properties["versus.num_invites"] = numInvites.ToString();
		properties["versus.num_active_challenges"] = numActive.ToString();
		properties["versus.num_waiting_challenges"] = numWaiting.ToString();
		
		numChallengeInvites = numInvites;
		numActiveChallenges = numActive;
		numWaitingChallenges = numWaiting;
	}
}
