/*
 * Holds the ordered chain of career divisions and decides what a race result unlocks. The lazily
 * created singleton loads divisions starting from "novice", following each division's
 * next-division filename until one is empty, and then refreshes track achievements.
 * CheckDivisionUnlocked writes new statuses into the TrackDescriptors, opens bonus tracks, next
 * blocks and the next division, and saves the affected DivisionDescriptors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Divisions
{
    public static readonly string defaultDivisionName = "novice";
    public List<DivisionDescriptor> divisions;
    public DivisionDescriptor       currentDivision;
	private int?		m_totalNumberOfTracks = null;
	/// <summary>
	/// Falls back to 48 before any load finishes and after a failed load. NumTracks instead sums
	/// the current lists.
	/// </summary>
	public int			totalNumberOfTracks { get { return m_totalNumberOfTracks ?? 48; } }

	private static Divisions m_instance;
	public static Divisions instance {
		get {
			if (m_instance == null) {
				// The instance is stored before LoadDivisions runs, so code reached during loading
				// that reads Divisions.instance gets this partly filled object instead of creating
				// another.
				m_instance = new Divisions();
				m_instance.LoadDivisions(defaultDivisionName);
			}
			
			return m_instance;
		}
	}

	public static void EnsureExistance()
	{
		if (m_instance == null)
		{
			m_instance = instance;
		}
	}

	public void LoadDivisions(string firstDivisionFilename)
	{
        InstallAssets.AssertAssetsInstalled("Divisions.LoadDivisions");

		string divisionFilename = firstDivisionFilename;
		int divisionNumber = 0;
		divisions = new List<DivisionDescriptor>();
		try
		{
			m_totalNumberOfTracks = 0;
			while (!string.IsNullOrEmpty(divisionFilename))
			{
				DivisionDescriptor division = new DivisionDescriptor(divisionFilename, divisionNumber);

				// The first division is always opened. Later ones already unlocked by saved data
				// go through Unlock again so their first tracks are open.
				if (divisionNumber == 0 || division.unlocked) {
					division.Unlock();
				}

				divisions.Add(division);
				m_totalNumberOfTracks += division.tracks.Count;
				divisionFilename = division.nextDivFilename;
				divisionNumber++;
			}
			
			if (divisions.Count > 0)
				currentDivision = divisions[0];
		}
		catch (Exception e)
		{
			// A failure keeps the divisions loaded so far, resets the cached total so the fallback
			// applies, leaves currentDivision unassigned and skips the achievement refresh.
			Debug.LogException(e);
			m_totalNumberOfTracks = null;
			return;
		}

		GameAchievements.UpdateTrackAchievements();
	}

	/// <summary>
	/// Gets a division descriptor by filename.
	/// </summary>
	/// <returns>The found descriptor, or null.</returns>
	public DivisionDescriptor GetDivisionByFilename(string name)
	{
		for (int i = 0; i < divisions.Count; ++i)
		{
			if (divisions[i].filename == name)
				return divisions[i];
		}
		return null;
	}

	public struct Unlocks
	{
		public bool unlockedAce;
		public bool unlockedBonusTrack;
		public bool unlockedDivision;
	}

	public Unlocks CheckDivisionUnlocked(TrackDescriptor track = null, bool wonCurrentTrack = false, bool acedCurrentTrack = false, bool isRacing = false, bool isRacingAce = false)
	{
		return CheckDivisionUnlocked(track, wonCurrentTrack, acedCurrentTrack, isRacing, isRacingAce, currentDivision);
	}

	/// <summary>
	/// Applies one race result and re-evaluates unlocks for div. Tracks form three blocks of four:
	/// three regular tracks, then a bonus track at indices 3, 7 and 11, so div needs at least
	/// twelve tracks. div is saved once at the end if anything changed.
	/// </summary>
	public Unlocks CheckDivisionUnlocked(TrackDescriptor track, bool wonCurrentTrack, bool acedCurrentTrack, bool isRacing, bool isRacingAce, DivisionDescriptor div)
	{
		Unlocks unlocked;
		unlocked.unlockedAce = false;
		unlocked.unlockedBonusTrack = false;
		unlocked.unlockedDivision = false;

		bool shouldSave = false;

		if (track != null)
		{
			// A win sets Completed only while the track's completed flag is false, and an ace sets
			// Aced only while its aced flag is false.
			if (! track.completed)
			{
				if (wonCurrentTrack)
				{
					track.status = TrackDescriptor.Status.Completed;
					shouldSave = true;
					if (isRacing) {
						string timeString = track.ToTrackNumberName();
					}
				}
				else
				{
					if (isRacing) {
                        string timeString = track.ToTrackNumberName();
					}
				}
			}
			
			if (! track.aced)
			{
				if (acedCurrentTrack)
				{
					track.status = TrackDescriptor.Status.Aced;
					unlocked.unlockedAce = true;
					shouldSave = true;

					if (isRacing) {
                        string timeString = track.ToTrackNumberName();
					}
				}
				else
				{
					if (isRacing && isRacingAce) {
                        string timeString = track.ToTrackNumberName();
					}
				}
			}
		}

		for (int i = 0; i < 3; i++)
		{
			// the three regular tracks of a block must be completed before the next block is unlocked
			int startOfBlock = i * 4;
			int endOfBlock = startOfBlock + 3;

			bool allCompleted = true;
			bool allAced      = true;

			for (int j = 0; j < 3; j++)
			{
				int trackIdx = startOfBlock + j;
				if (trackIdx >= div.tracks.Count)
					break;

				// In one-by-one mode, completing regular track j opens track j + 1 of the same
				// block, and only the third regular track decides whether the block counts as
				// completed. Otherwise all three must be completed, and in both modes all three
				// must be aced.
				if (GameABTests.unlockCareerTracksOneByOne) {
					// Mark next track as unlocked
					if (j < 2) {
						if (div.tracks[trackIdx].completed) {
							if (! div.tracks[trackIdx+1].unlocked) {
								div.tracks[trackIdx+1].status = TrackDescriptor.Status.Unlocked;
								shouldSave = true;
							}
						}
					} else {
						allCompleted &= div.tracks[trackIdx].completed;
					}
				} else {
					if (! div.tracks[trackIdx].completed) {
						allCompleted = false;
					}
				}

				if (! div.tracks[trackIdx].aced) {
					allAced = false;
				}

			}

			TrackDescriptor bonusTrack = div.tracks[endOfBlock];
			// Three aced regular tracks open the bonus track. The achievement call runs on every
			// check while the block stays aced, not only the first time.
			if (allAced)
			{
				if (! bonusTrack.unlocked)
				{
					unlocked.unlockedBonusTrack = true;
					bonusTrack.status = TrackDescriptor.Status.Unlocked;
					shouldSave = true;
				}
				GameAchievements.UnlockedBonusTrack(bonusTrack);
			}
			
			// The last block (i == 2) has no following block. By default, finishing tracks 0-2
			// opens 4, 5 and 6; in one-by-one mode only track 4 opens.
			if (allCompleted && i < 2)
			{
				int nextStartOfBlock = startOfBlock + 4;
				
				for (int j = 0; j < 3; j++)
				{
					int nextTrackIdx = nextStartOfBlock + j;
					if (nextTrackIdx >= div.tracks.Count)
						break;

					if (GameABTests.unlockCareerTracksOneByOne && j > 0)
						break;
					
					if (! div.tracks[nextTrackIdx].unlocked)
					{
						div.tracks[nextTrackIdx].status = TrackDescriptor.Status.Unlocked;
						shouldSave = true;
					}
				}
			}
		}

		// if we have completed all the tracks, let's unlock the next division
		if (div.divisionNumber + 1 < divisions.Count)
		{
			DebugSettings settings = DebugSettings.instance;

			DivisionDescriptor nextDiv = divisions[div.divisionNumber + 1];
			// The debug always-unlock setting re-runs this even when the next division is already
			// open.
			if (! nextDiv.unlocked || settings.alwaysUnlockNextDivision)
			{
				bool allCompleted = true;

				for (int i = 0; i < div.tracks.Count; i++)
				{
					TrackDescriptor t = div.tracks[i];

					if (t.bonusTrack)
						continue;

					if (! t.completed)
					{
						allCompleted = false;
						break;
					}
				}

				// && binds tighter than ||, so without the debug setting the next division opens
				// here only when every regular track is completed and it has no achievement id.
				if (allCompleted && string.IsNullOrEmpty(nextDiv.achievementId) || settings.alwaysUnlockNextDivision)
				{
					nextDiv.Unlock();
					unlocked.unlockedDivision = true;

					// The next division is saved right away, since only div is saved below.
					nextDiv.Save();
				}
			}
		}

		if (shouldSave) {
            div.Save();
        }

		return unlocked;
	}

    public int NumTracks
    {
        get {
            int total = 0;
            foreach (DivisionDescriptor div in divisions)
                total += div.tracks.Count;

            return total;
        }
    }

    public int NumDivisions
    {
        get {
            return divisions.Count;
        }
    }

    /// <summary>
    /// True when no division has an uncompleted regular track. Bonus tracks are ignored, and an
    /// empty list also gives true.
    /// </summary>
    public bool IsGameWon()
    {
        foreach (var div in divisions)
        {
            if (div.tracks.Exists((TrackDescriptor t) => { return (! t.bonusTrack) && (! t.completed); }))
            {
                return false;
            }
        }

        return true;
    }
    
	public void CountCompletedTracks(out int numCompleted, out int numAced)
	{
		numCompleted = numAced = 0;

		for (int i = 0; i < divisions.Count; i++)
		{
			int completed, aced;
			divisions[i].CountCompletedTracks(out completed, out aced);
			numCompleted += completed;
			numAced += aced;
		}
	}
	
	public void CountTrackStatus(out int numUnlocked, out int numCompleted, out int numAced)
	{
		numUnlocked = numCompleted = numAced = 0;
		
		for (int i = 0; i < divisions.Count; i++)
		{
			int unlockedCount, completed, aced;
			divisions[i].CountTrackStatus(out unlockedCount, out completed, out aced);
			numUnlocked += unlockedCount;
			numCompleted += completed;
			numAced += aced;
		}
	}
}
