/*
 * Announces a division change. Init picks the promotion or demotion layout and fills in its texts.
 * OnEnter starts that layout's animation after a delay. OnClickOK closes the popup and may follow
 * it with a one-time helmet unlock popup.
 */
using System;
using UnityEngine;

public class JamDivisionUpdate : Popup
{
	/// <summary>
	/// One layout per outcome: index 0 for moving up, index 1 for moving down, so divInfo needs at
	/// least two entries.
	/// </summary>
	[Serializable]
	public class DivInfo
	{
		public GameObject divRoot;
		public Animation divAnim;
		public UILabel oldDivisionLabel;
		public UILabel newDivisionLabel;
	}

	public UILabel titleLabel;
	public UILabel descriptionLabel;
	public DivInfo[] divInfo;

	private int divIndex;

	public void Init(int oldDivision, int newDivision)
	{
		// Lower division numbers rank higher, and an unchanged division counts as moving up. Old
		// 3, new 2 uses index 0 and "Division #2"; old 2, new 3 uses index 1.
		if(newDivision <= oldDivision) // moved up
		{
			divIndex = 0;
			titleLabel.text = "Congratulations!";
			descriptionLabel.text = "You've qualified for Division #" + newDivision.ToString();
		}
		else // moved down
		{
			divIndex = 1;
			titleLabel.text = "Sorry";
			descriptionLabel.text = "You've moved down to Division #" + newDivision.ToString();
		}

		divInfo[divIndex].oldDivisionLabel.text = oldDivision.ToString();
		divInfo[divIndex].newDivisionLabel.text = newDivision.ToString();
		// Both roots are hidden before the chosen one is shown, so only one layout is visible.
		divInfo[0].divRoot.SetActive(false);
		divInfo[1].divRoot.SetActive(false);
		divInfo[divIndex].divRoot.SetActive(true);
	}
	
	public override void OnEnter()
	{
		// Invoke calls the method by name, so renaming StartAnim would silently stop the
		// animation.
		base.Invoke("StartAnim", 1.5f);
	}

	private void StartAnim()
	{
		divInfo[divIndex].divAnim.Play();
	}

	public void addbullhelme()
	{
		// Sets and marks persistent the same shown flag that OnClickOK uses, without saving or
		// opening a popup.
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		string didShowVariable = "did_show_brirero_helmet";
		achievementSystem.SetVariable<bool>(didShowVariable, true);
		achievementSystem.MarkVariableAsPersisting(didShowVariable, Achievements.MergeOperator.Max);
	}

	private void OnClickOK()
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		Achievements.Achievement brireroHelmet = achievementSystem.GetAchievement("brirero_helmet");
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		// This popup is popped before the unlock popup is pushed, so the unlock takes its place on
		// the stack.
		popupSystem.Pop();

		if (brireroHelmet.unlocked)
		{
			string didShowVariable = "did_show_brirero_helmet";
			bool alreadyShown = achievementSystem.GetVariable<bool>(didShowVariable, false);
			// The unlock is skipped if the shown flag is already set or the helmet is already
			// equipped.
			alreadyShown |= PvPRewards.IsEquipped(brireroHelmet);
			if (!alreadyShown)
			{
				// The flag is set and saved before the popup is pushed, so the unlock appears at
				// most once.
				achievementSystem.SetVariable<bool>(didShowVariable, true);
				achievementSystem.MarkVariableAsPersisting(didShowVariable, Achievements.MergeOperator.Max);
				achievementSystem.Save();
				BrireroHelmetUnlock unlockPopup = popupSystem.CreatePopup<BrireroHelmetUnlock>("BrireRoHelmetUnlocked");
				popupSystem.Push(unlockPopup);
			}
		}
	}
}
