/*
 * Sells time extenders, shown to the player as minutes, in three packs. Start wraps the small,
 * medium and large pvp packs in TimeExtenderButton entries and records their counts with
 * Purchases. It also starts a retrieval of all purchasable items, which Update polls each frame.
 * When the items arrive, OnItemsRetrieved copies each matching store price into its label and into
 * the prices array, then UpdateDiscountLabels computes savings against the small pack. Init and
 * successful time purchases set the title and the remaining-minutes text.
 */
using System;
using System.Text;
using UnityEngine;

public class BuyTimePopup : Popup
{
	[NonSerialized]
	public int timeBought;

	private decimal[] prices;

	private TimeExtenderButton[] timeExtenderButtons;

	[SerializeField]
	private UILabel[] packageNumTimeExtenders;

	[SerializeField]
	private UILabel[] pricePackages;

	[SerializeField]
	private UILabel[] discounts;

	[SerializeField]
	private UILabel title;

	[SerializeField]
	private UILabel desc;

	private Purchases.ItemRetriever purchaseRetriever;

	private string openedFromMenu;

	/// <summary>
	/// Shared no-op failure callback, created on the first Start and reused by later popups.
	/// </summary>
	private static Action doNothingCallback;

	public BuyTimePopup()
	{
		prices = new decimal[3];
		timeExtenderButtons = new TimeExtenderButton[3];
	}

	protected override void Start()
	{
		base.Start();
		// Unlike the rocket popup, there is no length check here, so the three label arrays must
		// each hold at least three entries.
		pricePackages[0].text = string.Empty;
		pricePackages[1].text = string.Empty;
		pricePackages[2].text = string.Empty;
		for (int i = 0; i < timeExtenderButtons.Length; i++)
		{
			GameABTests.TimeExtenderPack timeExtenderPack;
			switch (i)
			{
			case 0:
				timeExtenderPack = GameABTests.pvp.timeExtenderPackSmall;
				break;
			case 1:
				timeExtenderPack = GameABTests.pvp.timeExtenderPackMedium;
				break;
			default:
				timeExtenderPack = GameABTests.pvp.timeExtenderPackLarge;
				break;
			}
			TimeExtenderButton timeExtenderButton = new TimeExtenderButton(timeExtenderPack, pricePackages[i], packageNumTimeExtenders[i], discounts[i]);
			// A 30-minute pack reads "30 Minutes". The price label shows "Buy now!" until store
			// prices arrive.
			timeExtenderButton.numTimeExtendersLabel.text = string.Empty + timeExtenderButton.pack.numTimeExtenders + " Minutes";
			MonoSingleton<Purchases>.instance.SetTimeExtenderPurchaseCount(timeExtenderButton.pack.purchaseId, timeExtenderButton.pack.numTimeExtenders);
			timeExtenderButton.priceLabel.text = "Buy now!";
			timeExtenderButtons[i] = timeExtenderButton;
		}
		BuyTimePopup buyTimePopup = this;
		Purchases instance = MonoSingleton<Purchases>.instance;
		Action<PurchasableItem[]> onRetrieved = new Action<PurchasableItem[]>(OnItemsRetrieved);
		if (doNothingCallback == null)
		{
			doNothingCallback = DoNothing;
		}
		// A retrieval failure does nothing, leaving the "Buy now!" text and the prefab's discount
		// badges as they are.
		buyTimePopup.purchaseRetriever = instance.GetAllPurchasableItems(onRetrieved, doNothingCallback);
	}

	public override void OnEnter()
	{
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}

