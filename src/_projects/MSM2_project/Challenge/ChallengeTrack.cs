using System.Collections.Generic;
using Drasania.Net;

// The track of a PvP challenge (level, name, laps), stored in the challenge's "level" field as JSON.
public class ChallengeTrack
{
	private static readonly string[] environments = { "desert", "stadium" };

	public string levelId { get; private set; }
	public string name { get; private set; }
	public int laps { get; private set; }

	public ChallengeTrack(string levelId, string name, int laps)
	{
		this.levelId = levelId;
		this.name = name;
		this.laps = laps;
	}

	public string environment { get { return GetEnvironment(name); } }

	public string pathInTrackZip { get { return Level.GetPathFromID(levelId); } }

	// The environment a level's name tells ("Desert Dash" is in the desert); mountain otherwise.
	public static string GetEnvironment(string levelName)
	{
		string lower = (levelName ?? string.Empty).ToLowerInvariant();
		// A name with both words counts as desert, since desert is checked first.
		foreach (string environment in environments)
			if (lower.Contains(environment))
				return environment;
		return "mountain";
	}

	public string Serialize()
	{
		var dict = new Dictionary<string, object>();
		dict["levelId"] = levelId;
		dict["name"] = name;
		// Stored as long because Deserialize reads laps back as long before casting to int.
		dict["laps"] = (long)laps;
		return JSON.Serialize(dict);
	}

	public static ChallengeTrack Deserialize(string level)
	{
		Dictionary<string, object> dict = JSON.DeserializeString(level);
		// Only levelId must be present; a missing name becomes empty and missing laps become 1.
		return new ChallengeTrack(dict.GetRequiredValue<string>("levelId"), dict.GetValue<string>("name", string.Empty), (int)dict.GetValue<long>("laps", 1));
	}
}
