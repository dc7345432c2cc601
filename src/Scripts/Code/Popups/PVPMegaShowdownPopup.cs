/*
 * Warns a player leaving a mega showdown that they lose its XP boost, offering to keep playing,
 * add time or give up. Setup picks one button group from remaining time and available time
 * extenders and fills the texts; it runs on enable and again after the BuyTime popup closes.
 */
using System;
using UnityEngine;

public class PVPMegaShowdownPopup : Popup
{
	public GameObject hasTimeButtons;

	public GameObject buyTimeButtons;

	public GameObject addTimeButtons;

	public UILabel titleLabel;

	public UILabel descLabel;

	public UILabel quoteLabel;

	public Action onGiveUp;

	private void OnEnable()
	{
		this.Setup();
	}

	public void Setup()
	{
		// Time left shows the has-time buttons; no time and no extenders shows buy buttons; no
		// time with extenders shows add buttons. The percent truncates, for example 0.25 gives 25.
		bool hasNoTimeExtenders = MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders() == 0L;
		bool hasTimeLeft = MonoSingleton<ChallengeController>.instance.currentChallenge.timeLeft > 0f;
		this.hasTimeButtons.SetActive(hasTimeLeft);
		this.buyTimeButtons.SetActive(!hasTimeLeft && hasNoTimeExtenders);
		this.addTimeButtons.SetActive(!hasTimeLeft && !hasNoTimeExtenders);
		int bonusPercent = (int)(MonoSingleton<ChallengeController>.instance.currentChallenge.bonusMultiplier * 100f);
		if (hasTimeLeft)
		{
			this.titleLabel.text = "ARE YOU SURE?";
			this.descLabel.text = "If you give up now you won't receive the [FFCC44]" + bonusPercent + "% XP Boost![-]";
			this.quoteLabel.text = "Mega Showdowns are rare!\nYou should give it another try";
		}
		else
		{
			this.titleLabel.text = "OUT OF TIME";
			this.descLabel.text = "If you give up you won't receive\n the [FFCC44]" + bonusPercent + "% XP Boost.[-]";
			this.quoteLabel.text = "Maybe a bit more time will help!";
		}
	}

	private void OnClickAddTime()
	{
		// Uses an extender, closes this popup and restarts the level.
		MonoSingleton<Purchases>.instance.UseTimeExtender();
		this.DoBack();
		MonoSingleton<GameSystem>.instance.RestartLevel();
	}

	private void OnClickBuyTime()
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		BuyTimePopup buyTimePopup = instance.CreatePopup<BuyTimePopup>("BuyTime");
		buyTimePopup.Init(false, "mega_showdown");
		// Refreshes the buttons after buying, since extenders may now be available.
		buyTimePopup.onPop = delegate
		{
			this.Setup();
		};
		instance.Push(buyTimePopup);
	}

	/// <summary>
	/// onGiveUp must be set before this runs; it is called after the popup closes.
	/// </summary>
	private void OnClickGiveUp()
	{
		this.DoBack();
		this.onGiveUp();
	}
}
