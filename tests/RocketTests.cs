/*
 * Tests rocket and time-extender accounting in Purchases by building scene objects by hand,
 * writing private fields through reflection, and faking clicks and store purchases. A click is a
 * MenuButton child named after the button that receives OnClick, and a store payment is reported
 * through Unibiller.TestOnly_MarkPurchased. MonoSingleton instances and Config.instance outlive
 * each step, so counts carry from one assertion to the next within a test.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RocketTests : PurchasesTest
{
	/// <summary>
	/// Parents a new UILabel under the given component's object, so the label sits in that object's
	/// hierarchy under the given name.
	/// </summary>
	static UILabel Label(Component parent, string name)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go.AddComponent<UILabel>();
	}

	static void SetField(object target, string field, object value)
	{
		// Only non-public instance fields declared on the runtime type are found; a misspelt name
		// makes GetField return null and SetValue then throws.
		target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
	}

	static void Click(Component parent, string button)
	{
		var go = new GameObject(button);
		go.transform.parent = parent.transform;
		// The button's name is the only thing that tells one fake click from another.
		go.AddComponent<MenuButton>();
		go.SendMessage("OnClick");
	}

	[Fact]
	public void RocketsAreCountedKeptAcrossAReloadAndABoughtPackAddsItsRockets()
	{
		// Config.instance is shared, so the flag is saved here and put back at the end.
		bool rocketsWereEnabled = Config.instance.enableRockets;
		var purchases = MonoSingleton<Purchases>.instance;
		// Two rockets allow exactly two uses; the third UseRocket returns false with none left.
		purchases.AddRocket(2);
		Assert.True(purchases.UseRocket() && purchases.UseRocket());
		Assert.False(purchases.UseRocket());
		// Saving before Reload() is what lets 2 free, 2 used and 0 available reach the reloaded
		// instance.
		purchases.SaveIfDirty();

		purchases = Reload();
		Assert.Equal((2L, 2L, 0L), (purchases.GetNumberOfFreeRockets(), purchases.GetNumberOfUsedRockets(), purchases.GetNumberOfAvailableRockets()));

		// Turned off so the later assertion proves the completed purchase turned it back on.
		Config.instance.enableRockets = false;
		var pack = GameABTests.rocketPackSmall;
		// Registers how many rockets this pack id grants; the test expects 10 for the small pack.
		purchases.SetRocketPurchaseCount(pack.purchaseId, pack.numRockets);
		purchases.InitiatePurchase(pack.purchaseId);
		// Starting a purchase grants nothing; rockets arrive only once the store reports the
		// payment.
		Assert.Equal(0, purchases.GetNumberOfBoughtRockets());
		Unibiller.TestOnly_MarkPurchased(pack.purchaseId);
		// Available is 2 free + 10 bought - 2 used = 10.
		Assert.Equal((10L, 10L), (purchases.GetNumberOfBoughtRockets(), purchases.GetNumberOfAvailableRockets()));
		Assert.True(Config.instance.enableRockets);
		Config.instance.enableRockets = rocketsWereEnabled;
	}

	[Fact]
	public void ASpinOfTheTurntableCostsThreeRocketsAndATapWhileTheNeedleTurnsCostsNothing()
	{
		var turntable = new GameObject("Turntable").AddComponent<SceneTurntable>();
		turntable.needle = new GameObject("Needle");
		turntable.needle.AddComponent<TweenRotation>().enabled = false;
		turntable.btnStart = new GameObject("Spin");
		turntable.btnStart1 = new GameObject("TenSpins");
		MonoSingleton<Purchases>.instance.AddFreeRockets(40, "test");
		// One frame runs before any click, so the turntable has been through a frame first.
		FrameLoop.RunFrame();

		// 40 - 3 = 37: only the first click is charged, so the second spin click and the ten-spin
		// click that come while the needle turns cost nothing.
		UICamera.Click(turntable.btnStart);
		UICamera.Click(turntable.btnStart);
		UICamera.Click(turntable.btnStart1);
		Assert.Equal(37, MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets());
	}

	[Fact]
	public void BuyTimePopupShowsTheMinutesLeftAndOnlyAPaidPackAddsItsMinutes()
	{
		var popup = new GameObject("BuyTime").AddComponent<BuyTimePopup>();
		var packLabels = new[] { Label(popup, "Minutes1"), Label(popup, "Minutes2"), Label(popup, "Minutes3") };
		SetField(popup, "packageNumTimeExtenders", packLabels);
		foreach (string field in new[] { "pricePackages", "discounts" })
			SetField(popup, field, new[] { Label(popup, field + 1), Label(popup, field + 2), Label(popup, field + 3) });
		var desc = Label(popup, "desc");
		SetField(popup, "title", Label(popup, "title"));
		SetField(popup, "desc", desc);
		// With one minute the text uses the singular "minute".
		MonoSingleton<Purchases>.instance.AddFreeTimeExtenders(1, "test");

		popup.Init(false, "pause");
		MonoSingleton<PopupSystem>.instance.Push(popup);
		FrameLoop.RunFrame();
		Assert.Equal("You currently have 1 minute", desc.text);
		Assert.Equal("12 Minutes", packLabels[1].text);

		// Clicking the second pack alone leaves the count at 1 until the store confirms the medium
		// pack.
		Click(popup, "BuyPackage2");
		Assert.Equal("You currently have 1 minute", desc.text);
		Unibiller.TestOnly_MarkPurchased(GameABTests.pvp.timeExtenderPackMedium.purchaseId);
		// 1 minute owned + 12 from the medium pack = 13, now in the plural.
		Assert.Equal("You currently have 13 minutes", desc.text);
		Assert.Equal(13, MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());

		// Popping and running a frame keeps this popup off the shared PopupSystem for later tests.
		MonoSingleton<PopupSystem>.instance.Pop();
		FrameLoop.RunFrame();
	}

	[Fact]
	public void AddTimeOnThePauseMenuUsesAnExtenderForSixtySecondsElseGoesToBuyTime()
	{
		var challenge = new Drasania.Net.Challenge { challengeId = "c1", timeAdded = 120f };
		typeof(ChallengeController).GetProperty("currentChallenge").SetValue(MonoSingleton<ChallengeController>.instance, challenge);
		// One extender, so only the first AddTime click can spend one.
		MonoSingleton<Purchases>.instance.AddFreeTimeExtenders(1, "test");
		var menu = new GameObject("PVPPauseMenu").AddComponent<PVPPauseMenu>();
		menu.timeButtonLabels = new List<UILabel> { Label(menu, "AddTimeLabel") };
		menu.timeButtonAmountLabels = new List<UILabel>();
		menu.timeButtonAmountBadge = new List<UISprite>();
		menu.timeButton = new GameObject("TimeButton").AddComponent<PVPIncreaseTimeButton>();
		menu.timeButton.transform.parent = menu.transform;

		Click(menu, "AddTime");
		// The extender adds 60 seconds: 120 + 60 = 180.
		Assert.Equal(180f, challenge.timeAdded);
		Assert.Equal((0L, 1L), (MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders(), MonoSingleton<Purchases>.instance.GetNumberOfUsedTimeExtenders()));
		Assert.Equal("Buy more time", menu.timeButtonLabels[0].text);

		// With no extenders left the click should try to open BuyTime; Debug.logged catches the
		// load failure that proves it.
		var log = new List<string>();
		System.Action<string, string, LogType> record = (message, stack, type) => log.Add(message);
		Debug.logged += record;
		Click(menu, "AddTime");
		// Unsubscribed before asserting, so a failed assertion leaves no handler recording later
		// logs.
		Debug.logged -= record;
		Assert.Equal(180f, challenge.timeAdded);
		Assert.Equal(0, MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());
		Assert.Contains("Failed to load: BuyTime", log);
	}
}
