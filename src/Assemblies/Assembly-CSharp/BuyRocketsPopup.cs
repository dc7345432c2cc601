/*
 * Drives several popup prefabs that share this class: the rocket shop, a daily login reward
 * screen, and a set of gift and bike offers. Start wraps the small, medium and large rocket packs
 * in RocketButton entries and records each pack's rocket count with Purchases. It then overwrites
 * the price and count labels with fixed text. OnEnter subscribes to purchase success, and OnExit
 * and OnDestroy unsubscribe; a rocket purchase refreshes the rocket count text. Most click
 * handlers pass a number to RecvAndroidMessage.BuyBike and close the popup, while daily reward and
 * gift state lives in PlayerPrefs keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuyRocketsPopup : Popup
{
	/// <summary>
	/// Local-currency price per pack, indexed like rocketButtons. UpdateDiscountLabels reads it,
	/// and a first slot left at zero makes that calculation fail.
	/// </summary>
	private decimal[] prices;

	/// <summary>
	/// Slot 0 holds the small pack, 1 the medium pack and 2 the large pack. The OnClickBuyPackage
	/// handlers read these slots by fixed index.
	/// </summary>
	private RocketButton[] rocketButtons;

	public GameObject closes;

	/// <summary>
	/// Day number from 1 to 7, set by Initpopups. OnClickoneday picks its reward by this value; any
	/// other value grants nothing but still closes the popup.
	/// </summary>
	public int whatday;

	public UILabel tutorialcaption;

	[SerializeField]
	private UILabel title;

	[SerializeField]
	private UILabel title_1;

	[SerializeField]
	private UILabel desc;

	[SerializeField]
	private UILabel[] packageNumRockets;

	[SerializeField]
	private UILabel[] pricePackages;

	[SerializeField]
	private UILabel[] discounts;

	[SerializeField]
	private UILabel[] packageNumRockets_1;

	[SerializeField]
	private UILabel[] pricePackages_1;

	[SerializeField]
	private GameObject[] Packages;

	/// <summary>
	/// Polled by Update each frame when not null.
	/// </summary>
	private Purchases.ItemRetriever purchaseRetriever;

	private string openedFromMenu;

	private Dictionary<string, string> analyticsPayload;

	[SerializeField]
	private GameObject[] prices_Des3;

	[SerializeField]
	private UISprite[] buttonchanges;

	/// <summary>
	/// Both arrays are sized for exactly three packs. Start loops over rocketButtons.Length, so
	/// this size decides how many packs are built.
	/// </summary>
	public BuyRocketsPopup()
	{
		prices = new decimal[3];
		rocketButtons = new RocketButton[3];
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
		// Removing the listener again here keeps a destroyed popup from staying subscribed if
		// OnExit did not run first.
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}

	protected override void Start()
	{
		Debug.Log("_________________________________________________");
		base.Start();
		// The exact-length check guards the fixed indexes 0 to 2.
		if (pricePackages.Length == 3)
		{
			pricePackages[0].text = string.Empty;
			pricePackages[1].text = string.Empty;
			pricePackages[2].text = string.Empty;
		}
		for (int i = 0; i < rocketButtons.Length; i++)
		{
			GameABTests.RocketPack rocketPack;
			// Index 0 maps to the small pack, 1 to the medium pack, and any later index to the
			// large pack.
			switch (i)
			{
			case 0:
				rocketPack = GameABTests.rocketPackSmall;
				break;
			case 1:
				rocketPack = GameABTests.rocketPackMedium;
				break;
			default:
				rocketPack = GameABTests.rocketPackLarge;
				break;
			}
			// A button is only built when all three label arrays hold at least three entries.
			// Otherwise the slot stays null, and later reads of that slot assume it is filled.
			if (pricePackages.Length >= 3 && packageNumRockets.Length >= 3 && discounts.Length >= 3)
			{
				RocketButton rocketButton = new RocketButton(rocketPack, pricePackages[i], packageNumRockets[i], discounts[i]);
				// numRocketsLabel is packageNumRockets[i], so this text (for example "100
				// Rockets") is replaced below when that array has exactly three labels.
				rocketButton.numRocketsLabel.text = string.Empty + rocketButton.pack.numRockets + " Rockets";
				MonoSingleton<Purchases>.instance.SetRocketPurchaseCount(rocketButton.pack.purchaseId, rocketButton.pack.numRockets);
				rocketButton.priceLabel.text = "Buy now!";
				rocketButtons[i] = rocketButton;
			}
		}
		// This runs after the loop, so these fixed prices replace the "Buy now!" text on the same
		// labels, because priceLabel is pricePackages[i].
		if (pricePackages.Length == 3)
		{
			pricePackages[0].text = "1元";
			pricePackages[1].text = "10元";
			pricePackages[2].text = "19元";
		}
		if (packageNumRockets.Length == 3)
		{
			packageNumRockets[0].text = "无限火箭";
			packageNumRockets[1].text = "100个火箭";
			packageNumRockets[2].text = "999个火箭";
		}
		// When ShowTwoVersion is false, the extra price objects are shown and every button sprite
		// is switched to the sprite named "0".
		if (!RecvAndroidMessage.ShowTwoVersion)
		{
			for (int i = 0; i < prices_Des3.Length; i++)
			{
				prices_Des3[i].SetActive(true);
			}
			for (int i = 0; i < buttonchanges.Length; i++)
			{
				buttonchanges[i].spriteName = "0";
			}
		}
	}

	/// <summary>
	/// Prices per rocket are measured against the small pack. With prices[0] = 1 for 10 rockets
	/// (0.1 each) and a 100-rocket pack at 8, the full price is 10 and the saving (10 - 8) / 10 *
	/// 100 = 20 shows "Save 20%". Slot 0 never gets a discount label.
	/// </summary>
	private void UpdateDiscountLabels()
	{
		try
		{
			float num = Convert.ToSingle(prices[0]);
			float num2 = num / (float)rocketButtons[0].pack.numRockets;
			for (int i = 1; i < rocketButtons.Length; i++)
			{
				float num3 = Convert.ToSingle(prices[i]);
				float num4 = num2 * (float)rocketButtons[i].pack.numRockets;
				float num5 = (num4 - num3) / num4 * 100f;
				// A zero first price makes the full price zero, so the division yields NaN or
				// infinity. Throwing sends control to the catch, which hides the discount badges
				// of packs 1 and 2.
				if (float.IsNaN(num5) || float.IsInfinity(num5))
				{
					throw new Exception("There's no such thing as free rockets");
				}
				rocketButtons[i].discountLabel.text = "Save " + Mathf.RoundToInt(num5) + "%";
				rocketButtons[i].discountLabel.transform.parent.gameObject.SetActive(true);
			}
		}
		catch (Exception exception)
		{
			// The exception is logged only when free in-app purchases are off in the debug
			// settings.
			if (!DebugSettings.instance.freeInAppPurchases)
			{
				Debug.LogException(exception);
			}
			for (int j = 1; j < rocketButtons.Length; j++)
			{
				rocketButtons[j].discountLabel.transform.parent.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Stores the opening menu and the analytics payload, then refreshes the title and rocket count
	/// text. The refill flag is passed on to UpdateNumRockets.
	/// </summary>
	public void Init(bool showRefillDescription, string openedFromMenu, Dictionary<string, string> analyticsPayload = null)
	{
		this.openedFromMenu = openedFromMenu;
		this.analyticsPayload = analyticsPayload;
		UpdateNumRockets(showRefillDescription);
	}

	public void showbikeinit(string aa)
	{
		tutorialcaption.text = aa;
	}

	/// <summary>
	/// Buy handlers 1 to 3 map to rocketButtons slots 0 to 2 and hand that pack's purchase id to
	/// Purchases.
	/// </summary>
	private void OnClickBuyPackage1()
	{
		BuyRockets(rocketButtons[0].pack.purchaseId);
	}

	private void OnClickBuyPackage2()
	{
		BuyRockets(rocketButtons[1].pack.purchaseId);
	}

	private void OnClickBuyPackage3()
	{
		BuyRockets(rocketButtons[2].pack.purchaseId);
	}

	private void BuyRockets(string purchaseId)
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	/// <summary>
	/// Only rocket purchases refresh the text; other items and the background flag are not acted on
	/// here.
	/// </summary>
	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (PurchaseId.IsRockets(item.Id))
		{
			UpdateNumRockets(false);
		}
	}

	/// <summary>
	/// Zero gets a fixed message; any other count is embedded in the text, so 5 gives "你拥有5个火箭".
	/// </summary>
	private string BuildHumanReadableRocketString(long numberOfRockets)
	{
		if (numberOfRockets == 0)
		{
			return "你没有任何火箭";
		}
		return "你拥有" + numberOfRockets + "个火箭";
	}

	private void UpdateNumRockets(bool showRefillDescription)
	{
		title.text = "火箭";
		desc.text = BuildHumanReadableRocketString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets());
	}

	protected override void Update()
	{
		base.Update();
		if (purchaseRetriever != null)
		{
			purchaseRetriever.Poll();
		}
	}

	/// <summary>
	/// Static callback for a message popup. Only the action "是" creates and pushes the rocket shop,
	/// opened with the menu name "having_a_hard_time"; any other action does nothing.
	/// </summary>
	public static void DoYouWannaBuyRocketsPopupDelegate(MessagePopup popup, string action)
	{
		PopupSystem instance = MonoSingleton<PopupSystem>.instance;
		if (action == "是")
		{
			BuyRocketsPopup buyRocketsPopup = instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
			buyRocketsPopup.Init(false, "having_a_hard_time");
			instance.Push(buyRocketsPopup);
		}
	}

	private void OnClickBacks()
	{
		DoBacks();
	}

	private void OnClickBackss()
	{
		DoBackss();
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	/// <summary>
	/// Calls base.DoBack rather than the override, so the exit ad is shown once. On track "track3"
	/// it then pushes the "5Bikebuy" popup.
	/// </summary>
	private void DoBacks()
	{
		base.DoBack();
		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Rockets");
		if (RecvAndroidMessage.trackname == "track3")
		{
			PopupSystem instance = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup buyRocketsPopup = instance.CreatePopup<BuyRocketsPopup>("5Bikebuy");
			instance.Push(buyRocketsPopup);
		}
	}

	/// <summary>
	/// Closes the popup, shows the exit ad, then asks RecvAndroidMessage to exit.
	/// </summary>
	private void DoBackss()
	{
		base.DoBack();
		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Rockets");
		RecvAndroidMessage.ExitReq();
	}

	/// <summary>
	/// Every path through this override shows the exit ad. That includes the purchase handlers
	/// below, which call DoBack after BuyBike.
	/// </summary>
	protected override void DoBack()
	{
		base.DoBack();
		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Rockets");
	}

	/// <summary>
	/// Only the title and the three product labels are written; the price arguments are not read
	/// here. packageNumRockets_1 needs at least three entries.
	/// </summary>
	public void Initpopup(string titles, string oneProduct, string twoProduct, string threeProduct, string oneprice, string twoprice, string threeprice = null)
	{
		title_1.text = titles;
		Debug.Log("___________packageNumRockets＝" + packageNumRockets.Length);
		packageNumRockets_1[0].text = oneProduct;
		packageNumRockets_1[1].text = twoProduct;
		packageNumRockets_1[2].text = threeProduct;
	}

	/// <summary>
	/// Stores the day for OnClickoneday and activates the first N Packages, where N is the last
	/// claimed day saved in "everydaygetsuccess". For example, 3 turns on Packages[0] to
	/// Packages[2], and an N above Packages.Length throws.
	/// </summary>
	public void Initpopups(int aa)
	{
		Debug.Log("---------------length=" + Packages.Length + "_________________aa=" + aa);
		whatday = aa;
		for (int i = 0; i < PlayerPrefs.GetInt("everydaygetsuccess"); i++)
		{
			Packages[i].SetActive(true);
		}
	}

	public void close_login()
	{
		if (closes != null)
		{
			closes.SetActive(false);
		}
	}

	private void OnClickTel()
	{
		RecvAndroidMessage.Telpgone();
	}

	/// <summary>
	/// Each purchase handler below sends its own number to BuyBike and closes the popup;
	/// RecvAndroidMessage decides what the number means.
	/// </summary>
	private void OnClickTiLiNeed()
	{
		RecvAndroidMessage.BuyBike(8);
		DoBack();
	}

	private void OnClick5Bikebuy()
	{
		RecvAndroidMessage.bike5ifbuy = true;
		RecvAndroidMessage.BuyBike(4);
		DoBack();
	}

	/// <summary>
	/// Acts only when rocketstime reads exactly "00 : 00"; otherwise the click does nothing and the
	/// popup stays open. On success, the current track is restarted before closing.
	/// </summary>
	private void OnClick1RMBRockets()
	{
		if (RecvAndroidMessage.rocketstime == "00 : 00")
		{
			RecvAndroidMessage.BuyBike(9);
			RaceResults.RestartTrack();
			DoBack();
		}
	}

	private void OnClickBuyRockets_1RMB()
	{
		if (RecvAndroidMessage.rocketstime == "00 : 00")
		{
			RecvAndroidMessage.BuyBike(11);
			DoBack();
		}
	}

	private void OnClickBuyRockets_10RMB()
	{
		RecvAndroidMessage.BuyBike(10);
		DoBack();
	}

	private void OnClickBuyRockets_19RMB()
	{
		RecvAndroidMessage.BuyBike(11);
		DoBack();
	}

	/// <summary>
	/// Gift handlers act only while their PlayerPrefs success key is not 1.
	/// </summary>
	private void OnClick19RMBGIFT()
	{
		if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1)
		{
			RecvAndroidMessage.BuyBike(14);
			DoBack();
		}
	}

	private void OnClick29RMBGIFT()
	{
		if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1)
		{
			RecvAndroidMessage.BuyBike(15);
			DoBack();
		}
	}

	private void OnClick01RMBGIFT()
	{
		if (PlayerPrefs.GetInt("01RMBGIFTSuccess") != 1)
		{
			RecvAndroidMessage.BuyBike(16);
			DoBack();
		}
	}

	private void OnClick1RMBGIFT()
	{
		if (PlayerPrefs.GetInt("1RMBGIFTSuccess") != 1)
		{
			RecvAndroidMessage.BuyBike(17);
			DoBack();
		}
	}

	/// <summary>
	/// Each day branch runs only while "Todaygetsuccess" is not 1. It then sets that key and saves
	/// the day in "everydaygetsuccess", so a second click gives nothing while the key stays 1.
	/// </summary>
	private void OnClickoneday()
	{
		Debug.Log("EverydayLogin_________________" + PlayerPrefs.GetInt("EverydayLogin"));
		switch (whatday)
		{
		case 1:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				MonoSingleton<Purchases>.instance.AddRocket(19);
				// The expression keeps x + 20 when x is 0 or below and uses 20 otherwise: 5
				// becomes 20, and -3 becomes 17.
				PlayerPrefs.SetInt("TiLiNeed", ((PlayerPrefs.GetInt("TiLiNeed") + 20 <= 20) ? (PlayerPrefs.GetInt("TiLiNeed") + 20) : 20));
			}
			break;
		case 2:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				MonoSingleton<Purchases>.instance.AddRocket(199);
				PlayerPrefs.SetInt("TiLiNeed", ((PlayerPrefs.GetInt("TiLiNeed") + 20 <= 20) ? (PlayerPrefs.GetInt("TiLiNeed") + 20) : 20));
			}
			break;
		case 3:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				PlayerPrefs.SetInt("getsuccess_ProColour", 1);
				MonoSingleton<Purchases>.instance.AddRocket(50);
			}
			break;
		case 4:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				PlayerPrefs.SetInt("getsuccess_CarNumber", 1);
				PlayerPrefs.SetInt("TiLiNeed", ((PlayerPrefs.GetInt("TiLiNeed") + 20 <= 20) ? (PlayerPrefs.GetInt("TiLiNeed") + 20) : 20));
			}
			break;
		case 5:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				PlayerPrefs.SetInt("TiLiNeed", ((PlayerPrefs.GetInt("TiLiNeed") + 20 <= 20) ? (PlayerPrefs.GetInt("TiLiNeed") + 20) : 20));
				MonoSingleton<Purchases>.instance.AddRocket(299);
			}
			break;
		case 6:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				PlayerPrefs.SetInt("TiLiNeed", ((PlayerPrefs.GetInt("TiLiNeed") + 20 <= 20) ? (PlayerPrefs.GetInt("TiLiNeed") + 20) : 20));
				MonoSingleton<Purchases>.instance.AddRocket(50);
			}
			break;
		case 7:
			if (PlayerPrefs.GetInt("Todaygetsuccess") != 1)
			{
				PlayerPrefs.SetInt("Todaygetsuccess", 1);
				PlayerPrefs.SetInt("everydaygetsuccess", whatday);
				PlayerPrefs.SetInt("wuxiantili", 1);
				MonoSingleton<Purchases>.instance.AddRocket(599);
			}
			break;
		}
		// The popup closes before the follow-ups run. Because the branches above set
		// "Todaygetsuccess" to 1, this alert also shows right after a fresh claim unless
		// hiddengift101 is set.
		DoBack();
		if (PlayerPrefs.GetInt("Todaygetsuccess") == 1 && !RecvAndroidMessage.hiddengift101)
		{
			Alert.Show("您今天已领取奖励", Alert.Type.Ok, null);
		}
		// With twogiftshow set, each gift not yet bought is pushed, the 29 gift before the 19
		// gift.
		if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
		{
			PopupSystem instance = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup buyRocketsPopup = instance.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
			instance.Push(buyRocketsPopup);
		}
		if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
		{
			PopupSystem instance2 = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup buyRocketsPopup2 = instance2.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
			instance2.Push(buyRocketsPopup2);
		}
	}

	/// <summary>
	/// Binds one pack to the price, count and discount labels of its button slot.
	/// </summary>
	private class RocketButton
	{
		public GameABTests.RocketPack pack;

		public UILabel priceLabel;

		public UILabel numRocketsLabel;

		public UILabel discountLabel;

		public RocketButton(GameABTests.RocketPack pack, UILabel priceLabel, UILabel numRocketsLabel, UILabel discountLabel)
		{
			this.pack = new GameABTests.RocketPack(pack);
			this.priceLabel = priceLabel;
			this.numRocketsLabel = numRocketsLabel;
			this.discountLabel = discountLabel;
		}
	}
}
