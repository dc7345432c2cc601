/*
 * Base pause menu for a race. Awake shows the track name when a GameSystem exists, and OnEnter
 * checks a billing code left on RecvAndroidMessage, pushes the matching rockets popup and resets
 * the code. Button handlers leave for the menu scene, open options, restart, or buy rockets.
 * Update saves achievements and maps the Restart, Accelerate and Pause inputs to restart and back,
 * but only while the menu system is not transitioning.
 */
using UnityEngine;

public class PauseMenu : Menu {
    [SerializeField]
    private UILabel labelTrackName;

    void Awake() {
        if (GameSystem.hasInstance) {
            labelTrackName.text = GameSystem.instance.currentTrackDescriptor.name;
        }
    }

    public override void OnEnter() {
        Debug.Log("____________________ RecvAndroidMessage.billingCode=" + RecvAndroidMessage.billingCode);
        // Calling Equals on the literal stays valid when billingCode is null.
        if ("Buy_10".Equals(RecvAndroidMessage.billingCode))
        {
            PopupSystem popupSystem = PopupSystem.instance;
            BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRockets_10RMB");
            buyRocketsPopup.Initpopup(Language.Get("BuyRockets_10RMB"), null, Language.Get("BuyRockets_10RMB_desc_2"), null, null, "10", null);
            popupSystem.Push(buyRocketsPopup);
            // Resetting to "none" keeps the popup from reappearing on the next OnEnter.
            RecvAndroidMessage.billingCode = "none";
            return;
        }
        else if ("Buy_19".Equals(RecvAndroidMessage.billingCode))
        {
            PopupSystem popupSystem = PopupSystem.instance;
            BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRockets_19RMB");
            buyRocketsPopup.Initpopup(Language.Get("BuyRockets_19RMB"), null, Language.Get("BuyRockets_19RMB_desc_2"), null, null, "19", null);
            popupSystem.Push(buyRocketsPopup);
            RecvAndroidMessage.billingCode = "none";
            return;
        }
        else if ("Buy_1".Equals(RecvAndroidMessage.billingCode))
        {
            PopupSystem popupSystem = PopupSystem.instance;
            BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRockets_1RMB");
            buyRocketsPopup.Initpopup(Language.Get("1RMBRockets"), null, Language.Get("1RMBRockets_desc_2"), null, null, Language.Get("1RMBRockets_desc_3"), null);
            popupSystem.Push(buyRocketsPopup);
            RecvAndroidMessage.billingCode = "none";
            return;
        }
    }

    // Button callbacks
    public void OnClickTrackSelect() {
        // StashPop runs in the load callback, after the menu scene has loaded.
        SceneLoader.Load(Scenes.menuScene, delegate {
            MenuSystem.instance.StashPop();
        });
    }

    public void OnClickOptions() {
        MenuSystem.instance.Push("Options");
    }

    public void OnClickRestart() {
        GameSystem game = GameSystem.instance;

        // Restart is blocked only in a challenge whose time has run out and that is not a replay.
        if (ChallengeController.hasInstance
                && game.gameMode == GameSystem.GameMode.Challenge
                && ChallengeController.instance.currentChallenge.timeLeft <= 0
                && !game.isWatchingReplay) {
            // The time is up, don't let them restart
            PVPUseOneClockPopup timeUpPopup = PopupSystem.instance.CreatePopup<PVPUseOneClockPopup>("PVPUseOneClockPopup");
            // Time is checked again when the popup closes, because it may have been bought
            // meanwhile.
            timeUpPopup.onPop = () => {
                // If you bought time, we'll close this menu
                if (ChallengeController.instance.currentChallenge.timeLeft > 0) {
                    DoBack(); // "Back" will close our pause menu
                }
            };
            PopupSystem.instance.Push(timeUpPopup);
        } else {
            // Popping the menu and restarting the level both wait for the ad callback.
            AdManager.instance.ShowAd("Restart Race from Pause", () => {
                MenuSystem.instance.Pop();
                GameSystem.instance.RestartLevel();
            });
        }
    }

    public void OnClickBuyRockets() {
        PopupSystem ps = PopupSystem.instance;
        BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("BuyRockets");
        // The first argument is true when the player owns no rockets.
        popup.Init(Purchases.instance.GetNumberOfAvailableRockets() == 0, "pause");
        ps.Push(popup);
    }

    protected override void Update() {
        MenuSystem ms = MenuSystem.instance;
        base.Update();

        // Saving is skipped during transitions and retried on the next frame.
        if(!ms.IsTransitioning()) {
            AchievementSystem.instance.SaveIfDirty();
        }

        if ((!ms.IsTransitioning() && Drasania.Input.GetButton("Restart"))) {
            OnClickRestart();
        }

        // Either Accelerate or Pause triggers back, as long as no transition is in progress.
        if ((!ms.IsTransitioning() && Drasania.Input.GetButton("Accelerate")) ||
            (!ms.IsTransitioning() && Drasania.Input.GetButton("Pause"))) {
            OnClickBack();
        }
    }

    /// <summary>
    /// Unity passes false when the app resumes, which is when the ad is shown.
    /// </summary>
    private void OnApplicationPause(bool pause) {
        if (!pause) {
            AdManager.instance.ShowAd("App Resume in Race");
        }
    }
}
