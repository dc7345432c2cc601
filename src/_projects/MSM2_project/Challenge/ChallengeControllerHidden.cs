using System;
using System.IO;
using UnityEngine;

public partial class ChallengeController
{
	// Reads back the challenges the player hid (SaveHidden writes them).
	void LoadHidden()
	{
		// Cleared first so that a missing or unreadable file leaves nothing hidden.
		hiddenChallengeIds.Clear();
		if (!File.Exists(hiddenPath))
			return;
		try
		{
			foreach (MutableDictionary.Wrapper_DoNotUseDirectly id in (MutableDictionary.Array)new MutableDictionary(hiddenPath)["challenges"])
				hiddenChallengeIds.Add((string)id);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			// An unreadable file is deleted so the next load does not fail again.
			Paths.DeleteSafely(hiddenPath);
		}
	}
}
