/*
 * Holds a player's display data and, through PublicProfile, the local player's synchronizable
 * public record. Profile is a plain holder, built empty, from an id, from a PublicProfile or from
 * server user data. PublicProfile adds social counts, skin, bike class and PvP statistics. GetMe
 * lazily creates one shared PublicProfile, loads it from disk and registers it with the
 * Synchronizer; DestroyMe removes that registration. AsDictionary and FromDictionary share one
 * "version1" layout, which is used for the local file and by Merge. Merge either keeps newer local
 * data or adopts the server copy wholesale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasania.Net;

public class Profile
{
	/// <summary>
	/// name defaults to "Unknown", and both GetNameFor methods fall back to it.
	/// </summary>
	public string
	userId, name = "Unknown", realName;
	public Nation
	nation;
	public Region
	region;
	public string
	twitterId, twitterHandle;
	public string
	facebookId;
	public bool
	isFriend;
	public int
	division;
	/// <summary>
	/// Starts at 1, matching the default used by FromDictionary and the value set by Wipe.
	/// </summary>
	public long
	level = 1;
	public long
	paragon;
	public double
	levelProgress;

	public Profile ()
	{
	}

	/// <summary>
	/// Copies every shared field; ToProfile uses this constructor.
	/// </summary>
	public Profile (PublicProfile profile)
	{
		userId = profile.userId;
		name = profile.name;
		realName = profile.realName;
		nation = profile.nation;
		region = profile.region;
		twitterId = profile.twitterId;
		twitterHandle = profile.twitterHandle;
		facebookId = profile.facebookId;
		isFriend = profile.isFriend;
		division = profile.division;
		level = profile.level;
		paragon = profile.paragon;
		levelProgress = profile.levelProgress;
	}

	public Profile (string userId)
	{
		this.userId = userId;
	}

	/// <summary>
	/// UserData supplies no real name, nation, region, friend flag or division, so those keep their
	/// defaults.
	/// </summary>
	public Profile (Drasania.Net.Client.UserData data)
	{
		userId = data.userId;
		name = data.name;
		twitterId = data.twitterId;
		twitterHandle = data.twitterHandle;
		facebookId = data.facebookId;
		level = data.level;
		paragon = data.paragon;
		levelProgress = data.experienceProgress;
	}

	public string GetNameForTwitter ()
	{
		// For example, the handle "rider" gives "@rider"; a null or empty handle gives name.
		return string.IsNullOrEmpty (twitterHandle) ? name : "@" + twitterHandle;
	}

	public string GetNameForFacebook ()
	{
		// A null or empty realName falls back to name.
		return string.IsNullOrEmpty (realName) ? name : realName;
	}
}

public class PublicProfile : Profile, Synchronizable
{
	public int
	following;
	public int
	followers;
	public PlayerSkin
	playerSkin = new PlayerSkin ();
	private int
	m_bikeClass;
	/// <summary>
	/// A plain pass-through to m_bikeClass with no side effects.
	/// </summary>
	public int 
	bikeClass
	{
		get
		{
			return m_bikeClass;
		}
		set
		{
			m_bikeClass = value;
		}
	}

	public BikeSound.RiderVoice 
	voice = BikeSound.RiderVoice.Male;

	/// <summary>
	/// Stays at the minimum until a save file or server copy supplies a date; Load resets it here
	/// before reading.
	/// </summary>
	DateTime
	modificationDate = DateTime.MinValue;

	/// <summary>
	/// A struct: code changes the members through the pvpStats field in place. A copy taken into a
	/// local variable would not write back.
	/// </summary>
	public struct PvPStats
	{
		// Number of challenges started by the user
		public int
		challengesCreated;

		// Number of times other users accepted challenges
		public int
		challengesAccepted;

		// Challenges that also have scores
		public int
		challengesCompleted;
		public int
		challengesWon;
		public int
		challengesLost;

		// Streaks
		public int
		winStreak;
		public int
		losingStreak;

		// Unique users that have accepted random matchmaking. Obviously limited to the number of accepts, but may be smaller. Don't display this number explicitly.
		public int
		randomMatchesCreated;
		// Number of users that have created challenges that the user has accepted
		public int
		randomMatchesAccepted;

		public void CompleteChallenge (bool? won)
		{
			challengesCompleted ++;
			// A null result counts as completed but leaves the won, lost and streak counts
			// unchanged.
			if (won.HasValue)
			{
				if (won.Value)
				{
					// For example, winStreak 3 and losingStreak 0 become 4 and 0 after a win, and
					// 0 and 1 after a loss.
					challengesWon ++;

					winStreak ++;
					losingStreak = 0;
				}
				else
				{
					challengesLost ++;

					winStreak = 0;
					losingStreak ++;
				}
			}
		}
	}

	public PvPStats
	pvpStats = new PvPStats ();

	Dictionary<string,object>
	unknownData = new Dictionary<string, object> ();

	/// <summary>
	/// The shared local-player instance; it is null until GetMe first runs and again after
	/// DestroyMe.
	/// </summary>
	static PublicProfile myself = null;
	public static PublicProfile GetMe ()
	{
		if (myself == null)
		{
			myself = new PublicProfile ();
			// Set before Load, so "You" remains when the saved name is null, because
			// FromDictionary keeps the current name in that case.
			myself.name = "You";

			myself.Load ();

			MonoSingleton<Synchronizer>.instance.AddSynchronizeable (myself);
		}
		return myself;
	}

	/// <summary>
	/// Removes the singleton from the synchronizer.
	/// </summary>
	public static void DestroyMe ()
	{
		if (myself != null)
		{
			// Unregisters and drops the instance without saving; the next GetMe builds a fresh one
			// from disk.
			MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable (myself);
			myself = null;
		}
	}

	public Profile ToProfile ()
	{
		return new Profile (this);
	}

	public void CopyFromUser (User user)
	{
		// A null user leaves every field untouched.
		if (user == null)
			return;

		var fb = user.GetCredentials <FacebookCredentials> ();
		var tw = user.GetCredentials <TwitterCredentials> ();

		userId = user.userId;
		name = user.username;
		// A missing credential clears the matching ids to null rather than keeping old values.
		facebookId = fb == null ? null : fb.facebookId;
		twitterId = tw == null ? null : tw.twitterId;
		twitterHandle = tw == null ? null : tw.twitterHandle;
	}

	public void UpdateModificationDateAndSave ()
	{
		// Merge compares this stamp with the server's modification date.
		modificationDate = TimeUtil.serverTimeIfAvailable;
		Save ();
	}

	public static string GetSaveDirectoryPath ()
	{
		return System.IO.Path.Combine (Paths.DocumentsPath, "Progress");
	}

	public static string GetSaveFilePath ()
	{
		if (DebugSettings.instance.useRawUserFiles)
			return System.IO.Path.Combine (GetSaveDirectoryPath (), "public_profile.json");
		else
			return System.IO.Path.Combine (GetSaveDirectoryPath (), "public_profile.msm2");
	}

	void Load ()
	{
		modificationDate = DateTime.MinValue;

		try
		{
			string
			savePath = GetSaveFilePath ();

			// Without a file, every field keeps its current value.
			if (System.IO.File.Exists (savePath))
			{
				MutableDictionary
				dict;

				if (DebugSettings.instance.useRawUserFiles)
					dict = new MutableDictionary (savePath);
				else
					dict = new MutableDictionary (ZipUtil.LoadJSONEncrypted (savePath));

				// Goes through FromDictionary, so disk data is parsed the same way as a server
				// copy.
				FromDictionary (dict.hashtable);
			}
		}
		catch (Exception e)
		{
			Debug.LogError ("Failed to load player profile.");
			Debug.LogException (e);
		}
	}

	public string identifier
	{
		get {return "public-profile";}
	}

	public bool isPublic
	{
		get {return true;}
	}

	public Dictionary<string, object> AsDictionary ()
	{
		var
		v1 = new Dictionary<string, object> ();

		v1["userId"] = userId;
		v1["name"] = name;
		if (nation != null)
		{
			// The region is written only when a nation exists, matching FromDictionary, which
			// looks up a region only through a nation.
			v1["nation"] = nation.id;
			if (region != null)
				v1["region"] = region.id;
		}
		v1["following"] = following;
		v1["followers"] = followers;
		v1["twitterId"] = twitterId;
		v1["twitterHandle"] = twitterHandle;
		v1["facebookId"] = facebookId;
		v1["division"] = division;

		v1["skin"] = playerSkin.ToDictionary ();

		v1["bike class"] = bikeClass;

		var
		pvp = new Dictionary<string, object> ();
		pvp["challengesCreated"] = pvpStats.challengesCreated;
		pvp["challengesAccepted"] = pvpStats.challengesAccepted;
		pvp["challengesCompleted"] = pvpStats.challengesCompleted;
		pvp["challengesWon"] = pvpStats.challengesWon;
		pvp["challengesLost"] = pvpStats.challengesLost;
		pvp["winStreak"] = pvpStats.winStreak;
		pvp["losingStreak"] = pvpStats.losingStreak;
		pvp["randomMatchesCreated"] = pvpStats.randomMatchesCreated;
		pvp["randomMatchesAccepted"] = pvpStats.randomMatchesAccepted;
		v1["pvpStats"] = pvp;

		// Stored as ticks, which Load and Merge turn back into a DateTime.
		v1["modification date"] = modificationDate.Ticks;

		v1["profile level"] = level;
		v1["profile paragon"] = paragon;
		v1["profile levelProgress"] = levelProgress;

		var dict = new Dictionary<string, object> ();
		dict["version1"] = v1;
		// unknownData never holds "version1", so it cannot replace the section written above.
		foreach (var item in unknownData)
			dict[item.Key] = item.Value;

		return dict;
	}

	/// <summary>
	/// Replaces the fields from the version1 section and adds every other key to unknownData
	/// without clearing earlier entries.
	/// </summary>
	public void FromDictionary (Dictionary<string, object> dictionary)
	{
		foreach (var pair in dictionary)
		{
			if (pair.Key == "version1")
			{
				var dict = new MutableDictionary ((Dictionary<string,object>)pair.Value);

				userId = (string)dict["userId"];
				// A null stored name keeps the current one.
				name = (string)dict["name"] ?? name;
				nation = Nation.GetNation ((string)dict["nation"]);
				// Without a nation, the region keeps its previous value.
				if (nation != null)
					region = nation.GetRegion ((string)dict["region"]);
				following = (int)dict["following"];
				followers = (int)dict["followers"];
				twitterId = (string)dict["twitterId"];
				twitterHandle = (string)dict["twitterHandle"];
				facebookId = (string)dict["facebookId"];
				division = (int)dict["division"];
				// Falls back to Bike.defaultClass when the key is absent.
				this.bikeClass = Bike.defaultClass;
				if (dict.HasKey ("bike class"))
				{
					this.bikeClass = (int)dict["bike class"];
				}

				if (dict.HasKey ("skin"))
					playerSkin.LoadFromDictionary ((MutableDictionary)dict["skin"]);

				// With dictIsNewer true, the counters take the maximum and the streaks are
				// replaced by the stored ones.
				MergePvpStats (dict, true);

				level = dict["profile level"].WithDefault (1);
				paragon = dict["profile paragon"].WithDefault (0);
				levelProgress = dict["profile levelProgress"].WithDefault (0);

				// Load meta data
				if (dict.HasKey ("modification date"))
				{
					long date = (long)dict["modification date"];
					modificationDate = new DateTime(date);
				}
			}
			else
				unknownData[pair.Key] = pair.Value;
		}
	}

	/// <summary>
	/// Rewrites the whole file from AsDictionary, in the format chosen by the same switch that Load
	/// reads.
	/// </summary>
	public void Save ()
	{
		if (DebugSettings.instance.useRawUserFiles)
			new MutableDictionary (AsDictionary ()).SaveToFile (GetSaveFilePath ());
		else
			ZipUtil.SaveJSONEncrypted (AsDictionary (), GetSaveFilePath ());
	}

	/// <summary>
	/// Merge the version on the server, but prefer locally newer data.
	/// </summary>
	/// <param name="server">Server.</param>
	public bool Merge (Dictionary<string, object> server)
	{
		bool
		sendBackToServer = false;

		Dictionary<string, object>
		v1 = server.GetRequiredValue<Dictionary<string, object>> ("version1");

		MutableDictionary
		dict = new MutableDictionary (v1);

		// A missing server date reads as DateTime.MaxValue, the latest possible time.
		long
		dateValue = dict["modification date"].WithDefault (DateTime.MaxValue.Ticks);

		var
		serverModificationDate = new DateTime (dateValue);

		// If the local data counts as newer, it is kept and only the PvP stats are merged in;
		// otherwise FromDictionary overwrites the local fields with the server copy.
		if (SyncUtil.IsLocalNewerThanServer (modificationDate, serverModificationDate))
		{
			if (modificationDate != serverModificationDate)
			{
				// With dictIsNewer false, local streaks win unless both are zero.
				MergePvpStats (dict, false);

				// Yup, let's send new data back
				sendBackToServer = true;
			}

			// Restore unknown data to the version on the server
			foreach (var item in server)
			{
				// The server's extra top-level keys are stored here too, so they go back unchanged
				// when uploaded.
				if (item.Key != "version1")
					unknownData[item.Key] = item.Value;
			}
		}
		else
			FromDictionary (server);

		return sendBackToServer;
	}

	/// <summary>
	/// Counters take the larger of the local and stored values. For example, local 10 wins and
	/// stored 12 wins become 12. Streaks are copied only when the dictionary is newer or both local
	/// streaks are zero, so local winStreak 2 survives a stored 5 when dictIsNewer is false.
	/// </summary>
	void MergePvpStats (MutableDictionary dict, bool dictIsNewer)
	{
		// PvP
		// Not modification date dependant
		if (dict.HasKey ("pvpStats"))
		{
			var pvp = (MutableDictionary)dict["pvpStats"];
			pvpStats.challengesCreated = Mathf.Max (pvpStats.challengesCreated, (int)pvp["challengesCreated"]);
			pvpStats.challengesAccepted = Mathf.Max (pvpStats.challengesAccepted, (int)pvp["challengesAccepted"]);
			pvpStats.challengesCompleted = Mathf.Max (pvpStats.challengesCompleted, (int)pvp["challengesCompleted"]);
			pvpStats.challengesWon = Mathf.Max (pvpStats.challengesWon, (int)pvp["challengesWon"]);
			pvpStats.challengesLost = Mathf.Max (pvpStats.challengesLost, (int)pvp["challengesLost"]);

			if (dictIsNewer || (pvpStats.winStreak == 0 && pvpStats.losingStreak == 0))
			{
				pvpStats.winStreak = (int)pvp["winStreak"];
				pvpStats.losingStreak = (int)pvp["losingStreak"];
			}
			pvpStats.randomMatchesCreated = Mathf.Max (pvpStats.randomMatchesCreated, (int)pvp["randomMatchesCreated"]);
			pvpStats.randomMatchesAccepted = Mathf.Max (pvpStats.randomMatchesAccepted, (int)pvp["randomMatchesAccepted"]);
		}
	}

	/// <summary>
	/// Deletes the save file and reloads game content.
	/// </summary>
	public void Wipe ()
	{
		try
		{
			System.IO.File.Delete (GetSaveFilePath ());
			// The chained assignment nulls all five string fields.
			userId = realName = twitterId = twitterHandle = facebookId = null;
			name = "You";
			nation = null;
			region = null;
			isFriend = false;
			// bikeClass becomes 0 here, and Load does not change it when no file exists.
			division = following = followers = bikeClass = 0;
			level = 1;
			paragon = 0;
			levelProgress = 0;
			playerSkin = new PlayerSkin ();
			voice = BikeSound.RiderVoice.Male;
			pvpStats = new PvPStats ();
			unknownData.Clear ();
			// With the file gone, Load leaves the reset values in place. If the delete throws, the
			// catch swallows it and none of the fields are reset.
			Load ();
		}
		catch {}
	}
}
