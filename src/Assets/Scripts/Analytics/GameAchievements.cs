/*
 * Turns gameplay events into named variables in the achievement system and saves them. NewLevel
 * and Restarted clear the per-race variables through BeginNewRace and count attempts. DidStunts
 * and CrossedFinishLine then write the race results. In Jam mode, CrossedFinishLine also tracks
 * wins per day, play on consecutive days and wins in consecutive jam rounds, using the day of the
 * year and the jam round number. The bike and PvP reward helpers find the next locked reward, or
 * the first reward that is unlocked but not yet shown. They set a "did_show_" flag so each reward
 * is reported once. The PvP reward list is sorted by player level and cached in a static field.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public static class GameAchievements
{
	/// <summary>
	/// Clears last race's stats first so they don't carry into this one. The context flags are
	/// forced false while watching a replay, so replays never count as country, social or Jam play.
	/// The method ends with AddAttempt, which also saves.
	/// </summary>
	public static void NewLevel()
	{
		Achievements.AchievementSystem system = MonoSingleton<Achievements.AchievementSystem>.instance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		bool isReplay = gameSystem.isWatchingReplay;
		
		BeginNewRace();
		
		system.SetVariable<string>("track_name", MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name);
		system.SetVariable<string>("game_mode", MonoSingleton<GameSystem>.instance.gameMode.ToString().ToUpper());
		system.SetVariable<bool>("playing_country", !isReplay && gameSystem.settings.isPlayingNationOrRegion);
		// Only the first opponent is checked. Any() is needed because First() throws on an empty
		// sequence.
		system.SetVariable<bool>("playing_social", !isReplay && gameSystem.opponents.Any() && gameSystem.opponents.First().profile.isFriend);
		system.SetVariable<bool>("playing_jam", !isReplay && gameSystem.gameMode == GameSystem.GameMode.Jam);
		
		AddAttempt();
	}
	
	/// <summary>
	/// Resets the per-race variables without saving; every caller saves afterwards, directly or
	/// through AddAttempt.
	/// </summary>
	private static void BeginNewRace()
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		sys.SetVariable<bool>("won", false);
		
		// doing stunts
		sys.SetVariable<int>("backflips", 0);
		sys.SetVariable<int>("backflips_consecutive", 0);
		sys.SetVariable<int>("frontflips", 0);
		sys.SetVariable<int>("frontflips_consecutive", 0);
		
		sys.SetVariable<float>("stoppie_duration", 0.0f);
		sys.SetVariable<float>("wheelie_duration", 0.0f);
		
		// SP/MP
		sys.SetVariable<int>("rocketsUsed", 0);
		// float.MaxValue marks a race with no finish yet. CrossedFinishLine overwrites it with the
		// real time.
		sys.SetVariable<float>("finish_time", float.MaxValue);
	}
	
	/// <summary>
	/// Writes absolute counts recounted from Divisions rather than incrementing, so reporting the
	/// same track twice cannot inflate the totals.
	/// </summary>
	public static void CareerTrackFinished(bool won)
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		int numTracksCompleted;
		int numAcesCompleted;
		Divisions.instance.CountCompletedTracks(out numTracksCompleted, out numAcesCompleted);
		
		sys.SetVariable<int>("career_tracks_completed", numTracksCompleted); 
		sys.SetVariable<int>("career_aces_completed", numAcesCompleted);
		
		sys.SaveIfDirty();
	}
	
	public static void UnlockedBonusTrack(TrackDescriptor trackDesc)
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		// One variable per track, keyed by file name: a filename "x" gives "unlocked_track_x".
		sys.SetVariable<bool>(string.Format("unlocked_track_{0}", trackDesc.filename), true);
		
		sys.SaveIfDirty();
	}
	
	public static void CrossedFinishLine(bool won, float playerTime)
	{
		GameSystem system = MonoSingleton<GameSystem>.instance;
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
				
		sys.SetVariable<int>("rocketsUsed", MonoSingleton<LogicSystem>.instance.rocketsUsed);
		sys.SetVariable<float>("finish_time", playerTime);
		sys.SetVariable<bool>("won", won);
		
		// ReplayAttack finishes add a leaderboard win even when won is false; Jam finishes add one
		// only on a win.
		if((won && system.gameMode == GameSystem.GameMode.Jam) || system.gameMode == GameSystem.GameMode.ReplayAttack)
		{
			int numLeaderboardWins = sys.GetVariable<int>("win_leaderboard");
			sys.SetVariable<int>("win_leaderboard", ++numLeaderboardWins);
		}
		
		if(system.gameMode == GameSystem.GameMode.Jam)
		{
			// Uses the server time when available, converted to local time. DayOfYear runs from 1
			// to 365, or 366 in leap years.
			DateTime currentTime = TimeUtil.serverTimeIfAvailable.ToLocalTime();
			int currentDay = currentTime.DayOfYear;
			
			if(won)
			{
				int lastWinJamDay = sys.GetVariable<int>("last_jam_win_day");
				int numWinsToday = sys.GetVariable<int>("jam_race_wins_today");
				
				// A different day usually starts a new daily count. If the stored day is one day
				// ahead (for example stored 41, now 40), or it is day 1 while now is day 365 or
				// later, it is treated as midnight skew. In that case the count and the stored day
				// are kept. Otherwise the count restarts from 0 and today is stored, so the first
				// win of a new day writes 1.
				if(lastWinJamDay != currentDay)
				{
					if(lastWinJamDay == currentDay + 1 || (currentDay >= 365 && lastWinJamDay == 1))
					{
						// daytime just changed to midnight, so we'll keep win count for today
					}
					else
					{
						numWinsToday = 0;
						sys.SetVariable<int>("last_jam_win_day", currentDay);
					}
				}
				
				sys.SetVariable<int>("jam_race_wins_today", numWinsToday + 1);
			}

			int lastRaceJamDay = sys.GetVariable<int>("last_jam_race_day");
			int numConsequitiveJamRounds = sys.GetVariable<int>("jam_races_consecutive_days");
			
			// Example: stored day 40 with a streak of 3. Day 41 gives 4, day 45 resets to 1, and
			// day 39 counts as skew and writes nothing. The lastRaceJamDay >= 365 test lets day
			// 365 or 366 roll over to day 1 without breaking the streak.
			if(lastRaceJamDay != currentDay)
			{
				bool shouldIgnoreConsequitiveDays = false;
				
				if(lastRaceJamDay == currentDay - 1 || (lastRaceJamDay >= 365 && currentDay == 1))
				{
					++numConsequitiveJamRounds;
				}
				else if(lastRaceJamDay == currentDay + 1 || (currentDay >= 365 && lastRaceJamDay == 1))
				{
					// this time was at 23:59:00, but we now have 00:00:00 after adjusting for timezone skew
					// do nothing
					shouldIgnoreConsequitiveDays = true;
				}
				else
				{
					numConsequitiveJamRounds = 1;
				}
				
				if(!shouldIgnoreConsequitiveDays)
				{
					sys.SetVariable("last_jam_race_day", currentDay);
					sys.SetVariable("jam_races_consecutive_days", numConsequitiveJamRounds);
				}
			}
			
			if(won)
			{
				int currentJamRound = (int)MonoSingleton<TurboNet>.instance.jamManager.jamRound.roundNumber;
				// When int.MinValue comes back, lastWinningJamRound + 1 matches no real round, so
				// the first recorded win starts the streak at 1.
				int lastWinningJamRound = sys.GetVariable<int>("last_jam_round_number", int.MinValue);
				int numConsequitiveRacesWon = sys.GetVariable<int>("jam_races_won_consecutive_jam_rounds");
				
				// Extra wins in the same round leave the streak alone. Example: last round 7.
				// Winning in round 8 increments the streak, while winning in round 10 resets it to
				// 1.
				if(currentJamRound != lastWinningJamRound)
				{
					if(currentJamRound == lastWinningJamRound + 1)
					{
						++numConsequitiveRacesWon;
					}
					else
					{
						numConsequitiveRacesWon = 1;
					}
					
					sys.SetVariable("jam_races_won_consecutive_jam_rounds", numConsequitiveRacesWon);
					sys.SetVariable("last_jam_round_number", currentJamRound);
				}
				
				
				// Counts every Jam win, including several wins in one round.
				int numWon = sys.GetVariable<int>("jam_won_race");
				sys.SetVariable<int>("jam_won_race", ++numWon);
			}
		}
		
		sys.SaveIfDirty();
	}
	
	
	/// <summary>
	/// Sets the target of the "all_tracks_aced" achievement to the number of tracks, never below
	/// 48. For example, 40 tracks gives 48 and 60 tracks gives 60. It does not save.
	/// </summary>
	public static void UpdateTrackAchievements()
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		int totalTrackCount = Mathf.Max(Divisions.instance.totalNumberOfTracks, 48);
		
		// Careers Aced Achievement
		{
			var acheivementAces = sys.GetAchievement("all_tracks_aced");
			if (acheivementAces != null)
			{
				List<Achievements.Requirement> requirements = acheivementAces.requirements;
				for (int i = 0; i < requirements.Count; i++)
				{
					// Only an int variable requirement on "career_aces_completed" is updated. Any
					// other requirement logs a warning and keeps its target.
					var variableRequirement = requirements[i] as Achievements.VariableRequirement<int>;
					if (variableRequirement != null && variableRequirement.type == "int" && variableRequirement.variable == "career_aces_completed")
					{
						variableRequirement.UpdateRequiredValue(totalTrackCount);
					}
					else
						Debug.LogWarning ("requirement of wrong type...");
				}
			}
		}
	}
	
	/// <summary>
	/// Always clears the race stats, but counts an attempt only when the player had gone more than
	/// 60 from the start.
	/// </summary>
	public static void Restarted(float distanceFromStart)
	{
		BeginNewRace();
		
		// if player left race after a while, we should count as attempt
		if(distanceFromStart > 60.0f)
			AddAttempt();
		
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		sys.SaveIfDirty();
	}
	
	/// <summary>
	/// Leaderboard play or Jam mode bumps "social_attempts"; Jam mode also bumps "jam_attempts", so
	/// one Jam race raises both counters.
	/// </summary>
	private static void AddAttempt()
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		
		// have to be playing on leaderboard to track...
		if(gameSystem.settings.isPlayingOnLeaderboard || gameSystem.gameMode == GameSystem.GameMode.Jam)
		{
			int attempts = sys.GetVariable<int>("social_attempts");
			sys.SetVariable<int>("social_attempts", attempts + 1);
		}
		
		if(gameSystem.gameMode == GameSystem.GameMode.Jam)
		{
			int jamAttempts = sys.GetVariable<int>("jam_attempts");
			sys.SetVariable<int>("jam_attempts", jamAttempts + 1);
		}
		
		sys.SaveIfDirty();
	}
	
	/// <summary>
	/// Sets a one-time flag; calling again just writes true again.
	/// </summary>
	public static void CustomizeChangedBikeColor()
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		sys.SetVariable<bool>("customize_bike_1_completed", true);
		
		sys.SaveIfDirty();
	}
	
	public static void LoginTurboNet()
	{
		var sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		sys.SetVariable<bool>("login_turbonet_completed", true);
		
		sys.SaveIfDirty();
	}
	
	/// <summary>
	/// Overwrites the stats with absolute values instead of adding to them. No save happens here;
	/// the values are stored by a later SaveIfDirty call, such as the one in CrossedFinishLine.
	/// </summary>
	public static void DidStunts(int backflips, int backflipsconsecutive, int frontflips, int frontflipsconsecutive, float stoppie, float wheelie)
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		sys.SetVariable<int>("backflips", backflips);
		sys.SetVariable<int>("backflips_consecutive", backflipsconsecutive);
		sys.SetVariable<int>("frontflips", frontflips);
		sys.SetVariable<int>("frontflips_consecutive", frontflipsconsecutive);
		sys.SetVariable<float>("stoppie_duration", stoppie);
		sys.SetVariable<float>("wheelie_duration", wheelie);
	}
	
	/// <summary>
	/// Keeps the lowest division number reached. Example: stored 11, division 9 stores 9, and a
	/// later division 10 leaves 9 in place.
	/// </summary>
	public static void CheckReachDivision(Drasania.Net.JamDivision jamDivision)
	{
		const int USE_DEFAULT_IF_NONSET = 11; // at the time of this writing Rhino tier ID is 12, which is certainly higher than what we want!
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		int lastDivisionIndex = sys.GetVariable<int>("jam_reach_division", USE_DEFAULT_IF_NONSET);
		
		if(jamDivision.division < lastDivisionIndex)
		{
			sys.SetVariable<int>("jam_reach_division", jamDivision.division);
			sys.SaveIfDirty();
		}
	}
	
	public static void ShowAchievement(Achievements.Achievement achievement)
	{
		MonoSingleton<NotificationDisplay>.instance.ShowAchievement(achievement);
	}

	/// <summary>
	/// Bike achievement ids are "bike1", "bike2" and upward, probed in order.
	/// </summary>
	const int bikeStartIndex = 1;
	
	/// <summary>
	/// Walks bike1, bike2 and so on until an id is missing, and returns the first index that is
	/// still locked. Example: bike1 and bike2 unlocked, bike3 locked returns 3. Returns -1 when
	/// every existing bike is unlocked or "bike1" does not exist.
	/// </summary>
	public static int GetNextBikeIndex()
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		int i = bikeStartIndex;
		string id = "bike" + i;
		while(sys.HasAchievement(id))
		{
			Achievements.Achievement achievment = sys.GetAchievement(id);
			if(achievment != null && !achievment.unlocked)
			{
				return i;
			}
			id = "bike" + (++i);
		}
		return -1;
	}
	
	/// <summary>
	/// Filled on the first GetPvpRewardAchievements call and reused afterwards. Nothing here resets
	/// it, so it holds the rewards present at that first call.
	/// </summary>
	static List<Achievements.Achievement> cachedRewardAchievements = null;
	/// <summary>
	/// Returns the first locked reward in level order, or null when the list is empty or fully
	/// unlocked. A caller may pass its own list to skip the cached one.
	/// </summary>
	public static Achievements.Achievement GetNextPvpRewardAchievement(List<Achievements.Achievement> achievements = null)
	{
		Achievements.Achievement nextPvpAchievements = null;
		
		if (achievements == null)
			achievements = GetPvpRewardAchievements();
		
		for(int i = 0; i < achievements.Count; i++)
		{
			if (!achievements[i].unlocked)
			{
				return achievements[i];
			}
		}

		return nextPvpAchievements;
	}
	
	public static List<Achievements.Achievement> GetPvpRewardAchievements()
	{
		if (cachedRewardAchievements == null)
			cachedRewardAchievements = SortPvpRewardAchievements ();
		return cachedRewardAchievements;
	}
	
	/// <summary>
	/// Collects the ids in PvPRewards.rewards that exist, then sorts them by required player level.
	/// An achievement's level is the required value of the first UnlockedAchievementRequirement
	/// whose referenced achievement's first requirement is an int "player_level" variable. Rewards
	/// with no such requirement sort as level 0.
	/// </summary>
	static List<Achievements.Achievement> SortPvpRewardAchievements()
	{
		Achievements.AchievementSystem achievementSystem = MonoSingleton<Achievements.AchievementSystem>.instance;
		var achievements = new List<Achievements.Achievement>();
		foreach (var achievementId in PvPRewards.rewards)
		{
			if (achievementSystem.HasAchievement(achievementId))
			{
				var achievement = achievementSystem.GetAchievement(achievementId);
				achievements.Add(achievement);
			}
		}
		achievements.Sort( (a,b) => {
			int? aPlayerLevel = null;
			int? bPlayerLevel = null;
			
			foreach(Achievements.Requirement r in a.requirements)
			{
				if(r is Achievements.UnlockedAchievementRequirement)
				{
					Achievements.UnlockedAchievementRequirement ur = r as Achievements.UnlockedAchievementRequirement;
					Achievements.Achievement ra = achievementSystem.GetAchievement(ur.achievementId);
					if(ra.requirements.Count > 0)
					{
						Achievements.Requirement iR = ra.requirements[0];
						if(iR is Achievements.VariableRequirement<int>)
						{
							var inner = iR as Achievements.VariableRequirement<int>;
							if(inner.variable == "player_level")
							{
								aPlayerLevel = inner.requiredValue;
								break;
							}
						}
					}
				}
			}
			foreach(Achievements.Requirement r in b.requirements)
			{
				if(r is Achievements.UnlockedAchievementRequirement)
				{
					Achievements.UnlockedAchievementRequirement ur = r as Achievements.UnlockedAchievementRequirement;
					Achievements.Achievement ra = achievementSystem.GetAchievement(ur.achievementId);
					if(ra.requirements.Count > 0)
					{
						Achievements.Requirement iR = ra.requirements[0];
						if(iR is Achievements.VariableRequirement<int>)
						{
							var inner = iR as Achievements.VariableRequirement<int>;
							if(inner.variable == "player_level")
							{
								bPlayerLevel = inner.requiredValue;
								break;
							}
						}
					}
				}
			}
			
			// The sort is ascending: levels 5 and 10 give -5, so the level-5 reward comes first.
			// List.Sort is not stable, so equal levels may come out in any order.
			return (aPlayerLevel ?? 0) - (bPlayerLevel ?? 0);
		});
		
		return achievements;
	}
	
	/// <summary>
	/// Returns the index of the first bike that is unlocked but not yet shown, or -1.
	/// CheckShowReward marks the bike as shown, so the next call moves on to the next such bike. It
	/// saves only when a bike was found.
	/// </summary>
	public static int CheckShowBikeUnlocked()
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		
		int newBikeIdShow = -1;
		int i = bikeStartIndex;
		string id = "bike" + i;
		while(sys.HasAchievement(id)) 
		{
			Achievements.Achievement achievement = sys.GetAchievement(id);
			bool showReward = CheckShowReward(achievement);
			if(showReward)
			{
				newBikeIdShow = i;
				break;
			}
			id = "bike" + (++i);
		}
		if(newBikeIdShow >= 0)
		{
			sys.SaveIfDirty();
		}
		
		return newBikeIdShow;
	}
	/// <summary>
	/// Same as CheckShowBikeUnlocked, but for PvP rewards in level order. It returns the
	/// achievement itself, or null.
	/// </summary>
	public static Achievements.Achievement CheckShowPVPRewardUnlocked(List<Achievements.Achievement> achievements = null)
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		if (achievements == null)
			achievements = GetPvpRewardAchievements();
		foreach(var achievement in achievements) 
		{
			var showReward = CheckShowReward(achievement);
			if (showReward)
			{
				sys.SaveIfDirty();
				return achievement;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Sets "did_show_&lt;id&gt;" to true and registers it as persisting with the Max merge
	/// operator. It does not save; the callers shown here save afterwards.
	/// </summary>
	public static void SetRewardShown(Achievements.Achievement achievement)
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		string did_show_key = "did_show_" + achievement.id;
		sys.SetVariable<bool>(did_show_key, true);
		sys.MarkVariableAsPersisting(did_show_key, Achievements.MergeOperator.Max);
	}
	
	/// <summary>
	/// Returns true at most once per unlocked achievement. The first true result also sets the
	/// did_show flag, so calling this method counts as showing the reward.
	/// </summary>
	private static bool CheckShowReward(Achievements.Achievement achievement)
	{
		Achievements.AchievementSystem sys = MonoSingleton<Achievements.AchievementSystem>.instance;
		if(achievement != null && achievement.unlocked)
		{
			string did_show_key = "did_show_" + achievement.id;
			bool did_show = sys.GetVariable<bool>(did_show_key);

			if(!did_show)
			{
				SetRewardShown(achievement);
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Requires "pvpreward_turbozilla_bike_skin" and bike1 through bike7, eight ids in all. It
	/// throws on the first id that is missing or maps to null.
	/// </summary>
	public static void VerifyLoadedAchievements(Dictionary<string, Achievements.Achievement> achievements)
	{
		var mustHave = new List<string>(20);
		
		mustHave.Add("pvpreward_turbozilla_bike_skin");
		
		for(int i = 1; i < 8; i++)
			mustHave.Add("bike" + i);
		
		for(int i = 0; i < mustHave.Count; i++)
		{
			string key = mustHave[i];
			Achievements.Achievement achievement;
			achievements.TryGetValue(key, out achievement);
			if(achievement == null)
				throw new Exception("Missing achievement \"" + key + "\"");
		}
	}
}
