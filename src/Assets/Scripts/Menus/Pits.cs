/*
 * Builds and runs the pits menu, a horizontal scroll grid holding eight bike entries followed by
 * achievement reward entries that can be equipped or bought. Start builds everything in order: it
 * loads a shared bike pose, creates the bike entries, links the reward entries into a chain,
 * writes price labels, and then starts a coroutine that attaches a 3D bike model to each entry.
 * Start then scrolls to a newly unlockable or pending item, or else restores the saved scroll
 * offset. OnEnter rebuilds the bike entries and subscribes to purchase events, and OnExit
 * unsubscribes. A successful bike purchase rebuilds the entries again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Achievements;
using UnityEngine;

public class Pits : Menu
{
	[Serializable]
	public class bikeStat
	{
		public int speed;

		public int acceleration;
	}

	/// <summary>
	/// Keyed by bike number 0 to 7, as filled by InitBikes. RecreatePitsBikeItems and FetchPrices
	/// index it directly by number, so the keys must stay contiguous from 0.
	/// </summary>
	private Dictionary<int, PitsBikeItem> pitsBikes = new Dictionary<int, PitsBikeItem>();

	[SerializeField]
	private UIScrollView bikeScrollView;

	[SerializeField]
	private UIGrid bikeGrid;

	[SerializeField]
	private GameObject scrollItemTemplate;

	[SerializeField]
	private EquipAchievementItem brireroItem;

	[SerializeField]
	private EquipAchievementItem goldenFrameItem;

	[SerializeField]
	private EquipAchievementItem rewardTemplate;

	[SerializeField]
	private PitsMessage pitsMessage;

	[SerializeField]
	private List<MenuButton> buttons;

	/// <summary>
	/// Indexed by bike number; a bike with no matching entry gets no stats shown.
	/// </summary>
	[SerializeField]
	private List<bikeStat> bikeStats;

	private List<EquipAchievementItem> equipItems = new List<EquipAchievementItem>();

	private BikePose bikePose;

	private Purchases.ItemRetriever purchaseRetriever;

	private bool started;

	/// <summary>
	/// Id queued by ScrollToItem or ScrollToNextUnlockable while started is false. Start consumes
	/// it once the grid is built.
	/// </summary>
	private string itemToShow;

	protected override void Start()
	{
		base.Start();
		PublicProfile me = PublicProfile.GetMe();
		// If the profile has bike class 4 but the "buybike#5" pref is not 1, the bike id and class
		// are reset from the "trackbikeclass" pref and saved.
		if (PlayerPrefs.GetInt("buybike#5") != 1 && me.bikeClass == 4)
		{
			me.playerSkin.bikeId = PlayerPrefs.GetInt("trackbikeclass");
			me.bikeClass = PlayerPrefs.GetInt("trackbikeclass");
			me.UpdateModificationDateAndSave();
		}
		AchievementSystem instance = MonoSingleton<AchievementSystem>.instance;
		// Step counter sent with the failure report so the report shows how far Start got. A pose
		// load failure adds 100 and showing a pending item adds 1000, so both cases stay visible
		// in the single number.
		int num = 0;
		int num2 = 4;
		try
		{
			scrollItemTemplate.SetActive(false);
			num++;
			string path = Paths.Combine(Paths.AppContentDataPath, "Menus", "PitsBikePose.data");
			bikePose = new BikePose();
			num++;
			try
			{
				bikePose.ReadFromFile(path);
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
				bikePose = new BikePose();
				// Start goes on with a default pose rather than aborting the menu.
				num += 100;
			}
			// Must come before InitBikes, since PopulateBike later copies this pose into every
			// bike.
			bikePose.CenterBikeAt(0f, 0f);
			InitBikes();
			num++;
			brireroItem.Init(instance.GetAchievement(brireroItem.id), null, false, null);
			goldenFrameItem.Init(instance.GetAchievement(goldenFrameItem.id), null, false, null);
			equipItems.Add(brireroItem);
			equipItems.Add(goldenFrameItem);
			int num3 = 0;
			try
			{
				EquipAchievementItem equipAchievementItem = null;
				EquipAchievementItem equipAchievementItem2 = null;
				List<Achievement> pvpRewardAchievements = GameAchievements.GetPvpRewardAchievements();
				foreach (Achievement item in pvpRewardAchievements)
				{
					EquipAchievementItem equipAchievementItem3 = GameObjectTools.Instantiate<EquipAchievementItem>(rewardTemplate.gameObject);
					string text = null;
					if (item.purchaseKey != null)
					{
						text = GameABTests.pvp.GetRewardPurchaseId(item.purchaseKey);
					}
					equipAchievementItem3.Init(item, text, true, item.title);
					equipAchievementItem3.name = string.Format("D-Reward{0:00}", num3);
					equipAchievementItem3.pits = this;
					// Links each reward entry to the one after it, in list order, through
					// nextItem.
					if (equipAchievementItem != null)
					{
						equipAchievementItem.nextItem = equipAchievementItem3;
					}
					equipAchievementItem = equipAchievementItem3;
					if (!string.IsNullOrEmpty(text))
					{
						// Only the first locked entry in the chain of purchasable rewards gets a
						// buy button: a previous purchasable entry must be missing or unlocked.
						// For example, with purchasable A unlocked and B and C locked, only B
						// shows the button.
						if (!equipAchievementItem3.isUnlocked && (equipAchievementItem2 == null || equipAchievementItem2.isUnlocked))
						{
							equipAchievementItem3.ShowPurchaseButton();
						}
						equipAchievementItem2 = equipAchievementItem3;
					}
					equipItems.Add(equipAchievementItem3);
					GameObjectTools.AddChild(bikeGrid.transform, equipAchievementItem3.transform);
					num3++;
				}
				// The template is hidden only after every clone exists, so it is not laid out as
				// an entry of its own.
				rewardTemplate.gameObject.SetActive(false);
			}
			catch (Exception exception2)
			{
				Debug.LogException(exception2);
			}
			// Runs after the reward entries are added, because it reads their purchaseId and
			// buyButton.
			FetchPrices();
			bikeGrid.Start();
			num++;
			// Models load over time on a coroutine, so the scroll logic below runs before any bike
			// has a model.
			StartCoroutine(PopulateBikeItems(true));
			num++;
			brireroItem.UpdateItem(null);
			num++;
			goldenFrameItem.UpdateItem(null);
			num++;
			UIPanel component = GetComponent<UIPanel>();
			num++;
			component.Refresh();
			num++;
			// Set before scrolling so that ScrollToItem moves the grid right away instead of
			// queuing the id again.
			started = true;
			if (itemToShow == null)
			{
				if (!ScrollToNextUnlockable())
				{
					float? pitsScroll = GamePrefs.pitsScroll;
					if (pitsScroll.HasValue)
					{
						Transform transform = bikeGrid.transform;
						Vector3 position = transform.position;
						// The saved value is a world-space x, matching what SavePitsScroll writes.
						// Restricting afterwards clamps it if the content width has changed.
						position.x = pitsScroll.Value;
						transform.position = position;
						num++;
						bikeScrollView.RestrictWithinBounds(true);
					}
				}
			}
			else
			{
				ScrollToItem(itemToShow);
				num += 1000;
			}
		}
		catch (Exception ex)
		{
			string achievementsAsString;
			try
			{
				achievementsAsString = instance.GetAchievementsAsString();
			}
			catch
			{
				achievementsAsString = "Bork!";
			}
			BugReportUtil.SendReport("PitsStart", "Attempting to catch the issue with only 1 bike showing.\nbrireroItem is " + ((brireroItem == null) ? string.Empty : "not ") + "null\nbikeGrid is " + ((bikeGrid == null) ? string.Empty : "not ") + "null\nbikePose is " + ((bikePose == null) ? string.Empty : "not ") + "null\nscrollItemTemplate is " + ((scrollItemTemplate == null) ? string.Empty : "not ") + "null\ngoldenFrameItem is " + ((goldenFrameItem == null) ? string.Empty : "not ") + "null\nTracer(v" + num2 + ") reached: " + num + "\nListing achievements:\n" + achievementsAsString, ex, null);
			BugReportUtil.ShowDefaultAlert();
		}
		// These popup checks run even when the setup above failed. Both popups can be pushed in
		// the same call.
		if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.cmsim && RecvAndroidMessage.twogiftshow)
		{
			PopupSystem instance2 = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup buyRocketsPopup = instance2.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
			instance2.Push(buyRocketsPopup);
		}
		if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
		{
			PopupSystem instance3 = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup buyRocketsPopup2 = instance3.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
			instance3.Push(buyRocketsPopup2);
		}
	}

	private void InitBikes()
	{
		for (int i = 0; i < 8; i++)
		{
			CreatePitsBikeItem(i);
		}
	}

	private void FetchPrices()
	{
		// Assumes InitBikes has already filled pitsBikes for each index below
		// PurchaseId.Bikes.Length. Ids without a case show "0".
		for (int i = 0; i < PurchaseId.Bikes.Length; i++)
		{
			string text = PurchaseId.Bikes[i];
			PitsBikeItem pitsBikeItem = pitsBikes[i];
			string text2 = "0";
			switch (text)
			{
			case "com.drasania.madskillsmotocross2.bike.n2":
				text2 = "6";
				break;
			case "com.drasania.madskillsmotocross2.bike.n3":
				text2 = "6";
				break;
			case "com.drasania.madskillsmotocross2.bike.n4":
				text2 = "8";
				break;
			case "com.drasania.madskillsmotocross2.bike.n5":
				text2 = "6";
				break;
			case "com.drasania.madskillsmotocross2.bike.n6":
				text2 = "10";
				break;
			case "com.drasania.madskillsmotocross2.bike.n7":
				text2 = "12";
				break;
			}
			pitsBikeItem.buyButtonLabel.text = Language.Get("buycar") + text2 + Language.Get("BUTTON_BUYNOWs");
		}
		foreach (EquipAchievementItem equipItem in equipItems)
		{
			if (equipItem.purchaseId == null || equipItem.buyButton == null)
			{
				continue;
			}
			// Takes the first UILabel under the buy button, including inactive ones.
			UILabel componentInChildren = equipItem.buyButton.GetComponentsInChildren<UILabel>(true)[0];
			string text3 = "0";
			switch (equipItem.purchaseId)
			{
			case "com.drasania.madskillsmotocross2.pvpreward.black_rims.a":
				text3 = "6";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.flames_helmet.a":
				text3 = "12";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.fly_evolution_skin.a":
				text3 = "19";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.flame_bike_skin.a":
				text3 = "4";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.captain_helmet.a":
				text3 = "14";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.fly_kinetic_glitch_skin.a":
				text3 = "6";
				break;
			case "com.drasania.madskillsmotocross2.pvpreward.turbozilla_bike_skin.a":
				text3 = "4";
				break;
			}
			if (componentInChildren != null)
			{
				componentInChildren.text = Language.Get("buycar") + text3 + Language.Get("BUTTON_BUYNOWs");
			}
		}
	}

	/// <summary>
	/// Walks the active grid children sorted by name, so "B-Bike" entries come before "D-Reward"
	/// entries. The choice goes in this order: a locked item right after one just marked as seen,
	/// then the last newly seen unlocked item, then the last locked item right after any unlocked
	/// one. Returns true only when it picked an item other than the last one viewed.
	/// </summary>
	private bool ScrollToNextUnlockable()
	{
		PitsItem pitsItem = null;
		PitsItem pitsItem2 = null;
		PitsItem pitsItem3 = null;
		bool flag = false;
		bool flag2 = false;
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < bikeGrid.transform.childCount; i++)
		{
			Transform transform = bikeGrid.transform.GetChild(i);
			if (transform.gameObject.activeInHierarchy)
			{
				list.Add(transform);
			}
		}
		list.Sort(UIGrid.SortByName);
		for (int j = 0; j < list.Count; j++)
		{
			PitsItem component = list[j].GetComponent<PitsItem>();
			if (component == null)
			{
				// Children without a PitsItem are skipped without updating the previous-item
				// flags.
				continue;
			}
			bool isUnlocked = component.isUnlocked;
			bool flag3 = false;
			if (isUnlocked)
			{
				if (!GamePrefs.DidSeeUnlockedPitsItem(component.id))
				{
					// Marked as seen here, so each unlocked item counts as new on one visit only.
					GamePrefs.SetUnlockedPitsItemSeen(component.id);
					pitsItem2 = component;
					flag3 = true;
				}
			}
			else
			{
				if (flag)
				{
					pitsItem = component;
				}
				if (flag2)
				{
					pitsItem3 = component;
				}
			}
			// The flags hold the state of the previous PitsItem for the next loop pass.
			flag2 = flag3;
			flag = isUnlocked;
		}
		PitsItem pitsItem4 = null;
		pitsItem4 = ((pitsItem3 != null) ? pitsItem3 : ((pitsItem2 != null) ? pitsItem2 : pitsItem));
		if (GamePrefs.isFirstTimeInPits)
		{
			// On the first visit the choice is overridden. It becomes the locked item after an
			// unlocked one, and only if bikes 1 and 2 are both unlocked. Otherwise nothing is
			// chosen.
			pitsItem4 = ((!pitsBikes[1].isUnlocked || !pitsBikes[2].isUnlocked) ? null : pitsItem);
			GamePrefs.isFirstTimeInPits = false;
		}
		bool result = false;
		if (pitsItem4 != null && pitsItem4.id != GamePrefs.lastViewedPitsItem)
		{
			GamePrefs.lastViewedPitsItem = pitsItem4.id;
			// If called before Start has finished, the id is left for Start to use.
			if (started)
			{
				ScrollToItem(pitsItem4);
			}
			else
			{
				itemToShow = pitsItem4.id;
			}
			result = true;
		}
		if (GamePrefs.isDirty)
		{
			GamePrefs.Save();
		}
		return result;
	}

	/// <summary>
	/// Finds the first grid child whose PitsItem id matches. An unknown id does nothing.
	/// </summary>
	public void ScrollToItem(string itemId)
	{
		if (!started)
		{
			itemToShow = itemId;
			return;
		}
		Transform transform = bikeGrid.transform;
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			PitsItem component = child.gameObject.GetComponent<PitsItem>();
			if (!(component == null) && component.id == itemId)
			{
				ScrollToItem(component);
				break;
			}
		}
	}

	private void ScrollToItem(PitsItem item)
	{
		Vector3 localPosition = item.gameObject.transform.localPosition;
		Vector3 localPosition2 = bikeGrid.transform.localPosition;
		// Moves the grid so the item sits at the scroll view's origin. For example, item x 480
		// with scroll view x 0 gives grid x -480, which RestrictWithinBounds then clamps to the
		// content edges.
		localPosition2.x = 0f - localPosition.x - bikeScrollView.transform.localPosition.x;
		bikeGrid.transform.localPosition = localPosition2;
		bikeScrollView.RestrictWithinBounds(true);
	}

	public void RefreshBikeItem(int bikeNumber)
	{
		PitsBikeItem bikeItem = pitsBikes[bikeNumber];
		SetupPitsBikeItem(bikeNumber, bikeItem);
		if (IsPurchaseAllowed(bikeNumber))
		{
			// Gives a purchasable bike the same shader as bike 0. This needs both models to exist
			// already.
			bikeItem.bike.bikeNode.spriteMaterial.shader = pitsBikes[0].bike.bikeNode.spriteMaterial.shader;
		}
	}

	private void PopulateBike(PitsBikeItem item)
	{
		bool flag = IsPurchaseAllowed(item.bikeNumber);
		bool num = item.isUnlocked;
		PlayerSkin playerSkin = PublicProfile.GetMe().playerSkin;
		// Starts from the player's part groups, plate text and colors, then applies each part
		// override that maps to a skin type.
		BikeSkin bikeSkin = new BikeSkin(item.bikeNumber, null, playerSkin.bikeSkin.partOverrideGroups, playerSkin.plateText ?? string.Empty);
		bikeSkin.CopyColorsFromSkin(playerSkin.bikeSkin);
		BikePart[] array = (BikePart[])Enum.GetValues(typeof(BikePart));
		foreach (BikePart bikePart in array)
		{
			int? id = playerSkin.GetOverride(bikePart);
			string skinTypeFromBikePart = BikeSkin.GetSkinTypeFromBikePart(bikePart);
			if (skinTypeFromBikePart != null && id.HasValue)
			{
				bikeSkin.ReplacePart(bikePart, id.Value, skinTypeFromBikePart, item.bikeNumber, 0);
			}
		}
		// True only for bike 3 or 5 while locked. Bikes 0 and 1 are excluded by the number test,
		// and 2, 4, 6 and 7 are purchasable.
		bool flag2 = item.bikeNumber >= 2 && !flag && !num;
		MenuBike menuBike = MenuBike.Create(bikeSkin, false, flag2, 60f);
		menuBike.SetPose(bikePose);
		menuBike.transform.localPosition = new Vector3(-64f, 96f, 0f);
		menuBike.animateWheelsByTransform = true;
		item.bike = menuBike;
		GameObjectTools.AddChild(item.bikePosition.transform, menuBike.transform);
		// Runs after every bike is built to release memory between model loads.
		Resources.UnloadUnusedAssets();
		GC.Collect();
	}

	/// <summary>
	/// With waitBeforeLoading false there is no yield, so StartCoroutine finishes all bikes before
	/// it returns. With true it waits 0.5 s and then builds one bike every 0.1 s.
	/// </summary>
	private IEnumerator PopulateBikeItems(bool waitBeforeLoading)
	{
		if (waitBeforeLoading)
		{
			yield return new WaitForSeconds(0.5f);
		}
		foreach (PitsBikeItem value in pitsBikes.Values)
		{
			PopulateBike(value);
			if (waitBeforeLoading)
			{
				yield return new WaitForSeconds(0.1f);
			}
		}
	}

	public override void OnEnter()
	{
		if (started)
		{
			// Skipped on the first entry, because Start has not built the entries yet.
			RecreatePitsBikeItems(true);
		}
		pitsMessage.SetupMessage();
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful, null, null, null);
	}

	private void RecreatePitsBikeItems(bool waitBeforeLoadingSkins)
	{
		int num = 0;
		int num2 = 2;
		try
		{
			GameAchievements.CheckShowBikeUnlocked();
			num++;
			if (pitsBikes.Any())
			{
				num++;
				for (int i = 0; i < pitsBikes.Count; i++)
				{
					// DestroyImmediate removes the old entries now, so the Reposition below does
					// not lay them out next to their replacements.
					UnityEngine.Object.DestroyImmediate(pitsBikes[i].gameObject);
				}
				num++;
				pitsBikes.Clear();
				num++;
				InitBikes();
				num++;
				// Must follow InitBikes, since prices are written onto the new entries.
				FetchPrices();
				num++;
				bikeGrid.Reposition();
				num++;
				StartCoroutine(PopulateBikeItems(waitBeforeLoadingSkins));
				num++;
			}
		}
		catch (Exception ex)
		{
			string achievementsAsString;
			try
			{
				achievementsAsString = MonoSingleton<AchievementSystem>.instance.GetAchievementsAsString();
			}
			catch
			{
				achievementsAsString = "Bork!";
			}
			BugReportUtil.SendReport("PitsOnEnter", "Attempting to catch the issue with only 1 bike showing.\npitsBikes is " + ((pitsBikes == null) ? string.Empty : "not ") + "null\nbikeGrid is " + ((bikeGrid == null) ? string.Empty : "not ") + "null\nTracer(v" + num2 + ") reached: " + num + "\nListing achievements:\n" + achievementsAsString, ex, null);
			BugReportUtil.ShowDefaultAlert();
		}
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
		SavePitsScroll();
	}

	/// <summary>
	/// Also saves on pause and quit, since OnExit may not run then.
	/// </summary>
	private void OnApplicationPause(bool pauseStatus)
	{
		SavePitsScroll();
	}

	private void OnApplicationQuit()
	{
		SavePitsScroll();
	}

	private void SavePitsScroll()
	{
		GamePrefs.pitsScroll = bikeGrid.transform.position.x;
		GamePrefs.Save();
	}

	private void OnDestroy()
	{
		// Touches Purchases only if an instance exists when this object is destroyed.
		if (MonoSingleton<Purchases>.hasInstance)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
		}
	}

	/// <summary>
	/// Shared by first creation and RefreshBikeItem. It sets the name, equipped marker, stats,
	/// achievement and buttons from the current profile. The "B-Bike00" naming is what the name
	/// sort in ScrollToNextUnlockable relies on.
	/// </summary>
	private void SetupPitsBikeItem(int bikeNumber, PitsBikeItem item)
	{
		int bikeId = PublicProfile.GetMe().playerSkin.bikeId;
		item.pits = this;
		item.bikeNumber = bikeNumber;
		item.name = string.Format("B-Bike{0:00}", bikeNumber);
		item.equipped.gameObject.SetActive(bikeNumber == bikeId);
		if (bikeStats.Count > bikeNumber)
		{
			item.SetupStats(bikeStats[bikeNumber].speed, bikeStats[bikeNumber].acceleration);
		}
		item.gameObject.SetActive(true);
		string text = "bike" + bikeNumber;
		item.SetAchievements(MonoSingleton<AchievementSystem>.instance.HasAchievement(text) ? MonoSingleton<AchievementSystem>.instance.GetAchievement(text) : null);
		SetBuyEquipButtons(item);
	}

	public void CreatePitsBikeItem(int bikeNumber)
	{
		PitsBikeItem pitsBikeItem = GameObjectTools.Instantiate<PitsBikeItem>(scrollItemTemplate);
		SetupPitsBikeItem(bikeNumber, pitsBikeItem);
		GameObjectTools.AddChild(bikeGrid.transform, pitsBikeItem.transform);
		pitsBikes[bikeNumber] = pitsBikeItem;
	}

	/// <summary>
	/// Only bikes 2, 4, 6 and 7 can be bought. The others can only be unlocked.
	/// </summary>
	private bool IsPurchaseAllowed(int bikeNumber)
	{
		if (bikeNumber == 2 || bikeNumber == 4 || bikeNumber == 6 || bikeNumber == 7)
		{
			return true;
		}
		return false;
	}

	private void SetBuyEquipButtons(PitsBikeItem item)
	{
		// For a bike that is not equipped: a locked purchasable bike shows a buy button, an
		// unlocked bike shows an equip button, and a locked non-purchasable bike shows a stop
		// sign. The equipped bike shows none of these.
		bool flag = IsPurchaseAllowed(item.bikeNumber);
		bool num = item.isUnlocked;
		int bikeId = PublicProfile.GetMe().playerSkin.bikeId;
		item.buyButton.gameObject.SetActive(item.bikeNumber != bikeId && !num && flag);
		item.equipButton.gameObject.SetActive(item.bikeNumber != bikeId && num);
		item.ShowStopSign(item.bikeNumber != bikeId && !num && !flag);
	}

	public void OnClickEquip(int bikeNumber)
	{
		// Buttons are reset from the profile's bike id, but the equipped marker follows the
		// clicked bikeNumber.
		foreach (PitsBikeItem value in pitsBikes.Values)
		{
			SetBuyEquipButtons(value);
			bool flag = value.bikeNumber == bikeNumber;
			value.equipped.gameObject.SetActive(flag);
			if (flag)
			{
				value.buyButton.gameObject.SetActive(false);
			}
		}
	}

	public void OnClickBuy(int bikeNumber)
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(PurchaseId.Bikes[bikeNumber]);
	}

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		int bikeNumber = PurchaseId.GetBikeNumber(item.Id);
		// Only purchases that map to a bike number above 0 rebuild the entries. They rebuild
		// without delay because the player is already in the menu.
		if (bikeNumber > 0)
		{
			RecreatePitsBikeItems(false);
			pitsMessage.SetupMessage();
		}
	}

	public void OnClickCustomize()
	{
		MonoSingleton<MenuSystem>.instance.Push("CustomizeCharacter");
	}

	public void RefreshBikeSkins()
	{
		PublicProfile me = PublicProfile.GetMe();
		PlayerSkin playerSkin = me.playerSkin;
		StartCoroutine(RefreshBikeSkinsCoroutine(playerSkin));
	}

	public void RefreshEquipedItemsStatus()
	{
		foreach (EquipAchievementItem equipItem in equipItems)
		{
			equipItem.UpdateItem(null);
		}
	}

	private IEnumerator RefreshBikeSkinsCoroutine(PlayerSkin playerSkin)
	{
		BikePart[] parts = (BikePart[])Enum.GetValues(typeof(BikePart));
		// Goes through the bikes in reverse order, skips those whose model is not built yet, and
		// waits 0.1 s between bikes. Unused assets are released once, after the last bike.
		foreach (PitsBikeItem pitsBikeItem in pitsBikes.Values.Reverse())
		{
			if (!(pitsBikeItem.bike == null))
			{
				BikeSkin bikeSkin = new BikeSkin(pitsBikeItem.bikeNumber, null, playerSkin.bikeSkin.partOverrideGroups, playerSkin.bikeSkin.numberPlateText);
				bikeSkin.CopyColorsFromSkin(playerSkin.bikeSkin);
				foreach (BikePart item in parts)
				{
					int? num = playerSkin.GetOverride(item);
					if (num.HasValue)
					{
						string skinTypeFromBikePart = BikeSkin.GetSkinTypeFromBikePart(item);
						if (skinTypeFromBikePart != null)
						{
							bikeSkin.ReplacePart(item, num.Value, skinTypeFromBikePart, pitsBikeItem.bikeNumber, -1);
						}
					}
				}
				pitsBikeItem.bike.skin = bikeSkin;
				pitsBikeItem.bike.ResetBikeNode();
				yield return new WaitForSeconds(0.1f);
			}
		}
		Resources.UnloadUnusedAssets();
	}

	protected override void DoBack()
	{
		OnClickBack();
	}

	protected override void OnClickBack()
	{
		base.OnClickBack();
		MonoSingleton<AdManager>.instance.ShowAd("Exit Shop", null);
	}

	protected override void Update()
	{
		base.Update();
		// Polled each frame only while a retriever is assigned.
		if (purchaseRetriever != null)
		{
			purchaseRetriever.Poll();
		}
	}
}
