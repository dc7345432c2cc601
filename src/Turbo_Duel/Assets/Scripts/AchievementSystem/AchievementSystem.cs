/*
 * Loads achievement definitions from a bundled archive and player progress from a per-user file,
 * then keeps named game variables and unlock state in memory. A write through SetVariable
 * re-checks the requirements indexed under that variable, and this can unlock achievements.
 * Variable and unlock changes set dirty flags, which Save clears after writing progress back out.
 * As a synchronizable store it also merges progress from another copy: variables are combined by
 * per-variable merge operators, and unlocks that match no loaded achievement are kept. Init must
 * run LoadAchievements before FullUnlockCheck, because the check walks the dictionaries that
 * loading fills.
 */
global using AchievementSystem = Achievements.AchievementSystem;
using UnityEngine;
using System.Collections.Generic;
using System;
using Achievements;
using System.IO;
using System.Linq;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.InteropServices;

namespace Achievements {
public class AchievementSystem : MonoSingleton<AchievementSystem>, Synchronizable {

	public string pathProgressDirectory { get; private set; }
	public string pathProgressFile { get; private set; }
	/// <summary>
	/// Folder that holds the bundled achievements.msm2 definitions archive; Init sets it from the
	/// app content path.
	/// </summary>
	internal string pathAchievementDataStore;
	public int AchievementPoints { get; private set; }
	
	/// <summary>
	/// Current variable values, boxed. Numbers read from saved data are stored as int or float
	/// after ConvertVariable, so GetVariable's direct unboxing matches int and float callers.
	/// </summary>
	private Dictionary<string, object> variables = new Dictionary<string, object>();
	/// <summary>
	/// Names that AsDictionary writes out; a name listed here but absent from variables is skipped
	/// when saving.
	/// </summary>
	private List<string> persistentVariables = new List<string>();
	private Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();
	/// <summary>
	/// Index from a fields purchaseKey value to its achievement; when two achievements share a key,
	/// the one loaded last wins.
	/// </summary>
	private Dictionary<string, Achievement> achievementsByPurchaseKey = new Dictionary<string, Achievement>();
	/// <summary>
	/// Per-variable rule that Merge uses to combine a local value with the other copy's value.
	/// </summary>
	private Dictionary<string, MergeOperator> variableMergeOperators = new Dictionary<string, MergeOperator>();
	/// <summary>
	/// Requirements keyed by the variable they test, so SetVariable re-checks only the requirements
	/// affected by a write.
	/// </summary>
	private Dictionary<string, List<Requirement>> variableRequirements = new Dictionary<string, List<Requirement>>();
	//This contains achievements that we (or another device) has unlocked but we don't know about them yet. Perhaps because it was added in a later version.
	private HashSet<string> unlockedUnknownAchievements = new HashSet<string>();
	/// <summary>
	/// True when either variables or unlocks changed since the last Save; SaveIfDirty writes only
	/// in that case.
	/// </summary>
	public bool isDirty { get { return areVariablesDirty || areUnlocksDirty; } }
	public bool areVariablesDirty { get; private set; }
	public bool areUnlocksDirty { get; internal set; }

	public Action<Achievement> achievementUnlocked;
	public Exception exceptionWhileLoading = null;

	protected override void Init() {
		InstallAssets.AssertAssetsInstalled("AchivementSystem.Init");
	
		// Paths are set before LoadAchievements because loading reads pathProgressFile.
		pathAchievementDataStore = Paths.AppContentDataPath;
		pathProgressDirectory = Path.Combine(Paths.DocumentsPath, "Progress");

		// The debug setting picks a plain .json progress file instead of the encrypted .msm2 one;
		// LoadAchievements and Save branch on the same setting, so both follow the same choice.
		if (DebugSettings.instance.useRawUserFiles) {
			pathProgressFile = Path.Combine(pathProgressDirectory, "achievements.json");
		}
		else {
			pathProgressFile = Path.Combine(pathProgressDirectory, "achievements.msm2");
		}

		// Loading throws on bad definitions, so a failure stops Init before the system registers
		// with the synchronizer.
		LoadAchievements();

		MonoSingleton<ExternalAchievementService>.EnsureExistance();

		DontDestroyOnLoad(this);

		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);

