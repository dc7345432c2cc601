/*
 * Shows a one-time popup for the golden bike frame after an ace and lets the player equip it.
 * CheckAchievement decides whether the popup is due, using a persisted achievement variable and
 * the frame's equipped state. The popup's equip action, from a click or from releasing the
 * Accelerate button, equips the frame and closes the popup.
 */
using UnityEngine;

public class GoldenFrameUnlock : Popup
{
	void OnClickEquip()
	{
		var a = MonoSingleton<AchievementSystem>.instance;
		Debug.Log("Equip golden frame.");

		var goldenFrameAchievement = a.GetAchievement("golden_bike_frame");
		// Toggling is skipped when the frame is already equipped.
		if (!PvPRewards.IsEquipped(goldenFrameAchievement))
		{
			PvPRewards.ToggleEquip(goldenFrameAchievement, null);
		}

		MonoSingleton<PopupSystem>.instance.Pop(null);
	}

	public static void CheckAchievement(bool didAce)
	{
		var a = MonoSingleton<AchievementSystem>.instance;
		var goldenFrameAchievement = a.GetAchievement("golden_bike_frame");
		// A missing achievement counts as locked.
		bool goldenFrameUnlocked = goldenFrameAchievement != null && goldenFrameAchievement.unlocked;

		if (didAce && goldenFrameUnlocked)
		{
			const string goldenUnlockVariable = "did_show_golden_frame";
			bool didUnlock = a.GetVariable(goldenUnlockVariable, false);
			// An equipped frame counts as already shown, even if the stored flag was cleared.
			didUnlock |= PvPRewards.IsEquipped(goldenFrameAchievement);	// In case the player resets their achievements, we need to keep the "did unlock" variable up to date.

			if (!didUnlock)
			{
				a.SetVariable(goldenUnlockVariable, true);
				// The flag is marked persisting with the Max merge operator before the popup is
				// pushed, so the popup is not offered again.
				a.MarkVariableAsPersisting(goldenUnlockVariable, Achievements.MergeOperator.Max);

				var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<GoldenFrameUnlock>("GoldenFrameUnlocked");
				MonoSingleton<PopupSystem>.instance.Push(popup);
			}
		}
	}

    /// <summary>
    /// Sets the shown flag to true and marks it persisting the same way CheckAchievement does,
    /// without pushing a popup.
    /// </summary>
    public void addAchievement()
    {

        var a = MonoSingleton<AchievementSystem>.instance;
        var goldenFrameAchievement = a.GetAchievement("golden_bike_frame");
        bool goldenFrameUnlocked = goldenFrameAchievement != null && goldenFrameAchievement.unlocked;
        const string goldenUnlockVariable = "did_show_golden_frame";
        bool didUnlock = a.GetVariable(goldenUnlockVariable, false);
        didUnlock |= PvPRewards.IsEquipped(goldenFrameAchievement);
        a.SetVariable(goldenUnlockVariable, true);
        a.MarkVariableAsPersisting(goldenUnlockVariable, Achievements.MergeOperator.Max);
    }

    protected override void Update()
	{
		// Input is ignored while a scene loads or a menu transition runs.
		if (!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			if (Drasania.Input.GetButtonUp("Accelerate"))
			{
				OnClickEquip();
			}
		}

		base.Update();
	}
}
