/*
 * Keeps the player's in-app purchase state: bought and free counts of rockets and time extenders,
 * owned bikes, customize items and a bought-anything flag, saved to one file and merged with a
 * synchronized copy. Init sets the save path, hooks the billing events, starts billing, loads the
 * file and registers with the Synchronizer. A completed purchase runs OnPurchaseComplete,
 * DoPurchaseComplete, AddPurchase, Save and then the listeners. The counters live in fields and
 * reach the dictionary only through AsDictionary, which Save calls. The per-id count tables must
 * be filled before a purchase completes, or that purchase grants nothing of that kind.
 */
using Achievements;
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using Unibill;
using Unibill.Impl;
using UnityEngine;

/// <summary>
/// Acts as a singleton that is kept across scene loads, and as a Synchronizable whose state is
/// exported by AsDictionary and combined by Merge.
/// </summary>
public class Purchases : MonoSingleton<Purchases>, Synchronizable
{
	/// <summary>
	/// Init sets Initializing, and OnUnibillerReady then moves it to Ready or CriticalError; a
	/// throw during setup also gives CriticalError. RestorePurchases and ItemRetriever.Poll branch
	/// on this value.
	/// </summary>
	public enum PurchaseStatus {
		Initializing,
		Ready,
		CriticalError
	}
	
	/// <summary>
	/// The store property yields only Apple, Google, Amazon or None.
	/// </summary>
	public enum Store {
		Apple,
		Google,
		Amazon,
		None, Gift, NotSpecified
	}
	
	public static Purchases instence;
	
	/// <summary>
	/// Holds the bought-anything flag, the Bikes and Customize Items sub-dictionaries and, after
	/// AsDictionary, the counter keys. It stays null until LoadPurchases runs.
	/// </summary>
	internal MutableDictionary dictionary;
	
	/// <summary>
	/// Counters never shrink here except through Merge; the available amount is bought plus free
	/// minus used.
	/// </summary>
	private long rocketsUsed;
	
	private long rocketsObtainedPurchase;
	
	private long rocketsObtainedFree;
	
	private long timeExtendersUsed;
	
	private long timeExtendersObtainedPurchase;
	
	private long timeExtendersObtainedFree;

	/// <summary>
	/// Equals rocketsUsed as of the last load, successful save or merge that raised it, so a caller
	/// can tell how many were used since.
	/// </summary>
	private long previousRocketsUsed;

	private long previousTimeExtendersUsed;
	
	/// <summary>
	/// When it equals the item an event reports, the event counts as foreground: FinishPurchase
	/// clears it, pops the popup and reports background as false.
	/// </summary>
	private PurchasableItem currentItemToPurchase;

	/// <summary>
	/// Non-null only while a restore is in flight; during that time DoPurchaseComplete grants items
	/// without saving or notifying.
	/// </summary>
	private Action<bool> onRestorePurchases;
	
	/// <summary>
	/// Maps a purchase id to the amount that id grants; AddPurchase reads it when the purchase
	/// completes.
	/// </summary>
	private Dictionary<string, int> rocketPurchaseCounts = new Dictionary<string, int>();
	
	private Dictionary<string, int> timeExtenderPurchaseCounts = new Dictionary<string, int>();

	private Dictionary<string, int> premiumPurchaseCounts = new Dictionary<string, int>();

	public Action<string> purchaseStartedListener;
	
	/// <summary>
	/// Listener chains built by AddListeners; the bool argument is the background flag from
	/// FinishPurchase.
	/// </summary>
	private Action<PurchasableItem, PurchaseReceipt, bool> purchaseCompletedListener;
	
	private Action<PurchasableItem, bool> purchaseDeferredListener;
	
	private Action<PurchasableItem, bool> purchaseCancelledListener;
	
	private Action<PurchasableItem, bool> purchaseFailedListener;

	/// <summary>
	/// Invoked after each successful write in Save.
	/// </summary>
	public Action purchaseSaveListener;

	/// <summary>
	/// While true, deferred events neither finish the purchase nor notify listeners.
	/// </summary>
	public bool isDeferredPurchasesBlocking;
	
	/// <summary>
	/// Key names inside the save file; LoadPurchases and Merge read by them, so renaming one stops
	/// older saves from loading that value.
	/// </summary>
	private static readonly string BikesKey = "Bikes";
	
	private static readonly string BoughtRocketsKey = "Bought Rockets";
	
	private static readonly string FreeRocketsKey = "Free Rockets";
	
	private static readonly string UsedRocketsKey = "Used Rockets";
	
	private static readonly string BoughtTimeExtendersKey = "Bought TimeExtenders";
	
	private static readonly string FreeTimeExtendersKey = "Free TimeExtenders";
	