		// Runs with DisplayMode.None so that achievements whose requirements were already met
		// unlock silently at startup, then saves if that unlocked anything.
		FullUnlockCheck(DisplayMode.None);
	}

	protected override void OnDestroy() {
		// Checks hasInstance first so that teardown only unregisters from a synchronizer that
		// already exists.
		if (MonoSingleton<Synchronizer>.hasInstance) {
			MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable(this);
		}

		base.OnDestroy();
	}
	
	/// <summary>
	/// Adding a name not yet listed sets areVariablesDirty so the next Save writes it. The merge
	/// operator is replaced on every call, even for names already listed.
	/// </summary>
	public void MarkVariableAsPersisting(string variable, MergeOperator mergeOperator) {
		if (!persistentVariables.Contains(variable)) {
			persistentVariables.Add(variable);
			areVariablesDirty = true;
		}

		variableMergeOperators[variable] = mergeOperator;
	}
	
	/// <summary>
	/// Stores the value and flags a pending save only for persistent names. It then calls Check
	/// with DisplayMode.Notification on each requirement indexed under the name, so a single write
	/// can unlock and show achievements at once.
	/// </summary>
	public void SetVariable<T>(string variable, T value) where T : IComparable<T> {
		variables[variable] = value;
		
		if(persistentVariables.Contains(variable)) {
			areVariablesDirty = true;
		}
		
		if(variableRequirements.ContainsKey(variable)) {
			List<Requirement> requirementsForThisVariable = variableRequirements[variable];
			for(int i = 0; i < requirementsForThisVariable.Count; ++i) {
				requirementsForThisVariable[i].Check(DisplayMode.Notification);
			}
		}
	}
	
	// optional version with custom default value
	public T GetVariable<T>(string variable, [Optional] T defaultValue) where T : IComparable<T> {
		// When defaultValue is omitted it is default(T), for example 0 for int or null for string,
		// and that is returned for a missing name.
		object value = null;
		
		if(variables.TryGetValue(variable, out value)) {
			try {
				// Unboxing needs the exact stored type, so a value stored as int but read as long
				// throws here and drops into the slower path below.
				return (T)value;
			}
			catch {
				UnityEngine.Debug.LogError("type missmatch, using slow but working code for variable: " + variable);
				
				// Re-reads the value through the dictionary wrapper and converts it by T's type
				// code; types outside the listed codes throw.
				Type type = typeof(T);
				TypeCode typeCode = Type.GetTypeCode(type);
				switch(typeCode) {
				case TypeCode.String:
					return (T)(object)(string)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
					return (T)(object)(int)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				case TypeCode.Int64:
				case TypeCode.UInt64:
					return (T)(object)(long)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				case TypeCode.Boolean:
					return (T)(object)(bool)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				case TypeCode.Single:
					return (T)(object)(float)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				case TypeCode.Double:
					return (T)(object)(double)MutableDictionary.Wrapper_DoNotUseDirectly.CreateWrapperFromObject(value);
				default:
					throw new Exception("type (" + type + ") not recognized");
				}

			}
		}
		return defaultValue;
	}
	
	public bool HasVariable(string variable) {
		return variables.ContainsKey(variable);
	}

	public Achievement GetAchievement(string id) {
		Achievement value = null;

		if(!achievements.TryGetValue(id, out value)) {
			// An unknown id is reported with the whole serialized table attached, and null is
			// returned, so callers must handle null.
			BugReportUtil.SendReport("GetAchievement", "Couldn\'t get achievement \'" + id + "\'.\n\n" + JSON.Serialize(achievements) + "\n",
				new StackTrace(), null);
		}

		return value;
	}

