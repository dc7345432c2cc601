using UnityEngine;

// The sign that drops in when an achievement unlocks: its title, description and icon.
public class AchievementNotification : Notification
{
	[SerializeField] private UISprite icon;

	public Achievements.Achievement achievement { get; private set; }

	public void SetAchievement(Achievements.Achievement achievement)
	{
		this.achievement = achievement;
		title.text = achievement.title;
		description.text = achievement.description;
		if (icon != null)
			icon.spriteName = achievement.icon;
	}
}
