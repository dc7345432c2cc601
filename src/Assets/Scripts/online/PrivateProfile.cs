/*
 * Keeps the player's private progress flags and counters, saves them to a local file and
 * reconciles them with a server copy. Init loads the file first and then registers the singleton
 * with the Synchronizer. Most mutating methods end in UpdateModificationDateAndSave, which stamps
 * the time and rewrites the whole file. The stored shape is a dictionary with a "version1"
 * section, a "version2" section and any other top-level keys, which are kept verbatim in
 * unknownData, so AsDictionary, Load and Merge must agree on every key string. Merge folds server
 * values in, mostly by maximum or logical OR, and returns whether the local copy should be pushed
 * back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using Drasania.Net;
using System.Linq;

public class PrivateProfile : MonoSingleton<PrivateProfile>, Synchronizable
{
	DateTime
	modificationDate;  // This is for one of our friends who reported strange behavior with progress resetting. It shouldn't happen on recent versions of the game when we introduced synchronization, but we include modification date just to be safe anyway.
	/// <summary>
	/// Starts as the construction time. Load and Merge replace it only with an earlier date, never
	/// a later one.
	/// </summary>
	public DateTime
	firstInstallDate = DateTime.Now;

	/// <summary>
	/// Set true only by Load when no save file exists, and cleared by Merge as soon as any server
	/// copy arrives.
	/// </summary>
	public bool
	isNewUser {get; private set;}

	/// <summary>
	/// Only rises: CheckThisVersionAsRated takes a maximum, and Merge adopts a server value only
	/// when it is larger.
	/// </summary>
	public int
	versionRated {get; private set;}

	public void CheckThisVersionAsRated ()
	{
		int
		oldVersionRated = versionRated;

		// Mathf.Max keeps a higher stored value. If versionRated already equals or exceeds the
		// constant, nothing changes, and the counter and file are left alone.
		versionRated = Mathf.Max (versionRated, 33554433);

		if (oldVersionRated != versionRated)
		{
			// Reset this counter for the new version
			rateUsShownNumberOfTimes = 0;

			UpdateModificationDateAndSave ();
		}
	}

	public int
	rateUsShownNumberOfTimes {get; private set;}

	public void IncreaseTimesRateButtonHasBeenShown ()
	{
		// Saved on every increment, so each display is on disk immediately.
		rateUsShownNumberOfTimes ++;

		UpdateModificationDateAndSave ();
	}

	/// <summary>
	/// Load and Merge write this backing field directly, so they do not trigger the save that the
	/// setter performs.
	/// </summary>
	bool
	m_gameCompleted;
	public bool
	gameCompleted
	{
		get
		{
			return m_gameCompleted;
		}
		set
		{
			m_gameCompleted = value;
			// Saves even when the assigned value equals the current one.
			UpdateModificationDateAndSave ();
		}
	}

	/// <summary>
	/// Plain fields: assigning them causes no save, so a caller must call Save or
	/// UpdateModificationDateAndSave for the change to reach disk.
	/// </summary>
	public bool gotFacebookRockets, gotTwitterRockets, gotGameCenterRockets, gotGooglePlayRockets, gotGameCircleRockets;

	public long
	numPlayedJamRounds;		// Does not induce a call to UpdateModificationDateAndSave ()
	public long?
	lastPlayedJamRound;		// Does not induce a call to UpdateModificationDateAndSave ()
	public long
	totalJamAttempts;

	private Attempts
	m_attempts = new Attempts ();
	public Attempts
	attempts
	{
		get {return m_attempts;}
	}
	/// <summary>
	/// Merge keeps the larger of the local and server values for both premium counters.
	/// </summary>
	public long premiumRoundsBought;
	public long premiumRoundsFree;

	public string eventEmail;
	public string lastOptedEvent;

	/// <summary>
	/// Only key presence matters. DidSee stores 1 and HasSeen tests the key, so a repeated DidSee
	/// changes no data but still rewrites the file.
	/// </summary>
	MutableDictionary
	hasSeenDict = new MutableDictionary ();
	public bool HasSeen (string what)
	{
		return hasSeenDict.HasKey (what);
	}
	public void DidSee (string what)
	{
		hasSeenDict[what] = 1;
		UpdateModificationDateAndSave ();
	}

	public bool hasChosenAvatar;

	/// <summary>
	/// Holds top-level sections other than version1 and version2, taken from disk or the server.
	/// AsDictionary writes them back so they survive a round-trip.
	/// </summary>
	Dictionary<string,object>
	unknownData = new Dictionary<string, object> ();

	/// <summary>
	/// Load runs before registration, so the object already holds the disk state when the
	/// synchronizer receives it.
	/// </summary>
	protected override void Init ()
	{
		// Load data from disk
		Load ();

		// Add the loaded instance to the synchronizer
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable (this);

		// Don't destroy it
		DontDestroyOnLoad (gameObject);
	}

	protected override void OnDestroy ()
	{
		// Checks hasInstance first, so teardown does not ask for a synchronizer when none exists.
		if (MonoSingleton<Synchronizer>.hasInstance)
			MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable (this);

		base.OnDestroy ();
	}

	void Load ()
	{
		// Reset before reading, so a file without a stored date leaves the oldest possible value.
		modificationDate = System.DateTime.MinValue;

		// Set when a version1 section lacks firstInstallDate. After loading, the file is rewritten
		// so the construction-time default gets stored.
		bool v1_didNotHaveFirstInstallDate = false;

		try
		{
			string
			savePath = GetSaveFilePath ();

			if (File.Exists (savePath))
			{
				// Load encrypted save file
				Dictionary<string, object>
				dict = LoadSaveData ();

				// Goes to the catch below, which logs the error and keeps the defaults; isNewUser
				// stays false in this case.
				if (dict == null)
					throw new Exception ("Private profile file exists but couldn't be loaded");

				// Load bad old stuff
				foreach (var item in dict)
				{
					// Sections are matched by key, and any other key is kept untouched in
					// unknownData.
					if (item.Key == "version1") // Version 1, before sync
					{
						var
						dd = new MutableDictionary ((Dictionary<string, object>)item.Value);

						if (dd.HasKey ("firstInstallDate"))
						{
							long
							date = (long)dd["firstInstallDate"];
							var
							dateValue = new DateTime (date);
							if (dateValue < firstInstallDate)
								firstInstallDate = dateValue;
						}
						else
							v1_didNotHaveFirstInstallDate = true;

						// Load meta data
						if (dd.HasKey ("modification date"))
						{
							long date = (long)dd["modification date"];
							modificationDate = new DateTime(date);
						}

						// Load attempts
						if (dd.HasKey ("attempts"))
							attempts.ApplyDictionary ((MutableDictionary)dd["attempts"]);

						if (dd.HasKey ("has seen"))
							hasSeenDict = (MutableDictionary)dd["has seen"] ?? new MutableDictionary ();

						m_gameCompleted = (bool)dd["game completed"];

						// Load facebook flag
						gotFacebookRockets = (bool)dd["got facebook rockets"];

						// Load twitter flag
						gotTwitterRockets = (bool)dd["got twitter rockets"];

						// load game center rockets flag
						gotGameCenterRockets = (bool)dd["got gamecenter rockets"];

						// load googleplay center rockets flag
						gotGooglePlayRockets = (bool)dd["got googleplay rockets"];

						// Read with WithDefault(false) rather than a cast, so a false value is
						// used when this key yields nothing.
						gotGameCircleRockets = dd["got gamecircle rockets"].WithDefault (false);
					}
					else if (item.Key == "version2") // Version 2, with sync
					{
						var
						dd = new MutableDictionary ((Dictionary<string, object>)item.Value);

						numPlayedJamRounds = (long)dd["num played jam rounds"];
						// The nullable cast lets a stored null come back as "no round played yet".
						lastPlayedJamRound = (long?)dd["last played jam round"];
						totalJamAttempts = (long)dd["jam attempts"];
						versionRated = (int)dd["has rated version"];
						rateUsShownNumberOfTimes = (int)dd["num times rate-us has been shown"];
						premiumRoundsBought = (long)dd["premium bought"];
						premiumRoundsFree = (long)dd["premium free"];
						eventEmail = (string)dd["event email"];
						lastOptedEvent = (string)dd["last opted event"];
						hasChosenAvatar = (bool)dd["has chosen avatar"];
					}
					else
						unknownData[item.Key] = item.Value;
				}
			}
			else
				isNewUser = true;
		}
		catch (Exception e)
		{
			// The error is logged and swallowed, so the game keeps whatever fields were set before
			// the exception.
			Debug.LogError ("Failed to load player profile.");
			Debug.LogException (e);
		}

		// Outside the try, so an exception thrown by this Save is not caught here.
		if (v1_didNotHaveFirstInstallDate)
		{
			// Resave with new value:
			Save ();
		}
	}

	public static string GetSaveDirectoryPath ()
	{
		return Path.Combine (Paths.DocumentsPath, "Progress");
	}

	public static string GetSaveFilePath ()
	{
		// Save and LoadSaveData consult the same switch, so the extension and the format (plain
		// JSON or encrypted) always match for reading and writing.
		if (DebugSettings.instance.useRawUserFiles)
			return Path.Combine (GetSaveDirectoryPath (), "private_profile.json");
		else
			return Path.Combine (GetSaveDirectoryPath (), "private_profile.msm2");
	}

	public static Dictionary<string, object> LoadSaveData ()
	{
		string path = GetSaveFilePath ();

		if (DebugSettings.instance.useRawUserFiles)
			return JSON.LoadFromFile (path);
		else
			return ZipUtil.LoadJSONEncrypted (path);
	}

	public int GetDaysSinceFirstInstall ()
	{
		// TimeSpan.Days truncates. For example, 1 day and 23 hours since install returns 1.
		return (DateTime.Now - firstInstallDate).Days;
	}

	public void UpdateModificationDateAndSave ()
	{
		// Merge compares this stamp with the server's modification date.
		modificationDate = TimeUtil.serverTimeIfAvailable;
		Save ();
	}

	public void UpdateLastPlayedJamRound (JamRound round)
	{
		// Counts a round only if it is newer than the recorded one and at least one of its levels
		// has a positive score. For example, with the last round at 7 and round 8 scoring [0,
		// 350], lastPlayedJamRound becomes 8 and numPlayedJamRounds rises by one.
		if (!lastPlayedJamRound.HasValue || round.roundNumber > lastPlayedJamRound.Value)
		{
			for (int i = 0; i < round.levels.Length; i++)
			{
				if (round.levels[i].GetScore () > 0)
				{
					lastPlayedJamRound = round.roundNumber;
					numPlayedJamRounds ++;
					UpdateModificationDateAndSave ();
					// Stops after the first scored level, so a round is counted and saved once.
					break;
				}
			}
		}
	}

	public string identifier
	{
		get {return "private-profile";}
	}

	public bool isPublic
	{
		get {return false;}
	}

	/// <summary>
	/// Builds the two versioned sections and appends the unknown keys. Those keys cannot overwrite
	/// either section, because Load and Merge never put "version1" or "version2" into unknownData.
	/// </summary>
	public Dictionary<string, object> AsDictionary ()
	{
		Dictionary<string, object>
		dict = new Dictionary<string, object> ();

		dict["modification date"] = modificationDate.Ticks;
		dict["game completed"] = m_gameCompleted;
		dict["attempts"] = attempts.ToDictionary ();
		// Copied into a new dictionary, so later DidSee calls do not change the returned snapshot.
		dict["has seen"] = new Dictionary<string, object> (hasSeenDict.hashtable);
		dict["firstInstallDate"] = firstInstallDate.Ticks;
		dict["got facebook rockets"] = gotFacebookRockets;
		dict["got twitter rockets"] = gotTwitterRockets;
		dict["got gamecenter rockets"] = gotGameCenterRockets;
		dict["got googleplay rockets"] = gotGooglePlayRockets;
		dict["got gamecircle rockets"] = gotGameCircleRockets;

		var dict2 = new Dictionary<string, object> ();
		dict2["num played jam rounds"] = numPlayedJamRounds;
		// Written as null when no round has been played.
		dict2["last played jam round"] = lastPlayedJamRound;
		dict2["jam attempts"] = totalJamAttempts;
		dict2["has rated version"] = versionRated;
		dict2["num times rate-us has been shown"] = rateUsShownNumberOfTimes;
		dict2["premium bought"] = premiumRoundsBought;
		dict2["premium free"] = premiumRoundsFree;
		dict2["event email"] = eventEmail;
		dict2["last opted event"] = lastOptedEvent;
		dict2["has chosen avatar"] = hasChosenAvatar;

		var result = new Dictionary<string, object> ();
		result["version1"] = dict;
		result["version2"] = dict2;
		foreach (var item in unknownData)
			result[item.Key] = item.Value;

		return result;
	}

	/// <summary>
	/// Left empty; in this class server data reaches the fields only through Merge.
	/// </summary>
	public void FromDictionary (Dictionary<string, object> dict)
	{
		// We load from server via LoadDictForUser
	}

	/// <summary>
	/// The directory is created first so that a fresh install can write the file; CreateDirectory
	/// does nothing when the directory already exists. Each call rewrites the whole profile.
	/// </summary>
	public void Save ()
	{
		// Ensure directory exists:
		Directory.CreateDirectory (GetSaveDirectoryPath ());

		if (DebugSettings.instance.useRawUserFiles)
			new MutableDictionary (AsDictionary ()).SaveToFile (GetSaveFilePath ());
		else
			ZipUtil.SaveJSONEncrypted (AsDictionary (), GetSaveFilePath ());
	}

	/// <summary>
	/// Applies a server copy to the local fields. Returns true when the local side holds something
	/// the server lacks, so the caller can upload AsDictionary. Merge itself writes nothing to
	/// disk.
	/// </summary>
	public bool Merge (Dictionary<string, object> server)
	{
		bool
		sendBackToServer = false;

		// Any server copy means the player is not new, even if no local file existed.
		isNewUser = false;

		Dictionary<string, object>
		v1 = server.GetRequiredValue<Dictionary<string, object>> ("version1");

		MutableDictionary
		dict = new MutableDictionary (v1);

		// A missing server date reads as DateTime.MaxValue, the latest possible time.
		long
		dateValue = dict["modification date"].WithDefault (DateTime.MaxValue.Ticks);

		var
		serverModificationDate = new DateTime (dateValue);

		if ( // Local data is newer than the server's, so send it back. Merging of "has seen" and "got rockets" is safe either way, so it's not within the conditional block.
		SyncUtil.IsLocalNewerThanServer (modificationDate, serverModificationDate)
		)
		{
			// Equal dates mean both sides already agree, so no push is requested.
			if (modificationDate != serverModificationDate)
				sendBackToServer = true;
		}

		// Has seen
		var
		hasSeen = (MutableDictionary)dict["has seen"];

		// Takes the union of seen keys; nothing is ever removed.
		if (hasSeen != null)
		{
			foreach (string what in hasSeen.Keys)
			{
				hasSeenDict[what] = 1;
			}
		}

		// The "first install date" is simply the earliest first install date of all the user's devices:
		var firstInstallDateValue = dict["firstInstallDate"].WithDefault (DateTime.Now.Ticks);
		var firstInstallDateServer = new DateTime (firstInstallDateValue);
		if (firstInstallDateServer < firstInstallDate)
			firstInstallDate = firstInstallDateServer;

		// Completion can only be switched on by the server copy, never off.
		if ((bool)dict["game completed"])
			m_gameCompleted = true;

		// Got all rockets
		gotFacebookRockets = gotFacebookRockets || (bool)dict["got facebook rockets"];
		// Each rocket flag is OR-ed, so once it is set on either side it stays set. These changes
		// do not request a push.
		gotTwitterRockets = gotTwitterRockets || (bool)dict["got twitter rockets"];
		gotGameCenterRockets = gotGameCenterRockets || (bool)dict["got gamecenter rockets"];
		gotGooglePlayRockets = gotGooglePlayRockets || (bool)dict["got googleplay rockets"];
		gotGameCircleRockets = gotGameCircleRockets || (bool)dict["got gamecircle rockets"];

		// For this part we'd like to apply actually correct purchases etc depending on who's newer, but it's easier to manually apply all known changes.
		var
		v2 = server.GetValue ("version2", null as Dictionary<string, object>);

		// A server copy without a version2 section skips this whole block.
		if (v2 != null)
		{
			dict = new MutableDictionary (v2);

			long
			numPlayedJamRounds_s = (long)dict["num played jam rounds"];
			long?
			lastPlayedJamRound_s = (long?)dict["last played jam round"];
			long
			totalJamAttempts_s = (long)dict["jam attempts"];
			long
			premiumRoundsBought_s = (long)dict["premium bought"];
			long
			premiumRoundsFree_s = (long)dict["premium free"];
			string
			eventEmail_s = (string)dict["event email"];
			string
			lastOptedEvent_s = (string)dict["last opted event"];
			// OR-ed like the rocket flags.
			hasChosenAvatar |= (bool)dict["has chosen avatar"];

			// A higher local count requests a push.
			if (numPlayedJamRounds > numPlayedJamRounds_s)
				sendBackToServer = true;

			// Keeps the larger round number. For example, local 7 and server 9 becomes 9; local 9
			// and server 7 stays 9 and requests a push.
			if (lastPlayedJamRound.HasValue)
			{
				// Choose the max
				if (!lastPlayedJamRound_s.HasValue || lastPlayedJamRound.Value > lastPlayedJamRound_s.Value)
				{
					// Local is better
					sendBackToServer = true;
				}
				else
					lastPlayedJamRound = lastPlayedJamRound_s;
			}
			else
			{
				// Override local value with server value because local value is empty
				lastPlayedJamRound = lastPlayedJamRound_s;
			}

			int
			versionRated_s = dict["has rated version"].WithDefault (0);
			int
			numTimes_s = dict["num times rate-us has been shown"].WithDefault (0);

			// The counter follows whichever side rated the newer version. For example, local (3,
			// 4) and server (5, 1) becomes (5, 1); if the versions are equal, the counter becomes
			// the larger of the two counts.
			if (versionRated_s > versionRated)
			{
				versionRated = versionRated_s;
				rateUsShownNumberOfTimes = numTimes_s;
			}
			else
				rateUsShownNumberOfTimes = Mathf.Max (rateUsShownNumberOfTimes, numTimes_s);

			// For example, local 12 and server 9 keeps 12 and requests a push; local 5 and server
			// 9 becomes 9.
			if (totalJamAttempts > totalJamAttempts_s)
				sendBackToServer = true;
			else
				totalJamAttempts = totalJamAttempts_s;

			if (premiumRoundsBought > premiumRoundsBought_s)
				sendBackToServer = true;
			else
				premiumRoundsBought = premiumRoundsBought_s;

			if (premiumRoundsFree > premiumRoundsFree_s)
				sendBackToServer = true;
			else
				premiumRoundsFree = premiumRoundsFree_s;

			// The server's email and event are taken only when the local data is not newer, and
			// only if they are non-empty, so an empty server value never erases a local one.
			if (!( // Event email.
			SyncUtil.IsLocalNewerThanServer (modificationDate, serverModificationDate)
			))
			{
				if (!string.IsNullOrEmpty (eventEmail_s))
					eventEmail = eventEmail_s;

				if (!string.IsNullOrEmpty (lastOptedEvent_s))
					lastOptedEvent = lastOptedEvent_s;
			}
		}

		// Unknown
		foreach (var item in server)
		{
			// Top-level server keys other than the two sections are copied into unknownData,
			// overwriting same-named local entries.
			if (item.Key != "version1" && item.Key != "version2")
				unknownData[item.Key] = item.Value;
		}

		return sendBackToServer;
	}

	/// <summary>
	/// Deletes the save file and reloads game content.
	/// </summary>
	public void Wipe ()
	{
		try
		{
			// Once the file is gone, Load finds nothing and marks the profile as new. Any
			// exception is swallowed.
			File.Delete (GetSaveFilePath ());
			Load ();
		}
		catch {}
	}
}