	private void OnDestroy()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}

	/// <summary>
	/// Savings are relative to the small pack's price per minute. If 10 minutes cost 1 and 60
	/// minutes cost 5, the full price is 6, and (6 - 5) / 6 * 100 rounds to "Save 17%". A first
	/// price of zero gives NaN or infinity, which throws into the catch and hides the badges of
	/// packs 1 and 2.
	/// </summary>
	private void UpdateDiscountLabels()
	{
		try
		{
			float num = Convert.ToSingle(prices[0]);
			float num2 = num / (float)timeExtenderButtons[0].pack.numTimeExtenders;
			for (int i = 1; i < timeExtenderButtons.Length; i++)
			{
				float num3 = Convert.ToSingle(prices[i]);
				float num4 = num2 * (float)timeExtenderButtons[i].pack.numTimeExtenders;
				float num5 = (num4 - num3) / num4 * 100f;
				if (float.IsNaN(num5) || float.IsInfinity(num5))
				{
					throw new Exception("There's no such thing as free time");
				}
				timeExtenderButtons[i].discountLabel.text = "Save " + Mathf.RoundToInt(num5) + "%";
				timeExtenderButtons[i].discountLabel.transform.parent.gameObject.SetActive(true);
			}
		}
		catch (Exception exception)
		{
			if (!DebugSettings.instance.freeInAppPurchases)
			{
				Debug.LogException(exception);
			}
			for (int j = 1; j < timeExtenderButtons.Length; j++)
			{
				timeExtenderButtons[j].discountLabel.transform.parent.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Sets the title and text, with non-empty pvp titles replacing the defaults.
	/// UpdateNumTimeExtenders then applies the same rules again.
	/// </summary>
	public void Init(bool showRefillDescription, string openedFromMenu)
	{
		this.openedFromMenu = openedFromMenu;
		if (!showRefillDescription)
		{
			title.text = "Get More Time";
		}
		else
		{
			title.text = "You're Out of Time";
		}
		desc.text = BuildHumanReadableTimeExtenderString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());
		if (showRefillDescription)
		{
			if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupRefillTitle))
			{
				title.text = GameABTests.pvp.timeExtenderPopupRefillTitle;
			}
		}
		else if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupTitle))
		{
			title.text = GameABTests.pvp.timeExtenderPopupTitle;
		}
		UpdateNumTimeExtenders(showRefillDescription);
	}

	private void OnClickBuyPackage1()
	{
		BuyTimeExtenders(timeExtenderButtons[0].pack.purchaseId);
	}

	private void OnClickBuyPackage2()
	{
		BuyTimeExtenders(timeExtenderButtons[1].pack.purchaseId);
	}

	private void OnClickBuyPackage3()
	{
		BuyTimeExtenders(timeExtenderButtons[2].pack.purchaseId);
	}

	private void BuyTimeExtenders(string purchaseId)
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	/// <summary>
	/// Refreshes with the refill flag false, so after a purchase the title switches to the "Get
	/// More Time" form or the pvp override.
	/// </summary>
	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (PurchaseId.IsTimeExtender(item.Id))
		{
			UpdateNumTimeExtenders(false);
		}
	}

	/// <summary>
	/// Zero gets a prompt to buy more. Above one, a plural "s" is added, so 1 gives "1 minute" and
	/// 3 gives "3 minutes".
	/// </summary>
	private string BuildHumanReadableTimeExtenderString(long numberOfTimeExtenders)
	{
		if (numberOfTimeExtenders == 0)
		{
			return "You don't have any more minutes. Buy more to keep racing!";
		}
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("You currently have {0} minute", numberOfTimeExtenders);
		if (numberOfTimeExtenders > 1)
		{
			stringBuilder.Append("s");
		}
		return stringBuilder.ToString();
	}

	private void UpdateNumTimeExtenders(bool showRefillDescription)
	{
		if (showRefillDescription)
		{
			title.text = "You're Out of Time";
		}
		else
		{
			title.text = "Get More Time";
		}
		desc.text = BuildHumanReadableTimeExtenderString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());
		if (showRefillDescription)
		{
			if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupRefillTitle))
			{
				title.text = GameABTests.pvp.timeExtenderPopupRefillTitle;
			}
		}
		else if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupTitle))
		{
			title.text = GameABTests.pvp.timeExtenderPopupTitle;
		}
	}

	protected override void Update()
	{
		base.Update();
		// There is no null check here: Start assigns the retriever, and Unity runs Start before
		// the first Update.
		purchaseRetriever.Poll();
	}

	/// <summary>
	/// Each retrieved item is compared with all three pack ids. Packs with no matching item keep
	/// price 0, and their label keeps "Buy now!".
	/// </summary>
	private void OnItemsRetrieved(PurchasableItem[] items)
	{
		for (int i = 0; i < items.Length; i++)
		{
			PurchasableItem purchasableItem = items[i];
			for (int j = 0; j < timeExtenderButtons.Length; j++)
			{
				TimeExtenderButton timeExtenderButton = timeExtenderButtons[j];
				if (timeExtenderButton.pack.purchaseId == purchasableItem.Id)
				{
					string priceString = purchasableItem.GetPriceString();
					timeExtenderButton.priceLabel.text = priceString;
					prices[j] = purchasableItem.priceInLocalCurrency;
				}
			}
		}
		// Discounts are computed once per retrieval, after every price has been copied.
		UpdateDiscountLabels();
	}

	private static void DoNothing()
	{
	}

	/// <summary>
	/// Binds one time pack to the price, count and discount labels of its slot.
	/// </summary>
	private class TimeExtenderButton
	{
		public GameABTests.TimeExtenderPack pack;

		public UILabel priceLabel;

		public UILabel numTimeExtendersLabel;

		public UILabel discountLabel;

		public TimeExtenderButton(GameABTests.TimeExtenderPack pack, UILabel priceLabel, UILabel numTimeExtendersLabel, UILabel discountLabel)
		{
			this.pack = new GameABTests.TimeExtenderPack(pack);
			this.priceLabel = priceLabel;
			this.numTimeExtendersLabel = numTimeExtendersLabel;
			this.discountLabel = discountLabel;
		}
	}
}