	public bool HasAchievement(string id) {
		return achievements.ContainsKey(id);
	}
	
	public List<Achievement> GetAchievements() {
		// Returns a new list, so callers can change it without touching the internal dictionary.
		return new List<Achievement>(achievements.Values);
	}
	
	public string GetAchievementsAsString() {
		return JSON.Serialize(achievements);
	}
	
	// Returns the achievement that unlocks that purchase.
	public Achievement GetAchievementByPurchaseKey(string purchaseKey) {
		Achievement achievement;
		achievementsByPurchaseKey.TryGetValue(purchaseKey, out achievement);
		return achievement;
	}
	
	public bool SaveIfDirty() {
		// Returns whether a save was attempted, not whether it succeeded, because Save logs and
		// swallows write errors.
		bool b = isDirty;
		if (b) {
			Save();
		}
		return b;
	}
	
	private void UpdateAchievementPoints() {
		AchievementPoints = 0;
		for(int i = 0; i < achievements.Values.Count; i++) {
			Achievement ach = achievements.Values.ElementAt(i);
			if(ach.unlocked == true) {
				AchievementPoints += ach.value;
			}
		}
	}

	void CheckForDuplicate(HashSet<string> duplicateCheckerSet, string value) {
		if (String.IsNullOrEmpty(value)) {
			return;
		}
		if (!duplicateCheckerSet.Add(value)) {
			UnityEngine.Debug.LogError("Copy-paste-fail, found duplicate in achievements.json: " + value);
		}
	}

