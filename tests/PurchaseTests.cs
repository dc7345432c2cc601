/*
 * Tests store purchases: a store request that fails, a bike unlocked only when the billing layer
 * reports it as paid, one customise pack unlocking several keys, and merging purchase data from a
 * server. Reload rebuilds the Purchases singleton, showing that the state reaches the save file
 * rather than living only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Purchases keeps its save path in a static, and Unibiller's events keep every Purchases that subscribed to them:
// each test saves to a file of its own, starts with no Purchases listening to the store and puts the old path back after.
public abstract class PurchasesTest : GameTest
{
	/// <summary>
	/// Field initializers run before the constructor body, so oldPath holds the path in use before
	/// the constructor replaces it.
	/// </summary>
	static readonly MethodInfo setSaveFilePath = typeof(Purchases).GetMethod("SetSaveFilePath", BindingFlags.NonPublic | BindingFlags.Static);
	readonly string oldPath = (string)typeof(Purchases).GetField("saveFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

	protected PurchasesTest()
	{
		// A new GUID file name under Progress gives each test its own save file with no earlier
		// purchases in it.
		setSaveFilePath.Invoke(null, new object[] { Path.Combine(Application.persistentDataPath, "Progress", Guid.NewGuid() + ".msm2") });
		// Each public Unibiller event is read as a field-like event backed by a private static
		// field of the same name; nulling that field drops all of its subscribers.
		foreach (EventInfo e in typeof(Unibiller).GetEvents())
			typeof(Unibiller).GetField(e.Name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	// A new Purchases, loaded from the save file.
	protected static Purchases Reload()
	{
		// DestroyImmediate removes the object at once rather than at the end of the frame, so the
		// next instance lookup finds no live Purchases.
		UnityEngine.Object.DestroyImmediate(MonoSingleton<Purchases>.instance.gameObject);
		return MonoSingleton<Purchases>.instance;
	}

	public override void Dispose()
	{
		// Purchases also unlock achievements, such as bike3 below, so those are wiped before the
		// base cleanup.
		MonoSingleton<Achievements.AchievementSystem>.instance.Wipe();
		base.Dispose();
		setSaveFilePath.Invoke(null, new object[] { oldPath });
	}
}

public class PurchaseTests : PurchasesTest
{
	[Fact]
	public void BuyingABikeInTheStoreFailsAndOnlyAPaidPurchaseUnlocksIt()
	{
		var purchases = MonoSingleton<Purchases>.instance;
		var failed = new List<string>();
		var completed = new List<string>();
		// Only the completion and failure listeners are needed; the two null slots take no
		// listener.
		purchases.AddListeners((item, receipt, background) => completed.Add(item.Id), null, null, (item, background) => failed.Add(item.Id));

		// Here the store request fails at once and reports the product id to the failure listener.
		purchases.InitiatePurchase(PurchaseId.Bikes[3]);
		Assert.Equal(new[] { PurchaseId.Bikes[3] }, failed);
		Assert.Empty(completed);
		Assert.False(purchases.IsBikePurchased(3) || purchases.HasBoughtAnything());

		// Marking the BikesCut50 id for bike 3 as purchased completes it and unlocks bike 3, so
		// both product lists map to the same bike.
		Unibiller.TestOnly_MarkPurchased(PurchaseId.BikesCut50[3]);
		Assert.Equal(new[] { PurchaseId.BikesCut50[3] }, completed);
		Assert.True(purchases.IsBikePurchased(3) && purchases.HasBoughtAnything());
		Assert.False(purchases.IsBikePurchased(4));
		Assert.True(MonoSingleton<Achievements.AchievementSystem>.instance.GetAchievement("bike3").unlocked);

		purchases = Reload();
		Assert.True(purchases.IsBikePurchased(3) && purchases.HasBoughtAnything());
	}

	[Fact]
	public void CustomizePacksUnlockTheKeysThePitsAndCustomizeMenusCheck()
	{
		var purchases = MonoSingleton<Purchases>.instance;
		purchases.InitiatePurchase(PurchaseId.GetCustomizeItemPurchaseId("pro colors"));
		Assert.False(purchases.IsCustomizeItemPurchased("pro colors"));

		// One pack id unlocks both the "pro colors" and "bike numbers" keys.
		Unibiller.TestOnly_MarkPurchased("com.drasania.madskillsmotocross2.custom.colors_numbers");
		Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
		Assert.True(purchases.IsCustomizeItemPurchased(PurchaseId.GetCustomizeItemKey("com.drasania.madskillsmotocross2.custom.bikenumbers")));
		Assert.True(purchases.IsCustomizeItemPurchased("bike numbers"));
		// Converting a key to a product id and back yields the original key.
		Assert.Equal("pro colors", PurchaseId.GetCustomizeItemKey(PurchaseId.GetCustomizeItemPurchaseId("pro colors")));
	}

	[Fact]
	public void MergeKeepsTheHigherTimeExtenderCountsAndNeverRelocksALocalBike()
	{
		var purchases = MonoSingleton<Purchases>.instance;
		purchases.AddFreeTimeExtenders(3, "test");
		purchases.PurchaseBike(5);
		var server = JSON.DeserializeString(
			@"{""Bought TimeExtenders"":4, ""Free TimeExtenders"":1, ""Used TimeExtenders"":2, ""Bikes"":{""5"":false,""6"":true}, ""Customize Items"":{}}");

		// Local data has 3 free extenders and bike 5, and the server has bought 4, free 1, used 2,
		// bike 5 false and bike 6 true.
		Assert.True(purchases.Merge(server), "the server lacks the local free extenders and bike 5");
		// Each count keeps the higher value: bought 4, free 3, used 2, and available 4 + 3 - 2 =
		// 5.
		Assert.Equal((4L, 3L, 2L, 5L), (purchases.GetNumberOfBoughtTimeExtenders(), purchases.GetNumberOfFreeTimeExtenders(),
			purchases.GetNumberOfUsedTimeExtenders(), purchases.GetNumberOfAvailableTimeExtenders()));
		Assert.True(purchases.IsBikePurchased(5) && purchases.IsBikePurchased(6));

		// Merging a copy of its own dictionary leaves nothing to change, so Merge returns false.
		Assert.False(purchases.Merge(new Dictionary<string, object>(purchases.AsDictionary())), "nothing new after an equal merge");
	}
}