	private static readonly string UsedTimeExtendersKey = "Used TimeExtenders";

	private static readonly string BoughtAnythingKey = "Bought Anything";

	private static readonly string CustomizeItemsKey = "Customize Items";

	/// <summary>
	/// Added to the current challenge's timeAdded each time UseTimeExtender succeeds.
	/// </summary>
	public static readonly float TimeExtenderAmount = 60;

	/// <summary>
	/// Set together by SetSaveFilePath; Init sets them only when still null, so a path set before
	/// Init is kept.
	/// </summary>
	private static string saveDirectoryPath;
	
	private static string saveFilePath;

	public PurchaseStatus purchaseStatus { get; private set; }

	public bool isDirty { get; private set; }

	/// <summary>
	/// Maps the biller's current platform to Store, with any other platform giving None; it reads
	/// Unibiller.biller, so billing must have been created.
	/// </summary>
	public Store store { 
		get {
			switch (Unibiller.biller.InventoryDatabase.CurrentPlatform)
			{
			case BillingPlatform.GooglePlay:
				return Store.Google;
			case BillingPlatform.AppleAppStore:
				return Store.Apple;
			case BillingPlatform.AmazonAppstore:
				return Store.Amazon;
			default:
				return Store.None;
			}
		} 
	}

	/// <summary>
	/// Used in user-facing messages; None falls to the generic "App Store".
	/// </summary>
	public string storeName {
		get {
			switch(store) {
			case Store.Apple:
				return "Apple App Store";
			case Store.Google:
				return "Google Play Store";
			case Store.Amazon:
				return "Amazon App Store";
			default: 
				return "App Store";
			}
		}
	}

	private bool isRestoringPurchases {
		get {
			return onRestorePurchases != null;
		}
	}
	
	protected override void Init()
	{
		// Keeps this object alive across scene loads.
		DontDestroyOnLoad(gameObject);
		if (saveFilePath == null)
		{
			if (DebugSettings.instance.useRawUserFiles)
			{
				SetSaveFilePath(Path.Combine(Path.Combine(Paths.DocumentsPath, "Progress"), "purchases.json"));
			}
			else
			{
				SetSaveFilePath(Path.Combine(Path.Combine(Paths.DocumentsPath, "Progress"), "purchases.msm2"));
			}
		}
		purchaseStatus = Purchases.PurchaseStatus.Initializing;
		// The fake billing service must be chosen before Initialise creates the biller.
		if (DebugSettings.instance.freeInAppPurchases)
		{
			BillerFactory.useFakeBillingService = true;
		}
		try
		{
			// Handlers are attached before Initialise is called, so events raised from that call
			// already reach them.
			Unibiller.onBillerReady += OnUnibillerReady;
			Unibiller.onPurchaseComplete += OnPurchaseComplete;
			Unibiller.onPurchaseDeferred += OnPurchaseDeferred;
			Unibiller.onPurchaseCancelled += OnPurchaseCancelled;
			Unibiller.onPurchaseFailed += OnPurchaseFailed;
			Unibiller.onTransactionsRestored += OnTransactionsRestored;
			Unibiller.Initialise(null);
		}
		catch (Exception exception)
		{
			// A billing failure does not stop the rest of Init: local purchases still load and the
			// object still registers for sync.
			Debug.LogException(exception);
			purchaseStatus = PurchaseStatus.CriticalError;
		}
		isDirty = false;
		// Loading runs before registration, so the Synchronizer first sees the saved data rather
		// than an empty dictionary.
		LoadPurchases();
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);