	public bool LoadAchievements() {
		var achievementsMetaDataFile = pathAchievementDataStore;
		var fileName = "achievements.json";
		// Definitions ship as achievements.json packed inside an achievements.msm2 archive in the
		// app content folder. The entry is unpacked to memory, and a failed unpack aborts the
		// load.
		var zipFile = Path.Combine(achievementsMetaDataFile, "achievements.msm2");
		MutableDictionary achievementsMetaData = null;
		MonoSingleton<ExternalAchievementService>.EnsureExistance();

		try {
			using(FileStream zipFileStream = File.OpenRead(zipFile)) {
				using (MemoryStream memoryStream = new MemoryStream()) {
					if (!ZipUtil.UnpackFile(fileName, zipFileStream, memoryStream, true)) {
						string message = "Failed to extract " + fileName;
						throw new LoadAchievementsException(message);
					}

					// Rewinds after unpacking so that parsing starts at the first byte rather than
					// where the unpack left the position.
					memoryStream.Seek(0, SeekOrigin.Begin);
					achievementsMetaData = new MutableDictionary(memoryStream);
				}
			}

			MutableDictionary achievementsProgressData = null;
			// A missing or unreadable progress file is not fatal: read errors are logged and
			// reported, and progress then starts empty. Bad definitions above abort the whole load
			// instead.
			if (File.Exists(pathProgressFile)) {
				try {
					if (DebugSettings.instance.useRawUserFiles) {
						achievementsProgressData = new MutableDictionary(pathProgressFile);
					}
					else {
						achievementsProgressData = new MutableDictionary(ZipUtil.LoadJSONEncrypted(pathProgressFile));
					}
				}
				catch (Exception exception) {
					UnityEngine.Debug.LogException(exception);
					BugReportUtil.SendReport("LoadAchievements", "Failed to load progress file", exception, null);
					achievementsProgressData = null;
				}
			}
			// Failed to load or file doesn't exist, init with default empty progress
			if(achievementsProgressData == null) {
				achievementsProgressData = new MutableDictionary();
			}
		
			// load variables
			variables.Clear();
			// Every variable found in the save is marked persistent again, so loaded values keep
			// being written by later saves.
			persistentVariables.Clear();
			MutableDictionary progressVariables = (MutableDictionary)achievementsProgressData["variables"];
			if(progressVariables != null) {
				foreach(string key in progressVariables.Keys) {
					persistentVariables.Add(key);
					object value = progressVariables[key].val;
					variables[key] = ConvertVariable(value);
				}
			}
			
			// NOTE: If you add a new persistent variable you need to handle it here
			MarkVariableAsPersisting("last_jam_win_day", MergeOperator.Newest);
			MarkVariableAsPersisting("last_jam_race_day", MergeOperator.Newest);
			MarkVariableAsPersisting("last_jam_round_number", MergeOperator.Max);
			MarkVariableAsPersisting("jam_reach_division", MergeOperator.Min);
			MarkVariableAsPersisting("pvp_matches_played", MergeOperator.Max);

			// Both a missing value and a stored 0 fall back to 11. The name is already persistent
			// here, so SetVariable also marks variables dirty and checks any requirements indexed
			// under it.
			int reachDivision = GetVariable("jam_reach_division", 0);
			if (reachDivision == 0) {
				SetVariable("jam_reach_division", 11);
			}

			// load achievements
			MutableDictionary progressAchievements = (MutableDictionary)achievementsProgressData["achievements"];
			// A save without an achievements section is treated as nothing unlocked.
			if(progressAchievements == null) {
				progressAchievements = new MutableDictionary();
			}
			achievements.Clear();
			unlockedUnknownAchievements.Clear();
			
			// Unlock requirements are collected here and wired after the loop, because the
			// achievement they name may appear later in the definitions.
			List<UnlockedAchievementRequirement> achievementRequirements = new List<UnlockedAchievementRequirement>();

			foreach(string id in achievementsMetaData.Keys) {
				MutableDictionary achievementData = (MutableDictionary)achievementsMetaData[id];
				
				string icon = (string)achievementData["icon"];
				string title = (string)achievementData["title"];
				string description = (string)achievementData["description"];
				string googlePlayId = (string)achievementData["googlePlayId"];
				string gameCenterId = (string)achievementData["gameCenterId"];
				string gameCircleId = (string)achievementData["gameCircleId"];
				// When the definition has no Game Center id, one is derived from the key; for
				// example, id first_win gives achievement.first_win.
				if (String.IsNullOrEmpty(gameCenterId)) {
					gameCenterId = "achievement." + id;
				}
				string steamId = (string)achievementData["steamId"];
				bool unlocked = (bool)progressAchievements[id];
				int value = (int)achievementData["value"];

				List<Requirement> requirements = new List<Requirement>();

				MutableDictionary.Array requiresArray = (MutableDictionary.Array)achievementData["requires"];
				for (int i = 0; i < requiresArray.Count; ++i) {
					MutableDictionary.Wrapper_DoNotUseDirectly requireObject = requiresArray[i];
					string type = (string)requireObject["type"];
					MutableDictionary.Wrapper_DoNotUseDirectly requireValue = requireObject["value"];

					string requiresOperatorString = (string)requireObject["operator"];
					Operator requiresOperator = Operator.Invalid;
					// An empty operator is allowed and leaves Operator.Invalid, since achievement
					// requirements carry none. A non-empty name that fails to parse aborts the
					// load.
					if(!String.IsNullOrEmpty(requiresOperatorString) && !EnumTryParse(requiresOperatorString, out requiresOperator)) { // can be empty for achievement-requirement
						string message = "Invalid achievement operator: " + requiresOperatorString;
						throw new LoadAchievementsException(message);
					}

					Requirement requirement = null;
					if (type == "achievement") {
						UnlockedAchievementRequirement unlockRequirement = new UnlockedAchievementRequirement((string)requireValue);
						requirement = unlockRequirement;
						achievementRequirements.Add(unlockRequirement);
					}
					else {
						// Every other type is a variable requirement built from name, value,
						// operator and type, and it is also indexed by variable name for
						// SetVariable.
						string variableName = (string)requireObject["name"];
						bool persistent = (bool)requireObject["persistent"];
						requirement = Requirement.CreateVariableRequirement(variableName, requireValue, persistent, requiresOperator, type);
					
						if(!variableRequirements.ContainsKey(variableName)) {
							variableRequirements.Add(variableName, new List<Requirement>());
						}
						variableRequirements[variableName].Add(requirement);
					}
					if (requirement != null) {
						requirements.Add(requirement);
					}
				}

				List<string> rewards = new List<string>();
				MutableDictionary.Array rewardArray = (MutableDictionary.Array)achievementData["rewards"];
				// A definition without a rewards array yields an empty list.
				for (int i = 0; rewardArray != null && i < rewardArray.Count; ++i) {
					rewards.Add((string)rewardArray[i]);
				}

				Dictionary<string, object> fields = new Dictionary<string, object>();
				// Without a fields object the achievement gets an empty dictionary, so the
				// purchaseKey and trackpack lookups in Achievement can query it.
				if (achievementData.HasKey("fields")) {
					MutableDictionary jsonFields = (MutableDictionary)achievementData["fields"];
					fields = jsonFields.hashtable;
				}

				// Achievements are shown unless the definition sets display.
				bool display = achievementData["display"].WithDefault(true);
				
				var achievement = new Achievement(id, icon, title, description, googlePlayId, gameCenterId, gameCircleId, steamId, unlocked, value, requirements, rewards, fields, display);
				achievements.Add(id, achievement);
				
				string purchaseKey = achievement.purchaseKey;
				if (purchaseKey != null) {
					achievementsByPurchaseKey[purchaseKey] = achievement;
				}
			}
			
			// make sure the unlockRequirements know about their achievements
			foreach(var requirement in achievementRequirements) {
				// Each collected requirement is handed to the achievement it names, and that
				// achievement's Unlock later calls Check on it. A name with no loaded achievement
				// aborts the load, after GetAchievement has already sent a report.
				if (requirement.type == "achievement") {
					UnlockedAchievementRequirement unlockRequirement = (UnlockedAchievementRequirement)requirement;
					Achievement achievement = GetAchievement(unlockRequirement.achievementId);
					if(achievement != null) {
						achievement.unlockRequirement = unlockRequirement;
					}
					else {
						string message = "Achievement ID: \"" + unlockRequirement.achievementId + "\" not found";
						throw new LoadAchievementsException(message);
					}
				}
			}

			GameAchievements.VerifyLoadedAchievements(achievements);
		}
		catch(Exception e) {
			// Any failure above is reported, kept in exceptionWhileLoading and rethrown wrapped,
			// so this method never returns false. The collections may already be cleared or partly
			// filled at that point.
			BugReportUtil.SendReport("LoadAchievements", "Failed to load achievements", e, null);
			exceptionWhileLoading = new Exception("Failed to load achievements", e);
			throw exceptionWhileLoading;
		}

		return true;
	}

