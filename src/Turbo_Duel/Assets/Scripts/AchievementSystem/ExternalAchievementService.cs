/*
 * Forwards internal unlocks to Google Play Games by installing itself as
 * Achievement.ShownByExternalService. External ids not yet confirmed are kept in a pending set
 * that is saved to its own progress file. An id enters the set when an unlock is attempted or
 * arrives while signed out, and it leaves only when the success callback fires. While signed in,
 * Update resends the whole set at most once per retry interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Achievements;

public class ExternalAchievementService : MonoSingleton<ExternalAchievementService> {
	public string pathProgressDirectory { get; private set; }
	public string pathProgressFile { get; private set; }

	/// <summary>
	/// Used as a set: each key and its value are the same external id.
	/// </summary>
	private Dictionary<string, object> pendingAchievementUnlocksSet = new Dictionary<string, object>();

	private const float retrySeconds = 60f;
	private DateTime latestRetryTime = DateTime.MinValue;

	protected override void Init() {
		DontDestroyOnLoad(gameObject);

		pathProgressDirectory = Path.Combine(Paths.DocumentsPath, "Progress");

		if (DebugSettings.instance.useRawUserFiles) {
			pathProgressFile = Path.Combine(pathProgressDirectory, "pending_ext_ach.json");
		}
		else {
			pathProgressFile = Path.Combine(pathProgressDirectory, "pending_ext_ach.msm2");
		}

		Load();
		Achievement.ShownByExternalService = AchievementUnlockedListener;
		GPGManager.unlockAchievementSucceededEvent += GooglePlayUnlockSucceeded;
		GPGManager.unlockAchievementFailedEvent += GooglePlayUnlockFailed;
		VerifyAchievements();
	}

	public void VerifyAchievements() {
	}

	bool AchievementUnlockedListener(Achievement internalAchievement, DisplayMode displayMode) {
		// Returns true only when the external service itself shows the unlock, which tells
		// Achievement.Unlock to skip its own notification. Achievements without a Google Play id
		// return false, and so do unlocks while signed out, the latter after queueing the id.
		string externalAchievementId = internalAchievement.externalAchievementId;
		if (externalAchievementId == null) {
			return false;
		}

		if (!isSignedIn) {
			if (!pendingAchievementUnlocksSet.ContainsKey(externalAchievementId)) {
				pendingAchievementUnlocksSet.Add(externalAchievementId, externalAchievementId);
				Save();
			}
			return false;
		}

		// Display is requested only for a non-None mode on an achievement marked for display.
		bool displayIt = displayMode != DisplayMode.None && internalAchievement.display;
		bool success = false;
		try {
			success = UnlockExternalAchievement(externalAchievementId, displayIt);
		}
		catch (Exception exception) {
			UnityEngine.Debug.LogException(exception);
		}
		return success;
	}

	// displayIt should always be false in practice apart from when we pass a notification about the unlock here
	bool UnlockExternalAchievement(string externalAchievementId, bool displayIt) {
		// The id is queued and saved before the request, so a request whose callback never arrives
		// is retried by Update.
		if (!pendingAchievementUnlocksSet.ContainsKey(externalAchievementId)) {
			pendingAchievementUnlocksSet.Add(externalAchievementId, externalAchievementId);
			Save();
		}

		PlayGameServices.unlockAchievement(externalAchievementId, displayIt);
		return displayIt;
	}

	void GooglePlayUnlockSucceeded(string externalAchievementId, bool newlyUnlocked) {
		ExternalUnlockSucceeded(externalAchievementId);
	}

	void GooglePlayUnlockFailed(string externalAchievementId, string error) {
		// A failure is only logged; the id stays pending for the next retry.
		UnityEngine.Debug.LogError("Failed to externally unlock achievement: " + externalAchievementId + " due to: " + error);
	}

	void ExternalUnlockSucceeded(string externalAchievementId) {
		if (pendingAchievementUnlocksSet.ContainsKey(externalAchievementId)) {
			pendingAchievementUnlocksSet.Remove(externalAchievementId);
			Save();
		}
	}

	void Update() {
		// Retries pause entirely in low-resource mode.
		if (MonoSingleton<TurboNet>.instance.useLowResources) {
			return;
		}
		if (pendingAchievementUnlocksSet.Count > 0 && isSignedIn) {
			DateTime now = DateTime.UtcNow;
			if (!TimeUtil.IsUpToDate(now, latestRetryTime, retrySeconds)) {
				latestRetryTime = now;

				// Keys are copied first so that success callbacks can remove entries while the
				// loop runs.
				List<string> unlockRetryList = new List<string>(pendingAchievementUnlocksSet.Keys);
				foreach (string externalAchievementId in unlockRetryList) {
					UnlockExternalAchievement(externalAchievementId, false);
				}
			}
		}
	}

	bool isSignedIn {
		get { return GameService.Binding.isPlayerAuthenticated; }
	}

	public void Save() {
		try {
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict["pendingAchievementUnlocksSet"] = pendingAchievementUnlocksSet;

			Directory.CreateDirectory(pathProgressDirectory);
			if (DebugSettings.instance.useRawUserFiles) {
				new MutableDictionary(dict).SaveToFile(pathProgressFile);
			}
			else {
				ZipUtil.SaveJSONEncrypted(dict, pathProgressFile);
			}
		}
		catch (Exception e) {
			UnityEngine.Debug.LogError("Could not save ExternalAchievementsService: " + e);
		}
	}

	public void Load() {
		try {
			MutableDictionary dict = null;
			if (File.Exists(pathProgressFile)) {
				try {
					if (DebugSettings.instance.useRawUserFiles) {
						dict = new MutableDictionary(pathProgressFile);
					}
					else {
						dict = new MutableDictionary(ZipUtil.LoadJSONEncrypted(pathProgressFile));
					}

					if (dict.HasKey("pendingAchievementUnlocksSet")) {
						MutableDictionary loaded = (MutableDictionary)dict["pendingAchievementUnlocksSet"];
						// A stored set replaces the in-memory one; any read error is logged and
						// leaves the set as it was.
						pendingAchievementUnlocksSet = loaded.hashtable;
					}
				}
				catch (Exception exception) {
					UnityEngine.Debug.LogException(exception);
				}
			}
		}
		catch (Exception e) {
			UnityEngine.Debug.LogError("Could not load ExternalAchievementsService, \nException: " + e);
		}
	}
}
