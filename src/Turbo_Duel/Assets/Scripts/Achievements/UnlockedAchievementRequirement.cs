/*
 * Holds while the achievement with achievementId exists in the AchievementSystem and is unlocked;
 * an unknown id never fulfils it.
 */
namespace Achievements {
	// Fulfilled once another achievement is unlocked.
	public class UnlockedAchievementRequirement : Requirement {
		public string achievementId { get; private set; }

		public UnlockedAchievementRequirement(string achievementId)
			: base("achievement") {
			this.achievementId = achievementId;
		}

		public override bool isFulfilled {
			get {
				AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
				return system.HasAchievement(achievementId) && system.GetAchievement(achievementId).unlocked;
			}
		}
	}
}