	private class LoadAchievementsException : Exception {
		public LoadAchievementsException(string message)
		: base(message) {}
	}

	// call this once before the first draw, otherwise you would get an achievement notification on startup
	public void FullUnlockCheck(DisplayMode display) {
		// Checks every achievement's requirements, then every variable-indexed requirement list,
		// with the given display mode. SaveIfDirty afterwards writes any unlocks or variable
		// changes this produced.
		foreach(var kvpAchievement in achievements) {
			Achievement achievement = kvpAchievement.Value;
			for(int i = 0; i < achievement.requirements.Count; ++i) {
				achievement.requirements[i].Check(display);
			}
		}
		
		foreach(var variableRequirement in variableRequirements) {
			List<Requirement> requirements = variableRequirement.Value;
			for(int i = 0; i < requirements.Count; i++) {
				requirements[i].Check(display);
			}
		}
		SaveIfDirty();
	}

	static bool EnumTryParse<TEnum>(string value, out TEnum result) where TEnum : struct {
		// Enum.Parse is case-sensitive and throws on unknown names; the catch turns that into
		// false with the default value.
		try {
			var enumType = typeof (TEnum);
			result = (TEnum)Enum.Parse(enumType, value);
			return true;
		} catch {
			result = default(TEnum);
			return false;
		}
	}
	
