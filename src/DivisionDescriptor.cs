/*
 * Loads one career division's track list from a packaged JSON entry, overlays the player's saved
 * per-track progress, and keeps that progress in step with the synchronizer. The constructor does
 * the whole setup in order: it extracts and parses the definition, builds the TrackDescriptor
 * list, reads the progress file and then registers for synchronization. AsDictionary,
 * LoadProgress, Save and Merge all use the same shape: an "unlocked" bool plus a "tracks" map from
 * each track filename to an object holding an integer "status". Statuses are compared as ordered
 * integers, so a higher status counts as every lower one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class DivisionDescriptor : Synchronizable
{
	public string            filename;
	public string            name;
	public List<TrackDescriptor> tracks;
	public string            nextDivFilename;
	/// <summary>
	/// Position of this division in Divisions.divisions. nextDivision and the next-division unlock
	/// check index that list with it.
	/// </summary>
	public int               divisionNumber;
	public string			 achievementId;
	private bool			 m_unlocked;
	private string 			 identifierName;
	
	protected DivisionDescriptor() {} // hide
	
	public DivisionDescriptor(string filename, int divisionNumber) {
		this.filename       = filename;
		this.divisionNumber = divisionNumber;

		// Unpacks the entry "<filename>.json" from the package Divisions/divisions.msm2 under the
		// app content path into memory.
		string divisionsPath = Path.Combine(Paths.AppContentDataPath, "Divisions");
		string divisionFile = filename + ".json";

		string divFile = Path.Combine(divisionsPath, "divisions.msm2");
		MutableDictionary dict = null;
		using (MemoryStream memStream = new MemoryStream()) {
			if (File.Exists(divFile))
			{
				using (FileStream packageFile = File.OpenRead(divFile))
				{
					if (! ZipUtil.UnpackFile(divisionFile, packageFile, memStream, false))
					{
						Debug.LogError("Failed to extract: " + divisionFile);
					}
				}
			}
			
			// An empty stream covers both a missing package and a failed extraction, so either one
			// ends construction with an exception instead of parsing nothing.
			if (memStream.Length == 0)
			{
				throw new Exception("Unable to load division");
			}
			
			memStream.Seek(0, SeekOrigin.Begin);
			dict = new MutableDictionary(memStream);
			
			LoadFromDictionary(dict);
		}

		// Progress is applied after LoadFromDictionary because it looks tracks up by their
		// filenames.
		LoadProgress();

		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
	}

	public TrackDescriptor  firstTrack { get { return tracks[0]; } }
	public TrackDescriptor  lastTrack  { get { return tracks[tracks.Count - 1]; } }

	/// <summary>
	/// Returns null for the last division in the list.
	/// </summary>
	public DivisionDescriptor 	nextDivision 			   { get { List<DivisionDescriptor> divisions = Divisions.instance.divisions;  if (divisionNumber + 1 < divisions.Count) return divisions[divisionNumber + 1]; else return null; } }

	public  bool                unlocked                   { get { if (DebugSettings.instance.unlockAllTracks) return true; if (!string.IsNullOrEmpty(achievementId) && DebugSettings.instance.unlockAllTracks) return true; return m_unlocked; } 	}

	public void LoadFromDictionary(MutableDictionary dict)
	{
		name            = (string) dict["name"];
		nextDivFilename = (string) dict["nextDivision"];
		achievementId 	= (string) dict["achievement"];
		tracks          = new List<TrackDescriptor>();
		
		MutableDictionary tracksDict = (MutableDictionary)dict["tracks"];
		MutableDictionary.Array  ordering   = (MutableDictionary.Array)dict["ordering"];
		
		int j = 0;
		// Every fourth track in order (indices 3, 7, 11, ...) becomes a bonus track; for example,
		// j = 7 gives 7 % 4 == 3.
		foreach (string trackName in ordering)
		{
            TrackDescriptor track = new TrackDescriptor(trackName, (MutableDictionary)tracksDict[trackName], j, this);
			if (j % 4 == 3) {
				track.bonusTrack = true;
			}
			tracks.Add(track);
			j++;
		}
	}

	public void Unlock() {
		m_unlocked = true;

		// Mark the first tracks as unlocked as well
		int unlockedCount = GameABTests.unlockCareerTracksOneByOne ? 1 : 3;
		for (int i = 0; i < unlockedCount && i < tracks.Count; i++)
		{
			TrackDescriptor track = tracks[i];
			if (!track.unlocked) {
				track.status = TrackDescriptor.Status.Unlocked;
			}
		}
	}
	
	/// <summary>
	/// Statuses are ordered, so an aced track counts as both completed and aced. For example, Aced,
	/// Completed and Unlocked give 2 completed and 1 aced.
	/// </summary>
	public void CountCompletedTracks(out int numCompleted, out int numAced)
	{
		numCompleted = 0;
		numAced = 0;
		for (int i = 0; i < tracks.Count; i++)
		{
			TrackDescriptor track = tracks[i];
			if (track.status >= TrackDescriptor.Status.Completed)
				numCompleted++;
			if (track.status >= TrackDescriptor.Status.Aced)
				numAced++;
		}
	}
	
	public void CountTrackStatus(out int numUnlocked, out int numCompleted, out int numAced)
	{
		numUnlocked = 0;
		numCompleted = 0;
		numAced = 0;
		for (int i = 0; i < tracks.Count; i++)
		{
			TrackDescriptor track = tracks[i];
			if (track.status >= TrackDescriptor.Status.Unlocked)
				numUnlocked++;
			if (track.status >= TrackDescriptor.Status.Completed)
				numCompleted++;
			if (track.status >= TrackDescriptor.Status.Aced)
				numAced++;
		}
	}

	public void LoadProgress()
	{
		DebugSettings settings = DebugSettings.instance;

		string progressSavePath = GetProgressSavePath();

		// With no progress file, the statuses set during construction stay as they are.
		if (File.Exists(progressSavePath))
		{
			MutableDictionary dict;
			// The debug raw mode reads the file directly; otherwise it goes through
			// ZipUtil.LoadJSONEncrypted.
			if (settings.useRawUserFiles)
				dict = new MutableDictionary(progressSavePath);
			else
				dict = new MutableDictionary(ZipUtil.LoadJSONEncrypted(progressSavePath));

			if (settings.unlockAllTracks)
				m_unlocked = true;
			else
				m_unlocked = (bool)dict["unlocked"];

			MutableDictionary tracksDict = (MutableDictionary) dict["tracks"];

			for (int i = 0; i < tracks.Count; i++)
			{
				TrackDescriptor track = tracks[i];

				MutableDictionary trackDict = (MutableDictionary)tracksDict[track.filename];
				// Tracks missing from the saved map keep their current status, so a newly added
				// track does not break loading.
				if (trackDict == null)
					continue;

				int status			= (int)trackDict["status"];

				track.status 		= (TrackDescriptor.Status)status;
			}
		}

		// This runs after the file is read, so the debug unlock-all setting wins over saved data
		// and also covers the no-file case.
		if (settings.unlockAllTracks) {
			m_unlocked = true;

			for (int i = 0; i < tracks.Count; i++) {
				TrackDescriptor track = tracks[i];
				if (!track.unlocked) {
					track.status = TrackDescriptor.Status.Unlocked;
				}
			}
		}
	}

	/// <summary>
	/// The extension follows the same raw-file debug setting that LoadProgress and Save use, so all
	/// three agree on the file.
	/// </summary>
	public string GetProgressSavePath()
	{
		if (DebugSettings.instance.useRawUserFiles)
			return GetSaveDirectoryPath() + "/" + filename + "_progress.json";
		else
			return GetSaveDirectoryPath() + "/" + filename + "_progress.msm2";
	}

	public static string GetSaveDirectoryPath()
	{
		return Path.Combine(Paths.DocumentsPath, "Progress");
	}

	public string identifier {
		get {
			if (identifierName == null)
				identifierName = "division_" + filename;
			
			return identifierName;
		}
	}
		
	public void Save() {
		try
		{
			string progressSaveDirectory = GetSaveDirectoryPath();
			
			Directory.CreateDirectory(progressSaveDirectory);
			
			string progressSavePath = GetProgressSavePath();

			if (DebugSettings.instance.useRawUserFiles)
				new MutableDictionary(AsDictionary()).SaveToFile(progressSavePath);
			else
				ZipUtil.SaveJSONEncrypted(AsDictionary(), progressSavePath);
		}
		catch (Exception e)
		{
			// Any failure is logged and swallowed, so callers never see an exception from saving.
			Debug.LogException(e);
		}
	}

	public bool isPublic
	{
		get { return false; }
	}

	public void FromDictionary(Dictionary<string, object> dict)
	{
	}

	/// <summary>
	/// Combines incoming progress into this division and only ever raises values: the unlocked flag
	/// only goes from false to true, and each track keeps the higher of the two statuses. Returns
	/// true when this side holds something the incoming data lacks, which tells the caller the
	/// incoming copy is behind.
	/// </summary>
	public bool Merge(Dictionary<string, object> dictionayToMerge)
	{
		MutableDictionary dict  = new MutableDictionary(dictionayToMerge);
		bool changedDictionary	= false;

		// 'Unlocked' is not overridden if the value already is true
		bool wasUnlocked = (bool) dict["unlocked"];

		if (!unlocked && wasUnlocked) {
			m_unlocked = true;
		} else if (unlocked && !wasUnlocked) {
			changedDictionary = true;
		}

		MutableDictionary tracksDict    = (MutableDictionary)dict["tracks"];
		
		for (int i = 0; i < tracks.Count; i++)
		{
			TrackDescriptor track = tracks[i];

			MutableDictionary trackDict = (MutableDictionary)tracksDict[track.filename];
			if (trackDict != null)
			{
				int trackStatus = (int) track.status;
				int otherStatus = (int) trackDict["status"];

				// 'Status' is overridden if the status is greater than the current
				if (trackStatus < otherStatus) {
					track.status = (TrackDescriptor.Status) otherStatus;
				} else if (trackStatus > otherStatus) {
					changedDictionary = true;
				}
			}
		}

		return changedDictionary;
	}
	
	/// <summary>
	/// Produces the shape LoadProgress reads. The unlocked value comes from the property, so the
	/// debug unlock-all setting is written through too.
	/// </summary>
	public Dictionary<string, object> AsDictionary()
	{
		MutableDictionary dict      = new MutableDictionary();
		dict["unlocked"] = unlocked;
		
		MutableDictionary tracksDict = new MutableDictionary();
		for (int i = 0; i < tracks.Count; i++)
		{
			TrackDescriptor track = tracks[i];
			
			MutableDictionary trackDict = new MutableDictionary();
			trackDict["status"]   = (int)track.status;

            tracksDict[track.filename] = trackDict;
		}
		dict["tracks"] = tracksDict;
		
		return dict.hashtable;
	}

	/// <summary>
	/// Deletes only the progress file and ignores any deletion error; in-memory statuses are
	/// untouched.
	/// </summary>
	public void Wipe()
	{
		try
		{
			File.Delete(GetProgressSavePath());
		}
		catch
		{
			//NOP
		}
	}
}
