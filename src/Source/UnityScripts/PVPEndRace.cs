/*
 * Shows the results after a PvP race. Init fills everything from the passed times and profiles
 * plus ChallengeController's current challenge: names, formatted times, the signed difference,
 * best time, which result node and tips appear, avatars with level badges, and whether a taunt can
 * be typed. The action buttons stay hidden until Update sees the level finished. Each frame,
 * Update also refreshes the time-extender counts and polls avatar downloads. Finishing may first
 * go through a mega-showdown popup, then records the result, shares the taunt and finishes the
 * challenge. Back navigation is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania;
using Drasania.Net;
using static Drasania.Net.Challenge;
using UnityEngine;

public class PVPEndRace : Menu
{
    /// <summary>
    /// A persisted tip counter below 3 shows restart tips, 3 to 5 shows more-time tips, and 6 or
    /// more shows none.
    /// </summary>
    private const int showRetryTipLimit = 3;
    private const int showMoreTimeTipLimit = 6;


    public UILabel title;
    public UILabel trackName;
    public UILabel playerName;

    public UILabel playerScore;
    public UILabel opponentName;
    public UILabel opponentScore;

    public PVPTimer timer;

    public UISprite playerPicture;
    public UISprite opponentPicture;

    public UILabel bestTime;
    public GameObject bestTimeTitle;
    public GameObject bestTimeLine;
    public UILabel difference;
    string differenceText;

    public GameObject nodeButtons;
    public GameObject nodeWon;
    public GameObject nodeLost;
    public GameObject nodeTimeIsUp;
    public GameObject nodeWaiting;
    public GameObject nodeWaitingTimeIsUp;
    
    public GameObject restartTipLost;
    public GameObject restartTipWaiting;

    public GameObject moreTimeTipLost;
    public GameObject moreTimeTipTimesUp;
    public GameObject moreTimeTipWaiting;
    public GameObject moreTimeTipWaitingTimesUp;

    public Transform favouriteButton;
    public UISprite favouriteActiveIcon;
    public UISprite favouriteNotactiveIcon;

    public List<UILabel> timeButtonLabels;
    public List<UILabel> timeButtonAmountLabels;
    public List<UISprite> timeButtonAmountBadge;

    public UIInput tauntInput;
    public GameObject opponentTaunt;
    public UILabel opponentTauntLabel;

    public Color fasterColor;
    public Color slowerColor;

    public PVPIncreaseTimeButton[] timeButtons;

    AvatarManager avatarManager;

    public MenuButton myProfileButton;
    public MenuButton opponentProfileButton;
    
    public void Init(string trackName,
                     Profile playerProfile,
                     float? playerTime,
                     float? bestPlayerTime,
                     bool won,
                     bool creatingNewChallenge,
                     Profile opponentProfile,
                     float? opponentTime)
    {
        this.trackName.text = trackName;
        // Places the favourite button 5 units past the right edge of the track name, assuming the
        // label is centred on its position. For example, a label at x = 100 with width 80 puts the
        // button at x = 145.
        var x = this.trackName.transform.position.x + this.trackName.localSize.x * 0.5f + 5f;
        favouriteButton.position = new Vector3(x, this.trackName.transform.position.y, 0);

        var isFavourite = ChallengeController.instance.isCurrentLevelFavourite;
        favouriteActiveIcon.enabled = isFavourite;
        favouriteNotactiveIcon.enabled = !isFavourite;

        playerName.text = playerProfile.name;
        playerScore.text = RaceTimeUtil.FormatTime(playerTime, "DNF");

        var challenge = ChallengeController.instance.currentChallenge;
        
        if (opponentProfile != null)
        {
            opponentName.text = opponentProfile.name;
        }
        else
        {
            opponentName.text = "Random";
        }
        opponentTaunt.SetActive( !string.IsNullOrEmpty(challenge.opponentTaunt) );
        opponentTauntLabel.text = challenge.opponentTaunt;
        
        timer.SetTime(challenge.timeLeft);

        restartTipLost.SetActive(false);
        restartTipWaiting.SetActive(false);
        moreTimeTipLost.SetActive(false);
        moreTimeTipTimesUp.SetActive(false);
        moreTimeTipWaiting.SetActive(false);
        moreTimeTipWaitingTimesUp.SetActive(false);

        var endRaceTipCount = GamePrefs.PVPEndRaceTipCount;

        if (endRaceTipCount < showRetryTipLimit)
        {
            restartTipLost.SetActive(true);
            restartTipWaiting.SetActive(true);
        }
        else if (endRaceTipCount < showMoreTimeTipLimit)
        {
            moreTimeTipLost.SetActive(true);
            moreTimeTipTimesUp.SetActive(true);
            // Within the more-time band, the plain waiting tip stays hidden while its time-up
            // variant is shown.
            moreTimeTipWaiting.SetActive(false);
            moreTimeTipWaitingTimesUp.SetActive(true);
        }

        // A race with no time only advances the counter once past the restart band. A finished
        // race advances it when creating a challenge or after a loss, but not after a win as
        // responder. For example, a count of 2 stays 2 on a time-out and becomes 3 on a loss.
        if (playerTime == null)
        {
            endRaceTipCount += (endRaceTipCount >= showRetryTipLimit ? 1 : 0);
        }
        else
        {
            endRaceTipCount += (creatingNewChallenge ? 1 : (won ? 0 : 1));
        }
        
        GamePrefs.PVPEndRaceTipCount = endRaceTipCount;

        if (creatingNewChallenge)
        {
            opponentScore.text = string.Empty;
        }
        else
        {
            opponentScore.text = RaceTimeUtil.FormatTime(opponentTime, "DNF");
        }

        // Both times are truncated to whole milliseconds before subtracting. For example, 45.1234
        // and 44.5 give 45123 - 44500 = 623, shown as "+0.623" in slowerColor.
        if( RaceTimeUtil.IsValid(playerTime) && RaceTimeUtil.IsValid(opponentTime))
        {
            var playerTimeMs = (long)(playerTime.Value * 1000.0f);
            var opponentTimeMs = (long)(opponentTime.Value * 1000.0f);
            var diffMs = playerTimeMs - opponentTimeMs;
            var diff = (float)diffMs / 1000f;
            differenceText = Mathf.Abs(diff).ToString("0.000");

            if (diffMs > 0)
            {
                difference.color = slowerColor;
                difference.text = "+" + differenceText;
            }
            else if (diffMs < 0)
            {
                difference.color = fasterColor;
                difference.text = "-" + differenceText;
            }

            // Equal times hide the label. Its text is left unchanged in that case.
            difference.enabled = (diffMs != 0);
        }
        else
        {
            difference.enabled = false;
        }

        bool hasBestTime = RaceTimeUtil.IsValid(bestPlayerTime);
        if (hasBestTime)
        {
            bestTime.text = RaceTimeUtil.FormatTime(bestPlayerTime, "N/A");
        }
        else
        {
            bestTime.text = string.Empty;
        }

        bestTime.gameObject.SetActive(hasBestTime);
        bestTimeTitle.SetActive(hasBestTime);
        bestTimeLine.SetActive(hasBestTime);
        
        nodeWon.SetActive(false);
        nodeLost.SetActive(false);
        nodeTimeIsUp.SetActive(false);
        nodeWaiting.SetActive(false);
        nodeWaitingTimeIsUp.SetActive(false);

        // A creator sees a waiting node, or its time-up variant when the race has no time. A
        // responder sees won or lost, or "Time's Up" (overriding the title) when the race has no
        // time.
        if (creatingNewChallenge)
        {
            title.text = "Challenge Recorded";
            if(playerTime == null)
            {
                nodeWaitingTimeIsUp.SetActive(true);
            }
            else
            {
                nodeWaiting.SetActive(true);
            }
        }
        else
        {
            title.text = won ? "You Won" : "You Lost";
            if(playerTime == null)
            {
                title.text = "Time's Up";
                nodeTimeIsUp.SetActive(true);
            }
            else
            {
                nodeWon.SetActive(won);
                nodeLost.SetActive(!won);
            }
        }

        UpdateTimeButtons();

        // Created here because ShowPicture needs it. Update checks it for null since it can run
        // before Init.
        avatarManager = new AvatarManager();

        myProfileButton.SetArgument(0, playerProfile.userId);
        if(opponentProfile != null)
        {
            opponentProfileButton.SetArgument(0, opponentProfile.userId);
        }

        ShowPicture(playerProfile, playerPicture);
        ShowPicture(opponentProfile, opponentPicture);

        // Badges sit at mirrored offsets below each picture. None is added for a missing profile
        // or an empty user id.
        SetupBadge(playerPicture, playerProfile, new Vector2(-60, -50));
        SetupBadge(opponentPicture, opponentProfile, new Vector2( 60, -50));

        tauntInput.gameObject.SetActive(challenge.areMutualFollowers || GameABTests.pvp.alwaysAllowTaunt);

        // Stays hidden until Update finds the level finished.
        nodeButtons.SetActive(false);
    }

    public override void OnEnter()
    {
        base.OnEnter();
        AdManager.instance.ShowAd("Race Results Versus");
    }

    /// <summary>
    /// Returns null when there is no profile or the user id is empty. Otherwise it parents a new
    /// badge to the picture at 0.4 scale, one depth above the picture plus two more, and fills it
    /// with the profile's level data.
    /// </summary>
    public static LevelBadge SetupBadge(UIWidget picture, Profile profile, Vector2 offset)
    {
        if (profile != null)
        {
            if (!String.IsNullOrEmpty(profile.userId))
            {
                LevelBadge levelBadge = LevelBadge.Instantiate();
                var badgeTransform = levelBadge.transform;
                GameObjectTools.AddChild(picture.transform, badgeTransform);
                int pictureDepth = picture.depth;
                badgeTransform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                badgeTransform.localPosition = offset;
                levelBadge.SetDepth(pictureDepth + 1);
                levelBadge.AddDepth(2);

                levelBadge.Set(profile.level, profile.paragon, profile.levelProgress, GameObjectLayers.Menu);

                return levelBadge;
            }
        }

        return null;
    }

    /// <summary>
    /// With zero extenders, every label reads "Buy more time" and the counts and badges are hidden.
    /// Otherwise the labels offer one minute and show the count.
    /// </summary>
    public void UpdateTimeButtons()
    {
        for (int i = 0; i < timeButtonLabels.Count; ++i)
        {
            if (Purchases.instance.GetNumberOfAvailableTimeExtenders() == 0)
            {
                timeButtonLabels[i].text = "Buy more time";
            }
            else
            {
                timeButtonLabels[i].text = "Add\n1 minute";
            }
        }

        for (int i = 0; i < timeButtonAmountLabels.Count; ++i)
        {
            long availableTimeExtenders = Purchases.instance.GetNumberOfAvailableTimeExtenders();
            timeButtonAmountLabels[i].enabled = availableTimeExtenders > 0;

            if(availableTimeExtenders != 0)
            {
                timeButtonAmountLabels[i].text = availableTimeExtenders.ToString();
            }
        }

        for (int i = 0; i < timeButtonAmountBadge.Count; ++i)
        {
            timeButtonAmountBadge[i].enabled = Purchases.instance.GetNumberOfAvailableTimeExtenders() > 0;
        }
    }

    void ShowPicture(Profile profile, UISprite sprite)
    {
        if(profile == null || string.IsNullOrEmpty(profile.userId))
        {
            sprite.spriteName = "unknown_profile_picture";
        }
        else
        {
            // The avatar arrives asynchronously through avatarManager, which Update polls. The
            // sprite only changes if a texture was actually received.
            avatarManager.GetAvatar(profile, (avatar) => {
                if(avatar.texture != null)
                {
                    AvatarManager.SetPicture(avatar.texture, sprite);
                }
            });
        }
    }
    
    protected override void Update()
    {
        // The activeSelf check makes the push-in animation play only once after the level
        // finishes.
        if(GameSystem.hasInstance && LogicSystem.instance.isLevelFinished && !nodeButtons.activeSelf)
        {
            nodeButtons.SetActive(true);
            MenuAnimation.PlayAnimations(nodeButtons, MenuAnimation.Direction.PushIn);
        }

        UpdateTimeButtons();

        if(avatarManager != null) avatarManager.Poll();
    }

    void OnClickFinishChallenge()
    {
        GameSoundManager.instance.muteRaceSounds = true;

        var gameSystem = GameSystem.instance;
        var challengeController = ChallengeController.instance;
        var challenge = challengeController.currentChallenge;
        Profile opponent = null;
        if(gameSystem.opponent != null)
        {
            opponent = gameSystem.opponent.profile;
        }
        else if(challenge.opponent != null)
        {
            opponent = challenge.opponent.ToProfile();
        }
        // The creator has no win or loss yet, so won stays null.
        bool? won = challenge.isCreator ? null : (bool?)gameSystem.didPlayerWin;
        var trackName = gameSystem.currentTrackDescriptor.name;
        // Shares the best time when one is shown, otherwise the time from this race.
        var myTime = string.IsNullOrEmpty(bestTime.text) ? playerScore.text : bestTime.text;

        // The steps happen in order: record the result, share the taunt, then finish the challenge
        // from within the share callback.
        Action finish = () => {

            challengeController.TrackFinishResult(won, true);

            challengeController.ShareTaunt(tauntInput.value, opponent, trackName, won, myTime, differenceText, () => {
                FinishChallenge();
            });
        };

        // A responder who lost a mega showdown gets a popup first. finish runs only if they give
        // up, and closing the popup refreshes the timer in case time was added.
        if( challenge.bonusMultiplier > 1f && !challenge.isCreator && !gameSystem.didPlayerWin )
        {
            var popup = PopupSystem.instance.CreatePopup<PVPMegaShowdownPopup>("PVPMegaShowdownPopup");
            popup.Setup();
            popup.onPop = () => {
                timer.SetTime(challenge.timeLeft);
            };
            popup.onGiveUp = finish;
            PopupSystem.instance.Push(popup);
        }
        else
        {
            finish();
        }
    }

    void FinishChallenge()
    {
        AdManager.instance.ShowAd("Versus Send Score");
        ChallengeController.instance.FinishChallenge(tauntInput.value);
    }

    void OnClickRaceAgain()
    {
        // With time left the track restarts at once. Otherwise a clock popup is shown, and this
        // menu is popped only if time became available while it was open.
        if (ChallengeController.instance.currentChallenge.timeLeft > 0f)
        {
            RaceResults.RestartTrack();
        }
        else
        {
            var popup = PopupSystem.instance.CreatePopup<PVPUseOneClockPopup>("PVPUseOneClockPopup");
            popup.onPop = () =>
            {
                if (ChallengeController.instance.currentChallenge.timeLeft > 0)
                {
                    MenuSystem.instance.Pop();
                }
            };
            PopupSystem.instance.Push(popup);
        }
    }
    
    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            PlayerProfilePopup.Show(e.arguments[0]);
        }
    }

    void OnClickMoreTime()
    {
        // Clicks the first time button that is active in the hierarchy. If none is active, nothing
        // happens.
        var b = timeButtons.FirstOrDefault( (tb) => tb.gameObject.activeInHierarchy );
        if(b)
        {
            b.Click("end_race");
        }
    }

    void OnClickToggleFavourite()
    {
        ChallengeController.instance.ToggleCurrentTrackAsFavourite();

        var isFavourite = ChallengeController.instance.isCurrentLevelFavourite;
        favouriteActiveIcon.enabled = isFavourite;
        favouriteNotactiveIcon.enabled = !isFavourite;
    }

    protected override void DoBack()
    {
        // don't allow backing while the result is being calculated
    }
}