	public string identifier { get { return "achievement system"; } }
	
	public void Save() {
		try {
			// Builds the progress snapshot, creates the folder if needed, and writes plain JSON or
			// the encrypted format according to the debug setting.
			var progressData = AsDictionary();

			Directory.CreateDirectory(pathProgressDirectory);
			if (DebugSettings.instance.useRawUserFiles) {
				new MutableDictionary(progressData).SaveToFile(pathProgressFile);
			}
			else {
				ZipUtil.SaveJSONEncrypted(progressData, pathProgressFile);
			}
		}
		catch(Exception e) {
			UnityEngine.Debug.LogException(e);
		}

		// The dirty flags are cleared even when the write threw, because the exception is only
		// logged above.
		areVariablesDirty = false;
		areUnlocksDirty = false;
	}
	public bool isPublic { get { return false; } }

	public void FromDictionary(Dictionary<string, object> dict) {
	}
	
	public bool Merge(Dictionary<string, object> dictionayToMerge) {
		MutableDictionary other = new MutableDictionary(dictionayToMerge);
		
		// merge unlocked achievements
		MutableDictionary otherAchievements = (MutableDictionary)other["achievements"];
		// Unlocks from the other copy are applied without notification. Ids not defined here go
		// into unlockedUnknownAchievements, so AsDictionary writes them back and they are not
		// lost.
		if(otherAchievements != null) {
			foreach(var id in otherAchievements.Keys) {
				bool unlocked = (bool)otherAchievements[id];
				if(unlocked) {
					if(achievements.ContainsKey(id)) {
						achievements[id].Unlock(DisplayMode.None);
					}
					else {
						unlockedUnknownAchievements.Add(id);
					}
				}
			}
		}
		
		// merge variables according to their merge operator
		MutableDictionary othervars = (MutableDictionary)other["variables"];
		if(othervars != null) {
			foreach(var key in othervars.Keys) {
				MutableDictionary.Wrapper_DoNotUseDirectly otherValue = (MutableDictionary.Wrapper_DoNotUseDirectly)othervars[key];
				
				// For a name known locally, the registered merge operator picks the result. For
				// example, with Max a local 3 and an incoming 5 give 5; with Min for
				// jam_reach_division a local 7 and an incoming 4 give 4. For bools, Max is OR and
				// Min is AND.
				if(variables.ContainsKey(key)) {
					MergeOperator mergeOperator = MergeOperator.Max;
					variableMergeOperators.TryGetValue(key, out mergeOperator);
					
					object variable = variables[key];
					try {
						switch(mergeOperator) {
						case MergeOperator.Max:
							if(variable is int || variable is long) {
								variable = Mathf.Max(Convert.ToInt32(variable), (int)otherValue);
							}
							else if(variable is float || variable is double) {
								variable = Mathf.Max(Convert.ToSingle(variable), (float)otherValue);
							}
							else if(variable is string) {
								// how do we know which is larger...
							}
							else if(variable is bool) {
								variable = (bool)variable || (bool)otherValue;
							}
							else {
								UnityEngine.Debug.LogError("Unknown type for achievement variable \"" + key + '"');
							}
							break;
						case MergeOperator.Min:
							if(variable is int || variable is long) {
								variable = Mathf.Min(Convert.ToInt32(variable), (int)otherValue);
							}
							else if(variable is float || variable is double) {
								variable = Mathf.Min(Convert.ToSingle(variable), (float)otherValue);
							}
							else if(variable is string) {
								// how do we know which is larger...
							}
							else if(variable is bool) {
								variable = (bool)variable && (bool)otherValue;
							}
							else {
								UnityEngine.Debug.LogError("Unknown type for achievement variable \"" + key + '"');
							}
							break;
						// Unknown takes the incoming value as is. Newest continues the loop, which
						// leaves the local value and the persistence list unchanged.
						case MergeOperator.Unknown:
							variable = otherValue.val;
							break;
						case MergeOperator.Newest:
							continue;
						}

						variables[key] = variable;

						if (!persistentVariables.Contains(key)) {
							persistentVariables.Add(key);
						}
					}
					catch(Exception e) {
						// A failed cast of the incoming value is logged, and the local value is
						// kept.
						UnityEngine.Debug.LogException(e);
					}
				}
				else {
					// A name not known locally is adopted from the other copy and made persistent,
					// using a registered operator when one exists.
					variables[key] = ConvertVariable(otherValue.val);
					MergeOperator mergeOperator = MergeOperator.Unknown;
					variableMergeOperators.TryGetValue(key, out mergeOperator);
					MarkVariableAsPersisting(key, mergeOperator);
				}
			}
		}
		
		// Reports whether the merged local state still differs from the incoming one by comparing
		// serialized JSON. For example, if the other copy lacked an unlock present here, the
		// strings differ and true is returned.
		string theirJson = other.Serialize();
		string ownJson = new MutableDictionary(AsDictionary()).Serialize();
		bool changed = theirJson != ownJson;
		return changed;
	}
	
