/*
 * Holds one achievement's definition, unlocked state and requirements, and runs the unlock
 * sequence. The constructor adds the achievement to each requirement's requiresThis list, and
 * RequirementFulfilled unlocks it once all of its requirements hold. Unlock marks the achievement
 * system's unlocks dirty, offers the unlock to the external-service hook, may show a notification
 * and unlocks a named trackpack. Last, it checks the requirement that other achievements hold on
 * this one, so unlocks can cascade.
 */
using System;
using System.Collections.Generic;

namespace Achievements {
	public class Achievement {
		public delegate bool ShownByExternalServiceDelegate(Achievement achievement, DisplayMode displayMode);
		public static ShownByExternalServiceDelegate ShownByExternalService;

		public Achievement(string id, string icon, string title, string description, string googlePlayId, string gameCenterId,
			string gameCircleId, string steamId, bool unlocked, int value, List<Requirement> requirements, List<string> rewards, Dictionary<string, object> fields, bool display) {
			
			this.id = id;
			this.icon = icon;
			this.title = title;
			this.unlocked = unlocked;
			this.description = description;
			// Empty platform ids become null, so a missing Google Play id makes
			// externalAchievementId null and the external service skips the achievement.
			this.googlePlayId = String.IsNullOrEmpty(googlePlayId) ? null : googlePlayId;
			this.gameCenterId = String.IsNullOrEmpty(gameCenterId) ? null : gameCenterId;
			this.gameCircleId = String.IsNullOrEmpty(gameCircleId) ? null : gameCircleId;
			this.steamId = String.IsNullOrEmpty(steamId) ? null : steamId;
			this.value = value;
			this.requirements = requirements;
			this.rewards = rewards;
			this.fields = fields;
			this.display = display;

			// point requirements back to this achievement
			for (int i = 0; i < requirements.Count; ++i) {
				requirements[i].requiresThis.Add(this);
			}
		}

		public string id { get; private set; }
		public bool unlocked { get; private set; }
		public string icon { get; private set; }
		public string title { get; private set; }
		public string description { get; private set; }
		private string googlePlayId { get; set; }
		private string gameCenterId { get; set; }
		private string gameCircleId { get; set; }
		private string steamId { get; set; }
		public int value { get; private set; }
		public List<Requirement> requirements { get; private set; }
		
		private Requirement m_unlockRequirement;
		public Requirement unlockRequirement {
			get { 
				return m_unlockRequirement;
			}
			set {
				m_unlockRequirement = value;
			}
		}
		public List<string> rewards { get; private set; }
		public Dictionary<string, object> fields { get; private set; }
		public bool display { get; private set; }
		public string externalAchievementId { get { return googlePlayId; } }

		// this is a convenience getter for achievements that directly unlock purchases
		public string purchaseKey {
			get {
				object value;
				fields.TryGetValue("purchaseKey", out value);
				return value as string;
			}
		}
		public void Unlock(DisplayMode displayMode = DisplayMode.None) {
			// Repeat calls return here, so the dirty flag, notifications and cascades run once per
			// achievement.
			if (unlocked) {
				return;
			}

			unlocked = true;

			MonoSingleton<AchievementSystem>.instance.areUnlocksDirty = true;

			bool isShownByExternalService = false;
			if (ShownByExternalService != null) {
				isShownByExternalService = ShownByExternalService(this, DisplayMode.None);
			}
			
			// The in-game notification appears only in Notification mode, and only for displayed
			// achievements that the external service did not show.
			if (displayMode == DisplayMode.Notification && display && !isShownByExternalService) {
				GameAchievements.ShowAchievement(this);
			}

			// A trackpack field names a division file, and that division is unlocked along with
			// this achievement.
			if (fields.ContainsKey("trackpack")) {
				string trackpackName = fields["trackpack"] as string;
				DivisionDescriptor trackpack = Divisions.instance.GetDivisionByFilename(trackpackName);

				trackpack.Unlock();
			}
			if(unlockRequirement != null) {
				unlockRequirement.Check(displayMode);
			}
		}

		public void ResendToExternalServiceIfNeeded(DisplayMode display) {
			// Only unlocked achievements are passed to the hook, with the caller's display mode.
			if (ShownByExternalService != null && unlocked) {
				ShownByExternalService(this, display);
			}
		}
		
		public void RequirementFulfilled(Requirement requirement, DisplayMode displayMode) {
			// Starts from the given requirement's own state and ANDs in every other requirement;
			// for example, with three requirements of which one is still unfulfilled, nothing
			// unlocks.
			bool fulfilled = requirement.isFulfilled;

			for (int i = 0; i < requirements.Count; ++i) {
				var r = requirements[i];

				if (r != requirement) {
					fulfilled &= r.isFulfilled;
				}
			}

			if (fulfilled) {
				Unlock(displayMode);
			}
		}
		
		public override string ToString() {
			Dictionary<string, object> dict = new Dictionary<string, object>();

			dict["id"] = id;
			dict["unlocked"] = unlocked;
			dict["icon"] = icon;
			dict["title"] = title;
			dict["description"] = description;
			dict["googlePlayId"] = googlePlayId;
			dict["gameCenterId"] = gameCenterId;
			dict["steamId"] = steamId;
			dict["value"] = value;
			dict["requirements"] = requirements;
			dict["unlockRequirement"] = unlockRequirement;
			dict["rewards"] = rewards;
			dict["fields"] = fields;
			dict["display"] = display;
			dict["externalAchievementId"] = externalAchievementId;

			string json = JSON.Serialize(dict);

			return json;
		}
	}
	
}
