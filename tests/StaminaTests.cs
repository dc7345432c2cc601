/*
 * Tests the PlayerPrefs-backed stamina kept under "TiLiNeed" (points), "wuxiantili" (unlimited
 * flag), "addvalue" (spent points waiting to refill) and "time_tili" (a timestamp). Helpers write
 * these keys, set private fields, fake MenuButton clicks carrying arguments and build a
 * TrackSelect. PlayerPrefs and the static SceneLoader.isLoading outlive a test, so Dispose clears
 * both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class StaminaTests : GameTest
{
	/// <summary>
	/// isLoading is static, so it is read and written with a null target.
	/// </summary>
	static readonly PropertyInfo sceneLoading = typeof(SceneLoader).GetProperty("isLoading");

	static void SetStamina(int points, int unlimited = 0, int spent = 0)
	{
		PlayerPrefs.SetInt("TiLiNeed", points);
		PlayerPrefs.SetInt("wuxiantili", unlimited);
		PlayerPrefs.SetInt("addvalue", spent);
	}

	static void SetField(object target, string field, object value)
	{
		target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
	}

	/// <summary>
	/// The arguments are added to the MenuButton before OnClick is sent, so the click handler sees
	/// them.
	/// </summary>
	static void Click(Component parent, string button, params string[] arguments)
	{
		var go = new GameObject(button);
		go.transform.parent = parent.transform;
		go.AddComponent<MenuButton>().arguments.AddRange(arguments);
		go.SendMessage("OnClick");
	}

	// A career track select as its prefab lays it out: items Item0..Item11 under TrackButtons, the first holding the track.
	static TrackSelect TrackSelectWith(TrackDescriptor track)
	{
		// Created inactive and activated only after trackButtons is set, so activation already
		// finds the injected button.
		var menu = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackSelect>(active: false);
		var items = new GameObject("TrackButtons");
		items.transform.parent = menu.transform;
		for (int i = 0; i < 12; i++) {
			var item = new GameObject("Item" + i);
			item.transform.parent = items.transform;
			item.AddComponent<MenuAnimation>();
		}
		var button = items.transform.Find("Item0").gameObject.AddComponent<TrackSelectTrackButton>();
		button.trackDesc = track;
		SetField(menu, "trackButtons", new List<TrackSelectTrackButton> { button });
		menu.gameObject.SetActive(true);
		return menu;
	}

	// What a click on the first track leaves: stamina, stamina waiting to refill, the race started (track, scene load).
	static (int, int, string, bool) ClickTrack(TrackSelect menu)
	{
		// Cleared first so a click that starts no race reads as "" and false.
		RecvAndroidMessage.trackname = "";
		sceneLoading.SetValue(null, false);
		Click(menu, "Track", "0");
		return (PlayerPrefs.GetInt("TiLiNeed"), PlayerPrefs.GetInt("addvalue"), RecvAndroidMessage.trackname, SceneLoader.isLoading);
	}

	public override void Dispose()
	{
		sceneLoading.SetValue(null, false);
		foreach (string key in new[] { "TiLiNeed", "wuxiantili", "addvalue", "time_tili" })
			PlayerPrefs.DeleteKey(key);
		base.Dispose();
	}

	[Fact]
	public void ARaceStartCostsOneStaminaUnlessUnlimitedAndWithNoneAsksForThePurchasePopup()
	{
		GameMode.chosenMode = GameSystem.GameMode.Career;
		TrackDescriptor track = Divisions.instance.divisions[0].tracks[0];
		var menu = TrackSelectWith(track);

		SetStamina(2);
		// Two points leave 1, and the spent point waits to refill.
		Assert.Equal((1, 1, track.filename, true), ClickTrack(menu));
		SetStamina(1, unlimited: 1);
		// Unlimited leaves points at 1 and nothing waiting to refill.
		Assert.Equal((1, 0, track.filename, true), ClickTrack(menu));
		SetStamina(2);
		var lockedBonus = new TrackDescriptor(track) { bonusTrack = true, status = TrackDescriptor.Status.Locked };
		// A locked bonus track spends nothing and starts no race.
		Assert.Equal((2, 0, "", false), ClickTrack(TrackSelectWith(lockedBonus)));

		SetStamina(0);
		var log = new List<string>();
		Action<string, string, LogType> record = (message, stack, type) => log.Add(message);
		Debug.logged += record;
		// With zero points nothing starts; the expected log shows it tried to load the TiLiNeed
		// popup.
		Assert.Equal((0, 0, "", false), ClickTrack(menu));
		Debug.logged -= record;
		Assert.Contains("Failed to load: TiLiNeed", log);
	}

	[Fact]
	public void SpentStaminaComesBackOverTimeButNeverAboveTwenty()
	{
		SetStamina(5, spent: 2);
		// 5 points with 2 spent and a timestamp 4 minutes old, in the format written here.
		PlayerPrefs.SetString("time_tili", DateTime.Now.AddMinutes(-4).ToString("yyyy-MM-dd HH:mm:ss"));
		new GameObject("RecvAndroidMessage").AddComponent<RecvAndroidMessage>();
		var shown = new GameObject("Tili").AddComponent<Tili>();
		shown.lable_tili = new GameObject("Label").AddComponent<UILabel>();

		FrameLoop.RunFrame();
		// One frame refills one point: 6 points, 1 still spent.
		Assert.Equal((6, 1), (PlayerPrefs.GetInt("TiLiNeed"), PlayerPrefs.GetInt("addvalue")));
		FrameLoop.RunFrame();
		// A second frame adds nothing, and the label shows the new value.
		Assert.Equal(6, PlayerPrefs.GetInt("TiLiNeed"));
		Assert.Equal("6", shown.lable_tili.text);

		// 19 points with an hour-old timestamp would refill past 20, so the result is capped at 20
		// with nothing left waiting.
		PlayerPrefs.SetInt("TiLiNeed", 19);
		PlayerPrefs.SetString("time_tili", DateTime.Now.AddMinutes(-60).ToString("yyyy-MM-dd HH:mm:ss"));
		FrameLoop.RunFrame();
		Assert.Equal((20, 0), (PlayerPrefs.GetInt("TiLiNeed"), PlayerPrefs.GetInt("addvalue")));
	}

	[Fact]
	public void BuyingStaminaGrantsNothingUntilTheBillingSdkReportsThePayment()
	{
		SetStamina(0);
		var sdk = new GameObject("RecvAndroidMessage").AddComponent<RecvAndroidMessage>();
		var popup = new GameObject("TiLiNeed").AddComponent<BuyRocketsPopup>();
		foreach (string field in new[] { "pricePackages", "packageNumRockets", "discounts" })
			SetField(popup, field, new UILabel[0]);
		MonoSingleton<PopupSystem>.instance.Push(popup);
		FrameLoop.RunFrame();

		// The click alone changes neither points nor the unlimited flag, and the popup must be
		// destroyed within RunUntil's limit of 200.
		Click(popup, "TiLiNeed");
		Assert.Equal((0, 0), (PlayerPrefs.GetInt("TiLiNeed"), PlayerPrefs.GetInt("wuxiantili")));
		Assert.True(RunUntil(() => popup == null, 200));

		// Only the SDK callback with "4" sets the unlimited flag.
		sdk.gameObject.SendMessage("OnCallback", "4");
		Assert.Equal(1, PlayerPrefs.GetInt("wuxiantili"));
	}

	[Fact]
	public void EachDailyLoginRewardIsClaimedOncePerDay()
	{
		SetStamina(0);
		// Cleared first so an earlier claim cannot block today's.
		PlayerPrefs.DeleteKey("Todaygetsuccess");
		var popup = new GameObject("EverydayLogin").AddComponent<BuyRocketsPopup>();
		foreach (string field in new[] { "pricePackages", "packageNumRockets", "discounts" })
			SetField(popup, field, new UILabel[0]);
		popup.whatday = 5;
		long rockets = MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();

		// The second click the same day adds nothing; the total is one claim of 299 rockets and 20
		// points.
		Click(popup, "oneday");
		Click(popup, "oneday");
		Assert.Equal(rockets + 299, MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets());
		Assert.Equal(20, PlayerPrefs.GetInt("TiLiNeed"));
		PlayerPrefs.DeleteKey("Todaygetsuccess");
	}
}
