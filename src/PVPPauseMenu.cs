/*
 * Pause menu for a versus challenge race, extending the base pause menu with both players' names,
 * times and avatars, a countdown, time-extender buttons and an optional taunt box. Start picks
 * which end-of-race button shows from whether the player finished or quit mid-race, and Setup
 * fills the player and opponent panels. Avatars load through one AvatarManager whose callbacks
 * swap in textures, and Update polls it every frame while also refreshing the time-extender
 * labels. OnClickNext reports a DNF, then records the result, shares the taunt and finishes the
 * challenge, optionally after a bonus popup that can send the player back.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

using static GameAnalytics;

public class PVPPauseMenu : PauseMenu {
    [SerializeField]
    private UILabel playerName;

    [SerializeField]
    private UILabel playerTime;

    [SerializeField]
    private UILabel opponentName;

    [SerializeField]
    private UILabel opponentTime;

    [SerializeField]
    private GameObject sendButton;

    [SerializeField]
    private GameObject forfeitButton;

    [SerializeField]
    private PVPTimer timer;

    [SerializeField]
    private UISprite playerAvatar;

    [SerializeField]
    private UISprite opponentAvatar;

    public PVPIncreaseTimeButton timeButton;

    public List<UILabel> timeButtonLabels;
    public List<UILabel> timeButtonAmountLabels;
    public List<UISprite> timeButtonAmountBadge;

    public UIInput tauntInput;

    public MenuButton myProfileButton;
    public MenuButton opponentProfileButton;

    private AvatarManager avatarManager = new AvatarManager();

    protected override void Start()
    {
        base.Start();

        ChallengeController challengeController = ChallengeController.instance;
        LogicSystem logic = LogicSystem.weakInstance;

        Drasania.Net.Challenge challenge = challengeController.currentChallenge;

        // The Unity bool conversion treats a missing or destroyed LogicSystem as false, so the
        // clock counts as stopped when there is no logic.
        bool isRaceClockRunning = ((bool) logic && logic.isRaceClockRunning);

        bool didFinish = ((bool) challengeController && challengeController.bestScore.HasValue);
        // Quitting means no best score, but either the clock is running or some distance was
        // covered; with neither, both the send and forfeit buttons stay hidden.
        bool didQuit = (!didFinish && (isRaceClockRunning || challengeController.bestDistance > 0));

        sendButton.SetActive(didFinish);
        forfeitButton.SetActive(didQuit);
        // The taunt box needs a finished or quit race, plus mutual followers or the test flag that
        // always allows taunts.
        tauntInput.gameObject.SetActive(((didFinish || didQuit) &&
            (challenge.areMutualFollowers || GameABTests.pvp.alwaysAllowTaunt)));

        timer.SetTime(challenge.timeLeft);
        ChallengeController.instance.SaveStoredTimes();
    }

    public void Setup(float? opponentFinishTime) {
        ChallengeController challengeController = ChallengeController.instance;
        GameSystem game = GameSystem.instance;

        Profile profile = PublicProfile.GetMe();
        Profile opponentProfile = null;

        Drasania.Net.Challenge challenge = challengeController.currentChallenge;
        long? playerFinishTime = challengeController.bestScore;

        playerName.text = profile.name;
        playerTime.text = RaceTimeUtil.FormatScore(playerFinishTime);

        // A challenge with no opponent shows the "Random" name, no opponent time, and later the
        // placeholder avatar.
        if(challenge.opponent == null) {
            opponentName.text = "Random";
            opponentTime.text = string.Empty;
        } else {
            // The live opponent in GameSystem wins over the challenge's stored opponent when both
            // exist.
            if(game.opponent == null) {
                opponentProfile = challenge.opponent.ToProfile();
            } else {
                opponentProfile = game.opponent.profile;
            }

            opponentName.text = challenge.opponent.username;

            // The creator sees no opponent time; anyone else sees the passed finish time, with
            // "DNF" given as the fallback text.
            if(challenge.isCreator) {
                opponentTime.text = string.Empty;
            } else {
                opponentTime.text = RaceTimeUtil.FormatTime(opponentFinishTime, "DNF");
            }
        }

        // The callback may run later, and it only replaces the sprite when a texture actually
        // arrived.
        avatarManager.GetAvatar(profile, avatar => {
            if(avatar.texture != null) {
                AvatarManager.SetPicture(avatar.texture, playerAvatar);
            }
        });

        PVPEndRace.SetupBadge(playerAvatar, profile, new Vector2(-60, -50));
        myProfileButton.SetArgument(0, profile.userId);

        // Without an opponent profile the opponent button keeps whatever argument it had, so
        // OnClickProfile may find none.
        if(opponentProfile != null) {
            opponentProfileButton.SetArgument(0, opponentProfile.userId);
        }

        if(opponentProfile == null) {
            opponentAvatar.spriteName = "unknown_profile_picture";
        } else {
            avatarManager.GetAvatar(opponentProfile, avatar => {
                if(avatar.texture != null) {
                    AvatarManager.SetPicture(avatar.texture, opponentAvatar);
                }
            });

            PVPEndRace.SetupBadge(opponentAvatar, opponentProfile,
                new Vector2(+60, -50));
        }
    }

    /// <summary>
    /// Runs every frame from Update, so labels follow the extender count as soon as a purchase
    /// changes it.
    /// </summary>
    public void UpdateTimeButtons() {
        for (int x = 0; x < timeButtonLabels.Count; x++)
        {
            if (Purchases.instance.GetNumberOfAvailableTimeExtenders() == 0)
            {
                timeButtonLabels[x].text = "Buy more time";
            }
            else
            {
                timeButtonLabels[x].text = "Add 1 minute";
            }
        }

        for (int x = 0; x < timeButtonAmountLabels.Count; x++) {
            long availableRockets = Purchases.instance.GetNumberOfAvailableTimeExtenders();

            // A zero count hides the number and keeps its old text, and the badges below hide on
            // the same condition.
            timeButtonAmountLabels[x].enabled = (availableRockets > 0);
            if (availableRockets != 0) {
                timeButtonAmountLabels[x].text = availableRockets.ToString();
            }
        }
        for (int x = 0; x < timeButtonAmountBadge.Count; x++) {
            timeButtonAmountBadge[x].enabled = (Purchases.instance.GetNumberOfAvailableTimeExtenders() > 0);
        }
    }

    public void OnClickAddTime() {
        timeButton.Click("pause");
    }

    private void OnClickProfile(MenuButton.ClickEvent e) {
        // Argument 0 is the user id stored by SetArgument in Setup, and a click with no argument
        // does nothing.
        if(e.arguments.Count > 0) {
            PlayerProfilePopup.Show(e.arguments[0], null);
        }
    }

    public void OnClickNext() {
        GameSystem game = GameSystem.instance;
        ChallengeController challengeController = ChallengeController.instance;

        Drasania.Net.Challenge challenge = challengeController.currentChallenge;

        // The DNF goes out before any popup, so it is sent even if the player later returns from
        // the bonus popup.
        game.SendChallengeDNF(false);

        Profile opponent = null;
        if(game.opponent != null)
        {
            opponent = game.opponent.profile;
        }
        else if(challenge.opponent != null)
        {
            opponent = challenge.opponent.ToProfile();
        }

        // A creator's result is left undecided as null, while anyone else giving up here counts as
        // a loss.
        bool? won = (challenge.isCreator ? (bool?)null : false);
        string trackName = game.currentTrackDescriptor.name;
        // Finishing is read from the label Setup filled, so an empty time label gives "DNF" as the
        // shared time.
        bool didFinishRace = !string.IsNullOrEmpty(playerTime.text);
        string myTime = (didFinishRace ? playerTime.text : "DNF");

        // The order is to record the result first, then share the taunt, which calls
        // FinishChallenge as its last callback.
        Action onGiveUp = () => {
            challengeController.TrackFinishResult(won, didFinishRace);
            challengeController.ShareTaunt(tauntInput.value, opponent, trackName, won, myTime,
                null,
                FinishChallenge
            );
        };

        // A multiplier above 1 outside a replay asks first, and the give-up path then runs only
        // from the popup.
        if (challenge.bonusMultiplier > 1f && !GameSystem.instance.isWatchingReplay) {
            PVPMegaShowdownPopup megaPopup = PopupSystem.instance.CreatePopup<PVPMegaShowdownPopup>("PVPMegaShowdownPopup");
            megaPopup.Setup();
            // Returning from the popup resets the countdown, since the time left may have changed
            // while it was open.
            megaPopup.onPop = () => {
                timer.SetTime(challenge.timeLeft);
            };
            megaPopup.onGiveUp = onGiveUp;
            PopupSystem.instance.Push(megaPopup);
            return;
        }
        onGiveUp();
    }

    /// <summary>
    /// Shows the ad before finishing the challenge with the taunt text.
    /// </summary>
    void FinishChallenge() {
        AdManager.instance.ShowAd("Versus Send Score");
        ChallengeController.instance.FinishChallenge(tauntInput.value);
    }

    protected override void Update() {
        base.Update();
        UpdateTimeButtons();

        if(avatarManager != null) {
            avatarManager.Poll();
        }
    }
}