	private object ConvertVariable(object variable) {
		// Saved numbers come back as long or double. They are narrowed to int and float so
		// GetVariable<int> and GetVariable<float> can unbox them directly; for example, 42L
		// becomes 42.
		if (variable is long) {
			return (int)(long)variable;
		}
		else if (variable is double) {
			return (float)(double)variable;
		}
		else {
			return variable;
		}
	}
	
	public Dictionary<string, object> AsDictionary() {
	
		// write achievements
		MutableDictionary progressData = new MutableDictionary();
		MutableDictionary achievementProgress = new MutableDictionary();
		// Only unlocked achievements are written, each as true, so locked ones are absent from the
		// saved data.
		foreach(var kvpAchievement in achievements) {
			bool unlocked = kvpAchievement.Value.unlocked;
			if(unlocked) {
				achievementProgress[kvpAchievement.Key] = unlocked;
			}
		}

		foreach(string unknownUnlockedAchievement in unlockedUnknownAchievements) {
			achievementProgress[unknownUnlockedAchievement] = true;
		}

		progressData["achievements"] = achievementProgress;

		// write variables
		MutableDictionary vars = new MutableDictionary();
		// Numbers are written as long or float, for example an int 11 becomes 11L; any other type
		// is logged and left out.
		Action<string, object> addVarToDict = delegate(string key, object value) {
			if(value is bool) {
				vars[key] = (bool)value;
			}
			else if(value is float || value is double) {
				vars[key] = Convert.ToSingle(value);
			}
			else if(value is string) {
				vars[key] = (string)value;
			}
			else if(value is int) {
				vars[key] = (long)(int)value;
			}
			else if(value is long) {
				vars[key] = (long)value;
			}
			else {
				UnityEngine.Debug.LogError("unknown format for \"" + key + "\" (" + value.GetType() + ')');
			}
		};
		// Only persistent names that currently hold a value are written.
		foreach(string key in persistentVariables) {
			if(variables.ContainsKey(key)) {
				addVarToDict(key, variables[key]);
			}
		}
		progressData["variables"] = vars;
		
		return progressData.hashtable;
	}

	public void Wipe() {
		// try catch because game only checks with exists, raciness can make it crash
		try {
			File.Delete(pathProgressFile);
		}
		catch {}

		// The reload after deleting resets unlocks and variables to the definitions' defaults.
		// Nothing is saved here, but re-registering the persistent names leaves the variables
		// dirty for the next save.
		LoadAchievements();
	}
}
}