		GameABTests.SetPurchaseCounts();
	}

	public void Startup() {
		
	}
	
	private void OnUnibillerReady(UnibillState state)
	{
		Debug.Log("Unibiller ready: " + state + ".");
		// SUCCESS_WITH_ERRORS is also treated as Ready; any other state is CriticalError.
		if (state == UnibillState.SUCCESS)
		{
			purchaseStatus = Purchases.PurchaseStatus.Ready;
		}
		else if (state == UnibillState.SUCCESS_WITH_ERRORS)
		{
			purchaseStatus = Purchases.PurchaseStatus.Ready;
		}
		else
		{
			purchaseStatus = Purchases.PurchaseStatus.CriticalError;
		}
	}
	
	public void SetRocketPurchaseCount(string purchaseId, int numRockets)
	{
		// Overwrites any earlier count for the same id.
		rocketPurchaseCounts[purchaseId] = numRockets;
	}
	
	public bool TryGetRocketPurchaseCount(string purchaseId, out int numRockets)
	{
		// For an unknown id this returns false and sets numRockets to 0.
		return rocketPurchaseCounts.TryGetValue(purchaseId, out numRockets);
	}
	
	public void SetTimeExtenderPurchaseCount(string purchaseId, int numTimeExtenders)
	{
		timeExtenderPurchaseCounts[purchaseId] = numTimeExtenders;
	}
	
	public bool TryGetTimeExtenderPurchaseCount(string purchaseId, out int numTimeExtenders)
	{
		return timeExtenderPurchaseCounts.TryGetValue(purchaseId, out numTimeExtenders);
	}

	public void SetPremiumPurchaseCount(string purchaseId, int numRounds) {
		premiumPurchaseCounts[purchaseId] = numRounds;
	}

	public bool TryGetPremiumPurchaseCount(string purchaseId, out int numRounds) {
		return premiumPurchaseCounts.TryGetValue(purchaseId, out numRounds);
	}

	/// <summary>
	/// Returns a retriever that does nothing by itself; the caller must call Poll until billing
	/// leaves Initializing.
	/// </summary>
	public ItemRetriever GetAllPurchasableItems(Action<PurchasableItem[]> onSuccess, Action onFailure) {
		return new ItemRetriever {
			onSuccess = onSuccess,
			onFailure = onFailure
		};
	}
	
	public PurchasableItem GetPurchasableItem(string id)
	{
		return Unibiller.GetPurchasableItemById(id);
	}
	
	/// <summary>
	/// Null arguments are skipped. Adding the same delegate twice makes it run twice, and each
	/// RemoveListeners call removes one occurrence.
	/// </summary>
	public void AddListeners(Action<PurchasableItem, PurchaseReceipt, bool> onSuccess, Action<PurchasableItem, bool> onDeferred = null, Action<PurchasableItem, bool> onCancel = null, Action<PurchasableItem, bool> onFailure = null)
	{
		if (onSuccess != null)
		{
			purchaseCompletedListener = (Action<PurchasableItem, PurchaseReceipt, bool>)Delegate.Combine(purchaseCompletedListener, onSuccess);
		}
		if (onDeferred != null)
		{
			purchaseDeferredListener = (Action<PurchasableItem, bool>)Delegate.Combine(purchaseDeferredListener, onDeferred);
		}
		if (onCancel != null)
		{
			purchaseCancelledListener = (Action<PurchasableItem, bool>)Delegate.Combine(purchaseCancelledListener, onCancel);
		}
		if (onFailure != null)
		{
			purchaseFailedListener = (Action<PurchasableItem, bool>)Delegate.Combine(purchaseFailedListener, onFailure);
		}
	}
	
	public void RemoveListeners(Action<PurchasableItem, PurchaseReceipt, bool> onSuccess, Action<PurchasableItem, bool> onDeferred = null, Action<PurchasableItem, bool> onCancel = null, Action<PurchasableItem, bool> onFailure = null)
	{
		if (onSuccess != null)
		{
			purchaseCompletedListener = (Action<PurchasableItem, PurchaseReceipt, bool>)Delegate.Remove(purchaseCompletedListener, onSuccess);
		}
		if (onDeferred != null)
		{
			purchaseDeferredListener = (Action<PurchasableItem, bool>)Delegate.Remove(purchaseDeferredListener, onDeferred);
		}
		if (onCancel != null)
		{
			purchaseCancelledListener = (Action<PurchasableItem, bool>)Delegate.Remove(purchaseCancelledListener, onCancel);
		}
		if (onFailure != null)
		{
			purchaseFailedListener = (Action<PurchasableItem, bool>)Delegate.Remove(purchaseFailedListener, onFailure);
		}
	}
	
	public void InitiatePurchase(string purchasableId)
	{
		Debug.Log("Initiate purchase: " + purchasableId);
		// Results come back asynchronously through the OnPurchase handlers.
		Unibiller.biller.purchase(purchasableId);
	}
	
	public void RestorePurchases(Action<bool> onRestore)
	{
		Debug.Log("Restoring purchases.");
		// In the two error branches onRestore is called at once with false; otherwise it is stored
		// and called later from OnTransactionsRestored, so it must not be null.
		if (purchaseStatus == PurchaseStatus.Initializing)
		{
			Alert.Show("You need an Internet connection to access the store. Please make sure you have a connection and try again.", Alert.Type.Ok, null);
			onRestore(false);
		}
		else if (purchaseStatus == PurchaseStatus.CriticalError)
		{
			string items = ArrayUtil.ToString(Unibiller.Errors);
			Alert.ShowError("We couldn't contact the store. Please verify that you're logged in to the " + storeName + " on your device.", items, Alert.Type.Ok, null);
			onRestore(false);
		}
		else
		{
			ActivityPopup.Show("Restoring Purchases...");
			onRestorePurchases = onRestore;
			Unibiller.restoreTransactions();
		}
	}
	
	private void OnTransactionsRestored(bool success)
	{
		// Pops the activity popup shown by RestorePurchases.
		MonoSingleton<PopupSystem>.instance.Pop();
		if (success)
		{
			// Restored items were granted without saving, so one save here covers them all.
			Save();
			GameAchievements.CheckShowBikeUnlocked();
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
		}
		else
		{
			string items = ArrayUtil.ToString(Unibiller.Errors);
			Alert.ShowError("Your purchases couldn't be restored. Please try again.", "Errors: " + items, Alert.Type.Ok, null);
		}
		// The field is cleared before the callback runs, so isRestoringPurchases is false inside
		// it and the callback may start another restore.
		Action<bool> action = onRestorePurchases;
		onRestorePurchases = null;
		action(success);
	}
	
	public PurchaseReceipt GetLastReceipt(PurchasableItem item)
	{
		string receipt = item.receipt;
		bool freeInAppPurchases = DebugSettings.instance.freeInAppPurchases;
		// With free purchases a dummy receipt is returned even when the item has no receipt.
		if (freeInAppPurchases)
		{
			return PurchaseReceipt.CreateDummyReceipt();
		}
		if (receipt == null)
		{
			return null;
		}
		PurchaseReceipt result = new PurchaseReceipt(store, receipt);
		return result;
	}

	private void OnPurchaseComplete(PurchasableItem item) {
		// In deferred-test mode a completed purchase is handled as deferred and the item is not
		// granted.
		if (DebugSettings.instance.testDeferredPurchases) {
			OnPurchaseDeferred(item);
		} else {
			DoPurchaseComplete(item);
		}
	}
	
	private void DoPurchaseComplete(PurchasableItem item)
	{
		// The grant happens even during a restore; the save, sound and listeners are left to the
		// end of the restore.
		AddPurchase(item);
		if (!isRestoringPurchases)
		{
			Save();
			GameAchievements.CheckShowBikeUnlocked();
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
			PurchaseReceipt receipt = GetLastReceipt(item);
			// The buy sound plays only for the purchase the player started in the foreground.
			if (item == currentItemToPurchase)
			{
				MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
			}
			// FinishPurchase must run before notifying, since it decides the background flag and
			// pops the popup.
			bool background = FinishPurchase(item);
			NotifyListeners(purchaseCompletedListener, item, receipt, background);
		}
	}
	
	private void OnPurchaseDeferred(PurchasableItem item)
	{
		Debug.Log("Purchase deferred for " + item.Id);
		if (!isDeferredPurchasesBlocking)
		{
			// A deferred purchase ends the foreground flow but grants nothing.
			bool background = FinishPurchase(item);
			NotifyListeners(purchaseDeferredListener, item, background);
		}
	}
	
	private void OnPurchaseCancelled(PurchasableItem item)
	{
		Debug.Log("Purchase cancelled for " + item.Id);
		bool background = FinishPurchase(item);
		NotifyListeners(purchaseCancelledListener, item, background);
	}
	
	private void OnPurchaseFailed(PurchasableItem item)
	{
		Debug.Log("Purchase failed for " + item.Id);
		bool background = FinishPurchase(item);
		// The alert is shown only for a foreground purchase; background failures reach listeners
		// silently.
		if (!background)
		{
			ShowPurchaseFailedAlert();
		}
		NotifyListeners(purchaseFailedListener, item, background);
	}
	
	private void ShowPurchaseFailedAlert()
	{
		string purchaseErrors = GetPurchaseErrors();
		// Store error details, when there are any, are shown in place of the generic message.
		if (string.IsNullOrEmpty(purchaseErrors))
		{
			Alert.Show(GetPurchaseFailedMessage());
		}
		else
		{
			Alert.ShowError("The purchase failed.", purchaseErrors);
		}
	}
	
	private string GetPurchaseFailedMessage()
	{
		return "The purchase failed. Please verify that In-App Purchases are enabled and that you're logged in to the " + storeName + " on your device.";
	}
	
	public string GetPurchaseErrors()
	{
		UnibillError[] errors = Unibiller.Errors;
		// Returns null rather than an empty string when there are no errors, so
		// ShowPurchaseFailedAlert can fall back.
		if (errors == null || errors.Length == 0)
		{
			return null;
		}
		return ArrayUtil.ToString(errors);
	}
	
	private bool FinishPurchase(PurchasableItem item)
	{
		// Example: with item A pending, an event for A pops the popup, clears the field and
		// returns false; an event for B returns true and leaves A pending.
		if (currentItemToPurchase == item)
		{
			currentItemToPurchase = null;
			MonoSingleton<PopupSystem>.instance.Pop();
			return false;
		}
		return true;
	}
	
	private void NotifyListeners(Action<PurchasableItem, PurchaseReceipt, bool> callback, PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (callback != null)
		{
			callback(item, receipt, background);
		}
	}
	
	private void NotifyListeners(Action<PurchasableItem, bool> callback, PurchasableItem item, bool background)
	{
		if (callback != null)
		{
			callback(item, background);
		}
	}
	
	private void AddPurchase(PurchasableItem item)
	{
		// One id may match several tables below, and each match grants its part; this method never
		// saves, so its caller must.
		dictionary[BoughtAnythingKey] = true;
		if (rocketPurchaseCounts.ContainsKey(item.Id))
		{
			int num = rocketPurchaseCounts[item.Id];
			AddPurchaseRockets(num);
		}
		if (timeExtenderPurchaseCounts.ContainsKey(item.Id))
		{
			int num2 = timeExtenderPurchaseCounts[item.Id];
			AddPurchaseTimeExtenders(num2);
		}
		for (int i = 0; i < PurchaseId.Bikes.Length; i++)
		{
			// An id matches either the normal or the cut-price bike id at the same index, and both
			// give bike i; BikesCut50 needs at least as many entries as Bikes.
			if (item.Id == PurchaseId.Bikes[i] || item.Id == PurchaseId.BikesCut50[i])
			{
				PurchaseBike(i);
			}
		}
		if (premiumPurchaseCounts.ContainsKey(item.Id)) {
			int purchaseCount = premiumPurchaseCounts[item.Id];
			PurchaseReceipt receipt = MonoSingleton<Purchases>.instance.GetLastReceipt(item);
			TurboNet net = MonoSingleton<TurboNet>.instance;
			// Premium rounds are recorded only through an authenticated connection; otherwise the
			// purchase is logged as an error and nothing is stored here.
			if (net.IsAuthenticated()) {
				net.jamManager.premiumJam.SavePurchase(purchaseCount, receipt);
			} else {
				Debug.LogError("User bought premium weeks but is not logged in.");
			}
		}
		string customizeItemKey = PurchaseId.GetCustomizeItemKey(item.Id);
		if (customizeItemKey != null)
		{
			PurchaseCustomizeItem(customizeItemKey);
		}
		// This bundle id also grants the two customize items found by the two ids below.
		if (item.Id == "com.drasania.madskillsmotocross2.custom.colors_numbers")
		{
			string customizeItemKey2 = PurchaseId.GetCustomizeItemKey("com.drasania.madskillsmotocross2.custom.procolors");
			string customizeItemKey3 = PurchaseId.GetCustomizeItemKey("com.drasania.madskillsmotocross2.custom.bikenumbers");
			PurchaseCustomizeItem(customizeItemKey2);
			PurchaseCustomizeItem(customizeItemKey3);
		}
		if (PurchaseId.IsPvpRewardPurchaseId(item.Id))
		{
			AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
			string pvpRewardPurchaseKey = PurchaseId.GetPvpRewardPurchaseKey(item.Id);
			Achievement achievementByPurchaseKey = achievementSystem.GetAchievementByPurchaseKey(pvpRewardPurchaseKey);
			achievementByPurchaseKey.Unlock(DisplayMode.None);
			GameAchievements.SetRewardShown(achievementByPurchaseKey);
			achievementSystem.Save();
		}
	}
	
	public void AddFreeRockets(int numberOfRockets, string reason)
	{
		// Unlike the purchased path, free rockets are saved immediately.
		rocketsObtainedFree += numberOfRockets;
		isDirty = true;
		Save();
	}
	public void AddRocket(int numberOfRockets)
	{
		rocketsObtainedFree += numberOfRockets;
		isDirty = true;
		Save();
	}
	
	internal void AddPurchaseRockets(int numberOfRockets)
	{
		rocketsObtainedPurchase += numberOfRockets;
		// Buying rockets also turns on the rockets setting in Config; the caller saves.
		Config.instance.enableRockets = true;
		isDirty = true;
	}
	
	public long GetNumberOfAvailableRockets()
	{
		// Example: 10 bought plus 3 free minus 5 used gives 8.
		return rocketsObtainedPurchase + rocketsObtainedFree - rocketsUsed;
	}
	
	public long GetNumberOfUsedRockets()
	{
		return rocketsUsed;
	}
	
	public long GetNumberOfFreeRockets()
	{
		return rocketsObtainedFree;
	}
	
	public long GetNumberOfBoughtRockets()
	{
		return rocketsObtainedPurchase;
	}

	public long GetPreviousNumberOfUsedRockets()
	{
		return previousRocketsUsed;
	}
	
	public bool UseRocket()
	{
		// A use is counted only when at least one is available; the caller saves later, for
		// example through SaveIfDirty.
		bool flag = GetNumberOfAvailableRockets() > 0;
		if (flag)
		{
			rocketsUsed++;
			isDirty = true;
		}
		return flag;
	}
	
	public void AddFreeTimeExtenders(int numberOfTimeExtenders, string reason)
	{
		// Marks dirty without saving, unlike AddFreeRockets.
		timeExtendersObtainedFree += numberOfTimeExtenders;
		isDirty = true;
	}
	
	internal void AddPurchaseTimeExtenders(int numberOfTimeExtenders)
	{
		timeExtendersObtainedPurchase += numberOfTimeExtenders;
		isDirty = true;
	}
	
	public long GetNumberOfAvailableTimeExtenders()
	{
		return timeExtendersObtainedPurchase + timeExtendersObtainedFree - timeExtendersUsed;
	}
	
	public long GetNumberOfUsedTimeExtenders()
	{
		return timeExtendersUsed;
	}
	
	public long GetNumberOfFreeTimeExtenders()
	{
		return timeExtendersObtainedFree;
	}
	
	public long GetNumberOfBoughtTimeExtenders()
	{
		return timeExtendersObtainedPurchase;
	}

	public long GetPreviousNumberOfUsedTimeExtenders()
	{
		return previousTimeExtendersUsed;
	}
	
	public bool UseTimeExtender()
	{
		bool flag = GetNumberOfAvailableTimeExtenders() > 0L;
		if (flag)
		{
			timeExtendersUsed++;
			// The extender is used up even when no challenge is running; time is added only when
			// there is one.
			if (MonoSingleton<ChallengeController>.instance.currentChallenge != null)
			{
				MonoSingleton<ChallengeController>.instance.currentChallenge.timeAdded += TimeExtenderAmount;
			}
			isDirty = true;
		}
		return flag;
	}
	
	public void PurchaseBike(int bikeNumber)
	{
		// Needs LoadPurchases to have run, which makes sure the Bikes sub-dictionary exists; the
		// key is the bike number as text.
		MutableDictionary obj = (MutableDictionary)dictionary[BikesKey];
		obj[bikeNumber.ToString()] = true;
		// The matching achievement is "bike" followed by the number, unlocked with no display if
		// it exists.
		Achievements.Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + bikeNumber);
		if (achievement != null) {
			achievement.Unlock(DisplayMode.None);
			GameAchievements.SetRewardShown(achievement);
		}
	}
	
	public void PurchaseCustomizeItem(string key)
	{
		MutableDictionary obj = (MutableDictionary)dictionary[CustomizeItemsKey];
		obj[key] = true;
	}
	
	public bool IsBikePurchased(int bikeNumber)
	{
		// The key matches the one PurchaseBike writes, for example 3 becomes "3"; a missing entry
		// reads as false.
		return dictionary[BikesKey][string.Empty + bikeNumber].WithDefault<bool>(false);
	}
	
	public bool IsCustomizeItemPurchased(string key)
	{
		MutableDictionary obj = (MutableDictionary)dictionary[CustomizeItemsKey];
		return obj[key].WithDefault<bool>(false);
	}
	
	public bool HasBoughtAnything()
	{
		return dictionary[BoughtAnythingKey].WithDefault<bool>(false);
	}
	
	public void LoadPurchases()
	{
		string text = GetSaveFilePath();
		// A missing file or a failed read leaves the counters at their current values and falls
		// through to a fresh dictionary below.
		if (File.Exists(text))
		{
			try
			{
				// The raw-files debug flag picks plain JSON or the encrypted format, matching what
				// Save writes.
				if (DebugSettings.instance.useRawUserFiles)
				{
					dictionary = new MutableDictionary(text);
				}
				else
				{
					dictionary = new MutableDictionary(ZipUtil.LoadJSONEncrypted(text));
				}
				rocketsObtainedPurchase = (long)dictionary[BoughtRocketsKey];
				rocketsObtainedFree = (long)dictionary[FreeRocketsKey];
				rocketsUsed = (long)dictionary[UsedRocketsKey];
				// Loading resets the baselines, so nothing counts as used since the last save.
				previousRocketsUsed = rocketsUsed;
				timeExtendersObtainedPurchase = (long)dictionary[BoughtTimeExtendersKey];
				timeExtendersObtainedFree = (long)dictionary[FreeTimeExtendersKey];
				timeExtendersUsed = (long)dictionary[UsedTimeExtendersKey];
				previousTimeExtendersUsed = timeExtendersUsed;
			}
			catch (Exception e)
			{
				BugReportUtil.SendReport("LoadPurchases", "Exception while loading purchases.", e);
				Debug.LogException(e);
			}
		}
		if (dictionary == null)
		{
			dictionary = new MutableDictionary();
		}
		// Sub-dictionaries are created here so PurchaseBike, PurchaseCustomizeItem and Merge can
		// cast and read them without checking.
		if (!dictionary.HasKey(BikesKey))
		{
			dictionary[BikesKey] = new MutableDictionary();
		}
		if (!dictionary.HasKey(CustomizeItemsKey))
		{
			dictionary[CustomizeItemsKey] = new MutableDictionary();
		}
		// If an older-format key was moved, the file is rewritten straight away in the current
		// format.
		if (BackwardsCompabilityMoveAvailableRocket())
		{
			Save();
		}
	}

	internal bool BackwardsCompabilityMoveAvailableRocket() {
		// Older saves kept one "Available Rockets" total; it is added to the free count and
		// removed from the dictionary, and true tells the caller to save.
		string availableRocketsKey = "Available Rockets";
		if (dictionary.HasKey(availableRocketsKey))
		{
			rocketsObtainedFree += (long)dictionary[availableRocketsKey];
			dictionary.hashtable.Remove(availableRocketsKey);
			return true;
		};
		return false;
	}
	
	public string GetSaveDirectoryPath()
	{
		return saveDirectoryPath;
	}
	
	public string GetSaveFilePath()
	{
		return saveFilePath;
	}
	
	internal static void SetSaveFilePath(string path)
	{
		saveFilePath = path;
		// The directory is kept so Save can create it before writing.
		saveDirectoryPath = Path.GetDirectoryName(path);
	}

	public void SaveIfDirty() {
		if (isDirty) {
			Save();
		}
	}
	
	public string identifier 
	{
		get { return "Purchases"; }
	}

	/// <summary>
	/// The previous counters and isDirty are reset only after a successful write; after an
	/// exception they keep their values, so a later SaveIfDirty tries again.
	/// </summary>
	public void Save()
	{
		try
		{
			Directory.CreateDirectory(GetSaveDirectoryPath());
			string text = GetSaveFilePath();
			if (DebugSettings.instance.useRawUserFiles)
			{
				// The format follows the same debug flag that LoadPurchases checks.
				new MutableDictionary(AsDictionary()).SaveToFile(text);
			}
			else
			{
				ZipUtil.SaveJSONEncrypted(AsDictionary(), text);
			}
			if (purchaseSaveListener != null) {
				purchaseSaveListener();
			}
			previousRocketsUsed = rocketsUsed;
			previousTimeExtendersUsed = timeExtendersUsed;
			isDirty = false;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			BugReportUtil.SendReport("SavePurchases", "Exception while saving purchases.", e);
		}
	}

	public bool isPublic {
		get {
			return false;
		}
	}

	public void FromDictionary(Dictionary<string, object> dict)
	{
	}

	public bool Merge(Dictionary<string, object> dictionayToMerge)
	{
		// The result is true when the local copy holds something the incoming one lacks, meaning
		// the other side needs updating.
		bool result = false;
		MutableDictionary dictionayToMerge2 = new MutableDictionary(dictionayToMerge);
		long val = dictionayToMerge.GetValue(BoughtRocketsKey, 0L);
		long val2 = dictionayToMerge.GetValue(FreeRocketsKey, 0L);
		long val3 = dictionayToMerge.GetValue(UsedRocketsKey, 0L);
		// Each counter takes the larger value. Example: local used 5 and remote 7 makes local 7;
		// local 9 and remote 7 keeps 9 and sets the result. Missing remote keys read as 0.
		if (rocketsObtainedPurchase < val)
		{
			rocketsObtainedPurchase = val;
		}
		else if (rocketsObtainedPurchase > val)
		{
			result = true;
		}
		if (rocketsObtainedFree < val2)
		{
			rocketsObtainedFree = val2;
		}
		else if (rocketsObtainedFree > val2)
		{
			result = true;
		}
		if (rocketsUsed < val3)
		{
			rocketsUsed = val3;
			// When the used count is raised from remote, the baseline moves with it so those uses
			// do not count as new.
			previousRocketsUsed = rocketsUsed;
		}
		else if (rocketsUsed > val3)
		{
			result = true;
		}
		long val4 = dictionayToMerge.GetValue(BoughtTimeExtendersKey, 0L);
		long val5 = dictionayToMerge.GetValue(FreeTimeExtendersKey, 0L);
		long val6 = dictionayToMerge.GetValue(UsedTimeExtendersKey, 0L);
		if (timeExtendersObtainedPurchase < val4)
		{
			timeExtendersObtainedPurchase = val4;
		}
		else if (timeExtendersObtainedPurchase > val4)
		{
			result = true;
		}
		if (timeExtendersObtainedFree < val5)
		{
			timeExtendersObtainedFree = val5;
		}
		else if (timeExtendersObtainedFree > val5)
		{
			result = true;
		}
		if (timeExtendersUsed < val6)
		{
			timeExtendersUsed = val6;
			previousTimeExtendersUsed = timeExtendersUsed;
		}
		else if (timeExtendersUsed > val6)
		{
			result = true;
		}
		bool d = dictionary[BoughtAnythingKey].WithDefault<bool>(false);
		bool d2 = dictionayToMerge2[BoughtAnythingKey].WithDefault<bool>(false);
		// The bought-anything flag is combined as a logical OR.
		if (!d && d2)
		{
			dictionary[BoughtAnythingKey] = true;
		}
		else if (d && !d2)
		{
			result = true;
		}
		Dictionary<string, object> localBikes = dictionary.hashtable.GetRequiredValue<Dictionary<string, object>>(BikesKey);
		Dictionary<string, object> localCustomizeItems = dictionary.hashtable.GetRequiredValue<Dictionary<string, object>>(CustomizeItemsKey);
		Dictionary<string, object> value = dictionayToMerge.GetValue(BikesKey, (Dictionary<string, object>)null);
		Dictionary<string, object> value2 = dictionayToMerge.GetValue(CustomizeItemsKey, (Dictionary<string, object>)null);
		// Once the result is already true, the local-change scan is skipped and only the server
		// values are merged in.
		result |= MergeBoolDictionary(localBikes, value, !result);
		result |= MergeBoolDictionary(localCustomizeItems, value2, !result);
		return result;
	}

	/// <summary>
	/// True wins for each key: server entries are copied in unless the local entry is already true.
	/// The result is true when the server map is null or, while checking, any local key is missing
	/// from it or differs. Example: local {1:true, 2:false} and server {2:true, 3:false} gives
	/// true, and local becomes {1:true, 2:true, 3:false}.
	/// </summary>
	private static bool MergeBoolDictionary(Dictionary<string, object> local, Dictionary<string, object> server, bool checkLocalUpdates)
	{
		bool result = false;
		if (server == null)
		{
			// With no server map there is nothing to copy, and the local data is reported as
			// newer.
			return true;
		}
		if (checkLocalUpdates)
		{
			foreach (KeyValuePair<string, object> current in local)
			{
				object obj = null;
				if (server.TryGetValue(current.Key, out obj))
				{
					if ((bool)obj == (bool)current.Value)
					{
						continue;
					}
				}
				result = true;
				break;
			}
		}
		foreach (KeyValuePair<string, object> current2 in server)
		{
			object obj = null;
			if (local.TryGetValue(current2.Key, out obj) && (bool)obj)
			{
				continue;
			}
			local[current2.Key] = current2.Value;
		}
		return result;
	}

	/// <summary>
	/// Copies the field counters into the dictionary before returning it, so any export must go
	/// through here to include current counts.
	/// </summary>
	public Dictionary<string, object> AsDictionary()
	{
		dictionary[BoughtRocketsKey] = rocketsObtainedPurchase;
		dictionary[FreeRocketsKey] = rocketsObtainedFree;
		dictionary[UsedRocketsKey] = rocketsUsed;
		dictionary[BoughtTimeExtendersKey] = timeExtendersObtainedPurchase;
		dictionary[FreeTimeExtendersKey] = timeExtendersObtainedFree;
		dictionary[UsedTimeExtendersKey] = timeExtendersUsed;
		return dictionary.hashtable;
	}
	
	public void Wipe()
	{
	}
	public void DebugCompletePurchase(PurchasableItem item)
	{
		// Skips the deferred-test routing in OnPurchaseComplete and grants the item directly.
		DoPurchaseComplete(item);
	}

	/// <summary>
	/// A single-use query: Poll does nothing while billing is Initializing, then calls one callback
	/// and clears both, so later polls return at once.
	/// </summary>
	public class ItemRetriever {
		internal Action<PurchasableItem[]> onSuccess;
		internal Action onFailure;

		public void Poll() {
			if (onSuccess == null && onFailure == null) {
				return;
			}
			PurchaseStatus status = MonoSingleton<Purchases>.instance.purchaseStatus;
			// The branch that fires calls its callback directly without checking it for null.
			if (status == PurchaseStatus.Ready) {
				PurchasableItem[] items = Unibiller.AllPurchasableItems;
				onSuccess(items);
				onSuccess = null;
				onFailure = null;
			} else if (status == PurchaseStatus.CriticalError) {
				onFailure();
				onSuccess = null;
				onFailure = null;
			}
		}
	}
}
