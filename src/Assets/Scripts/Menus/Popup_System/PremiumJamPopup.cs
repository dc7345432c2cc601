/*
 * Shows premium packs from GameABTests and fills in store prices when the item list arrives. It
 * also computes each later pack's discount against the first pack's weekly price. The price
 * retriever and any purchase-apply activity are polled in Update, and only while the popup system
 * is not transitioning. A successful purchase of one of these packs while this popup is on top
 * pops it without destroying it and shows an apply activity whose two callbacks both call Finish.
 * Finish marks the popup for destruction in a later Update and notifies onFinished.
 */
using UnityEngine;

public class PremiumJamPopup : Popup
{
	public System.Action onFinished;
	[SerializeField] UILabel title;
	[SerializeField] UILabel description;
	[SerializeField] UILabel[] discountLabels;
	[SerializeField] UILabel[] premiumButtonLabels;
	[SerializeField] UILabel[] priceLabels;
	string[] premiumPurchaseIds;
	/// <summary>
	/// Sized for three packs. Start indexes these arrays, the label arrays and the three buy
	/// handlers by pack position, so the pack list must have at most three entries.
	/// </summary>
	int[] premiumWeeks = new int[3];
	decimal[] prices = new decimal[3];
	[SerializeField] GameObject scrollGrid;
	string openedFromMenu;
	System.Collections.Generic.Dictionary<string, string> analyticsPayload;
	Purchases.ItemRetriever purchaseRetriever;
	Drasania.Net.PremiumJam.PurchaseApplyActivity applyActivity;
	bool destroyMe;

	public void Init(string openedFromMenu, System.Collections.Generic.Dictionary<string, string> analyticsPayload = null)
	{
		this.openedFromMenu = openedFromMenu;
		this.analyticsPayload = analyticsPayload;
	}

	public override void OnEnter()
	{
		// Added on enter and removed both on exit and on destroy, so a popup destroyed without
		// exiting does not stay subscribed.
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful, null, null, null);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
	}

	void OnDestroy()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
	}

	protected override void Start()
	{
		base.Start();

		if(!string.IsNullOrEmpty(GameABTests.premiumPopupTitle))
		{
			title.text = GameABTests.premiumPopupTitle;
		}
		if (!string.IsNullOrEmpty(GameABTests.premiumPopupText))
		{
			description.text = GameABTests.premiumPopupText;
		}
		premiumPurchaseIds = new string[GameABTests.premiumPacks.Length];
		for(int i=0; i<premiumPurchaseIds.Length; ++i)
		{
			var pack = GameABTests.premiumPacks[i];
			string premiumWeekString = null;
			if(pack.numRounds == 1)
			{
				premiumWeekString = "1 Week";
			}
			else
			{
				premiumWeekString = pack.numRounds + " Weeks";
			}
			premiumPurchaseIds[i] = pack.purchaseId;
			premiumButtonLabels[i].text = premiumWeekString;
			premiumWeeks[i] = pack.numRounds;
			// Cleared until the store reports a price. A pack whose id never appears in the item
			// list keeps an empty label and a zero price.
			priceLabels[i].text = string.Empty;
			MonoSingleton<Purchases>.instance.SetPremiumPurchaseCount(pack.purchaseId, pack.numRounds);
		}

		// Matches each returned item to pack slots by id. The empty failure callback leaves the
		// price labels blank.
		purchaseRetriever = MonoSingleton<Purchases>.instance.GetAllPurchasableItems(items =>
			{
				for(int i=0; i<items.Length; ++i)
				{
					var item = items[i];
					for(int j=0; j<premiumPurchaseIds.Length; ++j)
					{
						if(premiumPurchaseIds[j] == item.Id)
						{
							priceLabels[j].text = PurchasableItemExtensions.GetPriceString(item);
							prices[j] = item.priceInLocalCurrency;
						}
					}
				}

				UpdateDiscountLabels();
			},
			() => 
			{ 
			});
	}

	void OnClickBuyPackage1()
	{
		BuyPremium(premiumPurchaseIds[0]);
	}

	void OnClickBuyPackage2()
	{
		BuyPremium(premiumPurchaseIds[1]);
	}

	void OnClickBuyPackage3()
	{
		BuyPremium(premiumPurchaseIds[2]);
	}

	void BuyPremium(string purchaseId)
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		bool containsItem = false;
		for (int i = 0; i < premiumPurchaseIds.Length; ++i)
		{
			if(item.Id == premiumPurchaseIds[i])
			{
				containsItem = true;
				break;
			}
		}

		if(containsItem && MonoSingleton<PopupSystem>.instance.Peek() == this)
		{
			// Keeps the object alive and active after the pop so the apply activity it owns is
			// still polled from Update. Finish later flags it for destruction.
			deactivateOnPushOut = false;
			destroyOnPopOut = false;
			MonoSingleton<PopupSystem>.instance.Pop();

			applyActivity = new Drasania.Net.PremiumJam.PurchaseApplyActivity(MonoSingleton<TurboNet>.instance.jamManager.premiumJam, Finish, Finish);
			applyActivity.Show();
		}
	}

	protected override void Update()
	{
		base.Update();

		// Once the grid's UIGrid component is disabled, a collider fitted to its widgets is added;
		// the null check keeps this to a single time.
		if (!scrollGrid.GetComponent<UIGrid>().enabled && scrollGrid.collider == null)
		{
			NGUITools.AddWidgetCollider(scrollGrid);
		}

		if (!MonoSingleton<PopupSystem>.instance.IsTransitioning())
		{
			// Destroyed here rather than in Finish, so destruction waits until the pop transition
			// is over.
			if (destroyMe)
			{
				GameObject.Destroy(gameObject);
			}

			purchaseRetriever.Poll();

			if(applyActivity != null)
			{
				applyActivity.Poll();
			}
		}
	}

	private void UpdateDiscountLabels()
	{
		try
		{
			float firstPrice = System.Convert.ToSingle(prices[0]);
			// Example: a 1-week first pack at 2.00 gives unitPrice 2.00. A 4-week pack at 6.00
			// then has fullPrice 8.00, so (6 - 8) / 8 * 100 = -25, shown as "-25%".
			float unitPrice = firstPrice / premiumWeeks[0];
			for(int i=1; i<premiumWeeks.Length; ++i)
			{
				float price = System.Convert.ToSingle(prices[i]);
				float fullPrice = unitPrice * premiumWeeks[i];
				float discountPercentage = ((price - fullPrice) / fullPrice) * 100.0f;
				// A zero first price or a zero first week count makes the result NaN or infinite.
				// Throwing sends control to the catch, which hides every discount badge.
				if(float.IsNaN(discountPercentage) || float.IsInfinity(discountPercentage))
				{
					throw new System.Exception("There's no such thing as free premium");
				}
				discountLabels[i].text = string.Empty + Mathf.RoundToInt(discountPercentage) + "%";
				discountLabels[i].transform.parent.gameObject.SetActive(true);
			}
		}
		catch (System.Exception e)
		{
			Debug.LogException(e);
			// Slot 0 has no discount badge, so, as in the try block, the loop starts at 1.
			for (int i = 1; i < premiumWeeks.Length; ++i)
			{
				discountLabels[i].transform.parent.gameObject.SetActive(false);
			}
		}
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		// Back pops, finishes and shows an exit ad, whereas a purchase pops through
		// OnPurchaseSuccessful with no ad.
		MonoSingleton<PopupSystem>.instance.Pop();
		Finish();
		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Premium");
	}

	void Finish()
	{
		applyActivity = null;
		destroyMe = true;
		if(onFinished != null)
		{
			onFinished();
		}
	}
}
