/*
 * Lets the player raise the XP of a finished PvP challenge, either by watching a rewarded video or
 * by a boost that is bought or, once, granted free. Init reads the texts and multipliers from the
 * A/B test settings with fallbacks, and disables the video button when a video was already
 * watched, none is loaded or the daily limit is reached. Both paths end in a ChallengeController
 * callback that copies the server's recomputed values into the shared reward. The callback then
 * calls collectMenu.ApplyBonusExperience to replay the multiplier stages and pops this popup. The
 * daily video count is kept in PlayerPrefs.
 */
using System;
using Drasania.Net;
using UnityEngine;

public class PVPIncreaseXPMultiplier : Popup
{
	private const string prefsPrefix = "pvp_rewarded_video";

	private ChallengeManager.Reward reward;

	private PVPCollect collectMenu;

	public GameObject freeBoostBubble;

	public UIButton watchVideoButton;

	public UILabel watchVideoLabel;

	public MeshRenderer watchVideoOverlay;

	[SerializeField]
	private UILabel videoDescription;

	[SerializeField]
	private UILabel buyDescription;

	private float xpBoostVideoMultiplier;

	private float xpBoostBuyMultiplier;

	private bool canGetFreeBoost;

	/// <summary>
	/// Must run before the popup is used, as the click handlers need reward and collectMenu. Empty
	/// texts or multipliers of zero or less fall back to defaults, for example a video multiplier
	/// of 0 becomes 0.5. The watched check comes first, so its label wins when no video is loaded
	/// either.
	/// </summary>
	public void Init(ChallengeManager.Reward reward, bool canGetFreeBoost, PVPCollect collectMenu)
	{
		this.reward = reward;
		this.canGetFreeBoost = canGetFreeBoost;
		this.collectMenu = collectMenu;
		this.freeBoostBubble.SetActive(canGetFreeBoost);
		string videoText = GameABTests.pvp.xpBoostVideoDescription;
		string buyText = GameABTests.pvp.xpBoostBuyDescription;
		float videoMultiplier = GameABTests.pvp.xpBoostVideoMultiplier;
		float buyMultiplier = GameABTests.pvp.xpBoostBuyMultiplier;
		videoText = ((!string.IsNullOrEmpty(videoText)) ? videoText : "+50% more XP this race");
		buyText = ((!string.IsNullOrEmpty(buyText)) ? buyText : "+10% more XP forever!");
		videoMultiplier = ((videoMultiplier <= 0f) ? 0.5f : videoMultiplier);
		buyMultiplier = ((buyMultiplier <= 0f) ? 0.1f : buyMultiplier);
		this.videoDescription.text = videoText;
		this.buyDescription.text = buyText;
		this.xpBoostVideoMultiplier = videoMultiplier;
		this.xpBoostBuyMultiplier = buyMultiplier;
		bool hasRewardedVideo = MonoSingleton<AdManager>.instance.hasRewardedVideo;
		if (collectMenu.didWatchVideo)
		{
			this.watchVideoButton.isEnabled = false;
			this.watchVideoOverlay.enabled = false;
			this.watchVideoLabel.text = "Video already watched";
		}
		else if (!hasRewardedVideo || !PVPIncreaseXPMultiplier.IsAllowedToWatchRewardedVideo())
		{
			this.watchVideoButton.isEnabled = false;
			this.watchVideoOverlay.enabled = false;
			this.watchVideoLabel.text = "No video available";
		}
		// Requests a video so one may be ready next time.
		if (!hasRewardedVideo)
		{
			MonoSingleton<AdManager>.instance.LoadRewardedVideo();
		}
	}

