/*
 * Shows a bike's number and the achievements still blocking it; LateUpdate keeps the bike model's
 * render order tied to the number label.
 */
using UnityEngine;

public class BikeRequirements : MonoBehaviour
{
	public UILabel lblBikeNumber;
	public Transform bikePosition;
	public UILabel lblRequirements;
	
	private int m_bikeNumber;
	public int bikeNumber {
		get {
			return m_bikeNumber;
		}
		set {
			m_bikeNumber = value;
			// Stored zero-based but shown one-based: a bikeNumber of 0 reads #1.
			lblBikeNumber.text = "#" + (m_bikeNumber + 1).ToString();
		}
	}
	
	[HideInInspector]
	public MenuBike bike;
	
	void LateUpdate()
	{
		if(bike != null)
			bike.SetRenderOrderTarget(lblBikeNumber);
	}
	
	public void ShowAchievements(Achievements.Achievement achievement)
	{
		string content = string.Empty;

		if(achievement == null)
		{																							   
			Debug.LogError("Achievement doesn't exist");
			return;
		}
		
		// Lists only unlocked-achievement requirements, one locked prerequisite's description per
		// line; other requirement types are ignored.
		for(int i = 0; i < achievement.requirements.Count; i++)
		{
			Achievements.Requirement requirement = achievement.requirements[i];
			
			if(requirement is Achievements.UnlockedAchievementRequirement)
			{
				Achievements.UnlockedAchievementRequirement unlockedAchievementRequirement = requirement as Achievements.UnlockedAchievementRequirement;
				Achievements.Achievement parentAchievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(unlockedAchievementRequirement.achievementId);

				if(parentAchievement.unlocked == false)
				{
					if(content != string.Empty)
						content += "\n";
					content += parentAchievement.description;
				}
			}
		}

		lblRequirements.text = content;
	}
}
