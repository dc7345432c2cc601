/*
 * Popup that equips the "brirero_helmet" achievement reward and then closes itself. Releasing
 * Accelerate does the same as the equip click, but only while no scene is loading and the menu
 * system is not transitioning.
 */
using UnityEngine;
using Achievements;

public class BrireroHelmetUnlock : Popup
{
    void OnClickEquip()
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;

        Debug.Log("Equip BrireRo helmet.");

        Achievement achievement = achievementSystem.GetAchievement("brirero_helmet");
        // ToggleEquip is only called when the reward is not equipped, so this click can equip but
        // never unequip.
        if (!PvPRewards.IsEquipped(achievement))
        {
            PvPRewards.ToggleEquip(achievement);
        }
        MonoSingleton<PopupSystem>.instance.Pop();
    }

    protected override void Update()
    {
        if(!SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            if(Drasania.Input.GetButtonUp("Accelerate"))
            {
                OnClickEquip();
            }
        }

        base.Update();
    }
}
