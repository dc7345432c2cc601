/*
 * Shows the mega-showdown screen, either before a race (isStartRace) or when time has run out.
 * Setup picks buttons and text from that flag and from whether any time extenders remain,
 * displaying the challenge's bonus multiplier as a percentage. OnEnable reruns Setup with the
 * stored flag, which is false until Setup has been called with true.
 */
using Drasania.Net;
using static Drasania.Net.Challenge;
using UnityEngine;

public class PVPMegaShowdown : Menu
{
    public GameObject startRaceButton;
    public GameObject buyTimeButtons;
    public GameObject addTimeButtons;

    public UILabel titleLabel;
    public UILabel descLabel;
    public UILabel quoteLabel;

    private bool isStartRace;

    private void OnEnable()
    {
        Setup(isStartRace);
    }

    public void Setup(bool isStartRace)
    {
        this.isStartRace = isStartRace;

        var needToBuyMoreTime = Purchases.instance.GetNumberOfAvailableTimeExtenders() == 0;

        bool showEndRaceLabels = !isStartRace;

        startRaceButton.SetActive(isStartRace);
        buyTimeButtons.SetActive(showEndRaceLabels && needToBuyMoreTime);
        addTimeButtons.SetActive(showEndRaceLabels && !needToBuyMoreTime);

        // Turns the multiplier into a whole percentage. For example, 1.5 becomes 150 and 1.234
        // becomes 123.
        var b = (int)(ChallengeController.instance.currentChallenge.bonusMultiplier * 100.0f);

        if (isStartRace)
        {
            titleLabel.text = "MEGA SHOWDOWN!";
            descLabel.text = "Win this race and get\n [FFCC44]" + b + "% XP Boost![-]";
            quoteLabel.text = "Mega Showdowns are rare!\nWin this race for a huge bonus!";
        }
        else
        {
            titleLabel.text = "OUT OF TIME";
            descLabel.text = "If you give up you won't receive\n the [FFCC44]" + b + "% XP Boost.[-]";
            quoteLabel.text = "Maybe a bit more time will help!";
        }
    }

    void OnClickStartRace()
    {
        DoBack();
    }

    /// <summary>
    /// Spends one extender, closes this menu and restarts the level.
    /// </summary>
    void OnClickAddTime()
    {
        Purchases.instance.UseTimeExtender();
        DoBack();
        GameSystem.instance.RestartLevel();
    }

    void OnClickBuyTime()
    {
        var popupSystem = PopupSystem.instance;
        var popup = popupSystem.CreatePopup<BuyTimePopup>("BuyTime");
        popup.Init(false, "mega_showdown");
        // Reruns Setup after the purchase popup closes, so buy buttons switch to add buttons once
        // an extender is owned.
        popup.onPop = () => { Setup(isStartRace); };
        popupSystem.Push(popup);
    }

    /// <summary>
    /// Giving up finishes the challenge with no taunt, which forfeits the XP boost described in the
    /// text.
    /// </summary>
    void OnClickGiveUp()
    {
        DoBack();
        ChallengeController.instance.FinishChallenge(null);
    }
}