	/// <summary>
	/// The listener is added on enter and removed both on exit and on destroy.
	/// </summary>
	public override void OnEnter()
	{
		MonoSingleton<Purchases>.instance.AddListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	private void OnDestroy()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	private void OnClickWatchVideo()
	{
		AdManager instance = MonoSingleton<AdManager>.instance;
		// On success the server awards the video multiplier. Unlike SendPurchaseToServer, this
		// callback leaves newParagon and maxLevel unchanged. It then marks the video watched and
		// counts it toward the daily limit.
		instance.ShowRewardedVideo(delegate(bool success)
		{
			if (success)
			{
				MonoSingleton<ChallengeController>.instance.AwardXPBoost(this.xpBoostVideoMultiplier, delegate(ChallengeManager.PurchaseReward reward)
				{
					this.reward.expBonusMultiplier = reward.expBonusMultiplier;
					this.reward.expMultiplier = reward.expMultiplier;
					this.reward.expTotal = reward.expTotal;
					this.reward.newLevel = reward.newLevel;
					this.reward.newLevelProgress = reward.newLevelProgress;
					this.reward.newLevelExperience = reward.newLevelExperience;
					this.reward.newLevelExperienceLeft = reward.newLevelExperienceLeft;
					this.collectMenu.ApplyBonusExperience(this.reward);
					this.collectMenu.didWatchVideo = true;
					PVPIncreaseXPMultiplier.SaveWatchRewardedVideoPrefs();
					MonoSingleton<PopupSystem>.instance.Pop(null);
				}, null);
			}
			else
			{
				Alert.Show("Please watch the entire video to get an experience boost.", Alert.Type.Ok, null);
			}
		});
	}

	/// <summary>
	/// The free path sends a gift-code request and clears the free flag here and on the collect
	/// popup so it is not offered again. The paid path blocks deferred purchases until
	/// OnPurchaseSuccessful releases them.
	/// </summary>
	private void OnClickBuyBoost()
	{
		Purchases instance = MonoSingleton<Purchases>.instance;
		if (this.canGetFreeBoost)
		{
			PurchaseRequest request = new PurchaseRequest
			{
				giftCode = "free-xp-boost"
			};
			this.SendPurchaseToServer(request, true);
			this.canGetFreeBoost = false;
			this.collectMenu.canGetFreeBoost = false;
		}
		else
		{
			instance.isDeferredPurchasesBlocking = true;
			instance.InitiatePurchase(GameABTests.pvp.xpBoostPurchaseId);
		}
	}

	/// <summary>
	/// Only the receipt field for the receipt's store is filled; a null receipt counts as
	/// NotSpecified, leaving all three null.
	/// </summary>
	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (item.Id == GameABTests.pvp.xpBoostPurchaseId)
		{
			PurchaseRequest purchaseRequest = new PurchaseRequest();
			Purchases.Store store = (receipt != null) ? receipt.store : Purchases.Store.NotSpecified;
			purchaseRequest.appleReceipt = ((store != Purchases.Store.Apple) ? null : receipt.unibillReceipt);
			purchaseRequest.googleReceipt = ((store != Purchases.Store.Google) ? null : receipt.unibillReceipt);
			purchaseRequest.amazonReceipt = ((store != Purchases.Store.Amazon) ? null : receipt.unibillReceipt);
			this.SendPurchaseToServer(purchaseRequest, false);
			Purchases instance = MonoSingleton<Purchases>.instance;
			instance.isDeferredPurchasesBlocking = false;
		}
	}

	/// <summary>
	/// A missing saved day defaults to today, so the first video of all gives 0 + 1 = 1; a
	/// different saved day restarts the count at 1.
	/// </summary>
	private static void SaveWatchRewardedVideoPrefs()
	{
		int dayOfYear = DateTime.Now.DayOfYear;
		int savedDay = PlayerPrefs.GetInt("pvp_rewarded_video_day_of_year", dayOfYear);
		int amountViewed = PlayerPrefs.GetInt("pvp_rewarded_video_amount_viewed", 0);
		if (savedDay != dayOfYear)
		{
			amountViewed = 1;
		}
		else
		{
			amountViewed++;
		}
		PlayerPrefs.SetInt("pvp_rewarded_video_day_of_year", dayOfYear);
		PlayerPrefs.SetInt("pvp_rewarded_video_amount_viewed", amountViewed);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Allowed when the saved day differs from today or fewer than 3 videos were watched today.
	/// </summary>
	public static bool IsAllowedToWatchRewardedVideo()
	{
		int dayOfYear = DateTime.Now.DayOfYear;
		int savedDay = PlayerPrefs.GetInt("pvp_rewarded_video_day_of_year", dayOfYear);
		int amountViewed = PlayerPrefs.GetInt("pvp_rewarded_video_amount_viewed", 0);
		return savedDay != dayOfYear || amountViewed < 3;
	}

	/// <summary>
	/// On success every reward field the server returns is copied before the replay; on failure the
	/// alert is shown only for paid purchases.
	/// </summary>
	private void SendPurchaseToServer(PurchaseRequest request, bool isFree)
	{
		MonoSingleton<ChallengeController>.instance.PurchaseXPBoost(request, isFree, this.xpBoostBuyMultiplier, delegate(ChallengeManager.PurchaseReward reward)
		{
			this.reward.expBonusMultiplier = reward.expBonusMultiplier;
			this.reward.expMultiplier = reward.expMultiplier;
			this.reward.expTotal = reward.expTotal;
			this.reward.newLevel = reward.newLevel;
			this.reward.newParagon = reward.newParagon;
			this.reward.newLevelProgress = reward.newLevelProgress;
			this.reward.newLevelExperience = reward.newLevelExperience;
			this.reward.newLevelExperienceLeft = reward.newLevelExperienceLeft;
			this.reward.maxLevel = reward.maxLevel;
			this.collectMenu.ApplyBonusExperience(this.reward);
			MonoSingleton<PopupSystem>.instance.Pop(null);
		}, delegate
		{
			if (!isFree)
			{
				Alert.Show("If you are having problems with your purchase contact: support@games.example", Alert.Type.Ok, null);
			}
		});
	}
}
