/*
 * Describes one track: its identity, lap count, board id, progression status and where its data
 * lives. A descriptor with a division is a career track whose data is a bundled zip. One with no
 * division counts as a jam track and checks its filename directly. Constructors build descriptors
 * from a division's dictionary entry, a jam level or a downloaded stream, or by copying another
 * descriptor.
 */
using System.IO;
using Drasania.Net;
using JamRound = Drasania.Net.JamRound;
using UnityEngine;

public class TrackDescriptor
{
	/// <summary>
	/// Values rise with progress, so the properties below test "at least" with &gt;=.
	/// </summary>
	public enum Status
	{
		Locked    = 0,
		Unlocked  = 1,
		Completed = 2,
		Aced      = 3,
	}

	public string			filename;
	public string			environment;
	public string			name;
	public int				trackNumber;
	public byte				version;
	public int				laps;
	public bool bonusTrack;
	public bool				allowRockets = true;
	public string			levelId;
	public Stream			stream;
	public Status			status;
	public BoardId			boardId;
	public JamRound.Level   jamLevel;

	public bool unlocked
	{
		get
		{
			// return level is at least unlocked
			return (int)status >= (int)Status.Unlocked;
		}
	}

	public bool completed
	{
		get
		{
			// return level is at least completed
			return (int)status >= (int)Status.Completed;
		}
	}

	public bool aced
	{
		get
		{
			// return level is at least aced
			return (int)status >= (int)Status.Aced;
		}
	}

	public DivisionDescriptor division {
			get;
			private set;
	}

	/// <summary>
	/// Only the dictionary constructor sets a division and the copy constructor carries the
	/// original's, so descriptors from the other constructors are jam tracks.
	/// </summary>
	public bool isJamTrack { get { return division == null; } }

	public bool hasTrackData
	{
		get
		{
			return isJamTrack ?
				File.Exists( filename) :
				File.Exists( dataPath);
		}
	}

	public bool isDownloadableTrack{get;set;}

	public string pathLocalContent{get{return Paths.Combine( Paths.AppContentDataPath, "Tracks", filename + ".zip");}}
	public string pathRemoteContent{get{return Paths.Combine( Paths.DownloadedTracksPath, filename + ".zip");}}

	public string dataPath
	{
		get
		{
			return pathLocalContent;
		}
	}

	protected TrackDescriptor() {}

	/// <summary>
	/// Copies metadata and division, but not levelId, stream or jamLevel.
	/// </summary>
	public TrackDescriptor( TrackDescriptor original)
	{
		filename = original.filename;
		environment = original.environment;
		name = original.name;
		trackNumber = original.trackNumber;
		version = original.version;
		laps = original.laps;
		bonusTrack = original.bonusTrack;
		allowRockets = original.allowRockets;
		status = original.status;
		boardId = original.boardId;
		isDownloadableTrack = original.isDownloadableTrack;
		division = original.division;
	}

	public TrackDescriptor(string filename, MutableDictionary trackDesc, int trackNumber, DivisionDescriptor division)
	{
		this.trackNumber = trackNumber;
		this.division = division;
		this.filename = filename;
		// environment defaults to mountain and laps to 0 when missing; a missing boardId becomes
		// filename-version, so t1 at version 2 gives t1-2.
		environment = trackDesc[ "environment"].WithDefault( "mountain");
		version = (byte) trackDesc[ "version"];

		// previous versions had no boardId, so generate it
		boardId = new BoardId( trackDesc[ "boardId"].WithDefault( filename + "-" + version));

		name = (string) trackDesc[ "name"];
		laps = trackDesc[ "laps"].WithDefault( 0);

		// Downloadable when a downloaded zip exists or when no bundled zip ships with the app.
		isDownloadableTrack = File.Exists( pathRemoteContent) || !File.Exists( pathLocalContent);
	}

	public TrackDescriptor(JamRound.Level level, string filename, int laps, string name, BoardId boardId, string environment)
	{
		this.filename = filename;
		this.environment = environment;
		version = 0;
		trackNumber = level == null ? 0 : level.index;
		this.boardId = boardId;
		this.name = name;
		this.laps = laps;
		jamLevel = level;
	}

	// utility constructor for track downloading from turbonet
	public TrackDescriptor(string levelId, System.IO.Stream stream, string name, string environment, int laps)
	{
		this.levelId = levelId;
		this.stream = stream;
		this.environment = environment;
		this.name = name;
		this.laps = laps;
	}

	/// <summary>
	/// Assumes trackNumber is this track's index in division.tracks and needs a division; returns
	/// null when no later track is unlocked.
	/// </summary>
	public TrackDescriptor GetNextUnlockedTrackInDivision()
	{
		int currentTrack = trackNumber;
		for (int i = currentTrack + 1; i < division.tracks.Count; ++i) {
			if(division.tracks[ i].unlocked) {
				return division.tracks[ i];
			}
		}

		return null;
	}

	/// <summary>
	/// Jam tracks get a 1-based label, so trackNumber 0 gives track1; career tracks use the
	/// filename.
	/// </summary>
	public string ToTrackNumberName()
	{
		return isJamTrack ? "track" + (trackNumber + 1) : filename;
	}

	/// <summary>
	/// Picks one of 36 installed tracks laid out as 3 divisions of 12: |seed| % 36, so seed 50
	/// gives 14, which is division 1, track 2. It returns a copy, so turning rockets off leaves the
	/// shared descriptor unchanged.
	/// </summary>
	public static TrackDescriptor GetRandomFactoryInstalledTrackDescriptor( int? seed = null)
	{
		var effectiveSeed = seed ?? new System.Random().Next();

		var index = Mathf.Abs( effectiveSeed) % 36;
		var divisionIndex = index / 12;
		var trackIndex = index % 12;

		var track = new TrackDescriptor( Divisions.instance.divisions[divisionIndex].tracks[trackIndex]);
		track.allowRockets = false;  // disallow rockets for endless mode.

		return track;
	}
}
