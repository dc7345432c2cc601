/*
 * Unit tests for the Purchases singleton. They cover merging purchase dictionaries parsed from
 * JSON strings, the rocket counters, moving an old rocket key, and the links between PvP reward
 * achievements and purchasable items. SetUp points the save path at a file that does not exist and
 * calls Startup. TearDown destroys the Purchases and AchievementSystem singleton objects, so each
 * test starts with nothing bought. Every merge test first asserts that empty state, then feeds one
 * or two dictionaries through Merge and checks both the returned flag and the resulting set of
 * owned items.
 */
using System;
using System.Collections.Generic;

using SU = SharpUnit;
using UnityEngine;

public class Purchases_Test : SU.TestCase
{

	/// <summary>
	/// Baseline purchase data holds bikes 2, 3 and 4, one customize item, and the bought-anything
	/// flag; the next string is a strict superset of it, and the empty one has only an empty Bikes
	/// object.
	/// </summary>
	static string purchasesJson = @"{""Bikes"":{""2"":true,""3"":true,""4"":true},
		""Customize Items"":{""pro colors"":true},
		""Bought Anything"":true}";

	static string morePurchasesJson = @"{""Bikes"":{""2"":true,""3"":true,""4"":true,""5"":true,""6"":true},
		""Customize Items"":{""pro colors"":true, ""heart decals"":true},
		""Bought Anything"":true}";

	static string emptyPurchasesJson = @"{""Bikes"":{}}";

	/// <summary>
	/// Against the test's local 5 bought, 5 free and 3 used, this string has fewer bought rockets
	/// but more free and more used; rocketJson2 then raises bought and used while lowering free, so
	/// each counter both grows and holds.
	/// </summary>
	static string rocketJson1 = @"{""Bought Rockets"":3, 
									""Free Rockets"":6, 
									""Used Rockets"":4}";

	static string rocketJson2 = @"{""Bought Rockets"":10, 
									""Free Rockets"":2, 
									""Used Rockets"":8}";

	public Purchases_Test () {}

	public override void SetUp() {
		// Don't overwrite the loaded purchases
		Purchases.SetSaveFilePath("non-existing file");

		// Avoid loading of purchases from file
		MonoSingleton<Purchases>.instance.Startup();
	}

	/// <summary>
	/// Each destroy is guarded by hasInstance, so only singletons that exist are removed; clearing
	/// both lets the next test's instance access start from an empty purchase state.
	/// </summary>
	public override void TearDown() {
		if(MonoSingleton<Purchases>.hasInstance) {
			UnityEngine.Object.DestroyImmediate(MonoSingleton<Purchases>.instance.gameObject);
		}
		if(MonoSingleton<AchievementSystem>.hasInstance) {
			UnityEngine.Object.DestroyImmediate(MonoSingleton<AchievementSystem>.instance.gameObject);
		}
	}

	[SU.UnitTest]
	public void TestAllPurchasableItemsExist() {
		// The test passes as long as reading and enumerating the full purchasable item list does
		// not throw.
		var items = Unibiller.AllPurchasableItems;
		foreach(var item in items) {
		}
	}

	[SU.UnitTest]
	public void TestMergeEmptyLocalPurchases() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		SU.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");
		Dictionary<string, object> serverPurchasesDict = JSON.DeserializeString(purchasesJson);

		// With nothing stored locally, the flag is false and every server item is copied in.
		bool hasMore = purchases.Merge(serverPurchasesDict);
		SU.Assert.True(!hasMore, "The local purchases shouldn't have anything that the server doesn't.");

		SU.Assert.True(purchases.HasBoughtAnything());
		SU.Assert.True(purchases.IsBikePurchased(2));
		SU.Assert.True(purchases.IsBikePurchased(3));
		SU.Assert.True(purchases.IsBikePurchased(4));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
	}

	[SU.UnitTest]
	public void TestMergeEmptyServerPurchases() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		SU.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");
		Dictionary<string, object> localPurchasesDict = JSON.DeserializeString(purchasesJson);
		purchases.Merge(localPurchasesDict);

		Dictionary<string, object> serverPurchasesDict = JSON.DeserializeString(emptyPurchasesJson);
		// The server's empty Bikes object removes nothing, so local bikes and the customize item
		// survive, and the flag reports them as extras the server lacks.
		bool hasMore = purchases.Merge(serverPurchasesDict);
		SU.Assert.True(hasMore, "The local purchases should contain items that the server doesn't have.");

		SU.Assert.True(purchases.HasBoughtAnything());
		SU.Assert.True(purchases.IsBikePurchased(2));
		SU.Assert.True(purchases.IsBikePurchased(3));
		SU.Assert.True(purchases.IsBikePurchased(4));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
	}

	[SU.UnitTest]
	public void TestMergeEqualPurchases() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		SU.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");
		Dictionary<string, object> localPurchasesDict = JSON.DeserializeString(purchasesJson);
		purchases.Merge(localPurchasesDict);

		// The very same dictionary instance is merged a second time, so neither side has anything
		// the other lacks.
		Dictionary<string, object> serverPurchasesDict = localPurchasesDict;
		bool hasMore = purchases.Merge(serverPurchasesDict);
		SU.Assert.True(!hasMore, "The local purchases shouldn't have anything that the server doesn't.");

		SU.Assert.True(purchases.HasBoughtAnything());
		SU.Assert.True(purchases.IsBikePurchased(2));
		SU.Assert.True(purchases.IsBikePurchased(3));
		SU.Assert.True(purchases.IsBikePurchased(4));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
	}

	[SU.UnitTest]
	public void TestMergeMoreServerPurchases() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		SU.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");
		Dictionary<string, object> localPurchasesDict = JSON.DeserializeString(purchasesJson);
		purchases.Merge(localPurchasesDict);

		Dictionary<string, object> serverPurchasesDict = JSON.DeserializeString(morePurchasesJson);
		// A server superset adds bikes 5 and 6 and heart decals locally, while the flag stays
		// false.
		bool hasMore = purchases.Merge(serverPurchasesDict);
		SU.Assert.True(!hasMore, "The local purchases shouldn't have anything that the server doesn't.");

		SU.Assert.True(purchases.HasBoughtAnything());
		SU.Assert.True(purchases.IsBikePurchased(2));
		SU.Assert.True(purchases.IsBikePurchased(3));
		SU.Assert.True(purchases.IsBikePurchased(4));
		SU.Assert.True(purchases.IsBikePurchased(5));
		SU.Assert.True(purchases.IsBikePurchased(6));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("heart decals"));
	}

	[SU.UnitTest]
	public void TestMergeMoreLocalPurchases() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		SU.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");
		Dictionary<string, object> localPurchasesDict = JSON.DeserializeString(morePurchasesJson);
		purchases.Merge(localPurchasesDict);

		Dictionary<string, object> serverPurchasesDict = JSON.DeserializeString(purchasesJson);
		// Local bikes 5 and 6 and heart decals are absent from the server data, so the flag is
		// true and none of them are dropped.
		bool hasMore = purchases.Merge(serverPurchasesDict);
		SU.Assert.True(hasMore, "The local purchases should contain items that the server doesn't have.");

		SU.Assert.True(purchases.HasBoughtAnything());
		SU.Assert.True(purchases.IsBikePurchased(2));
		SU.Assert.True(purchases.IsBikePurchased(3));
		SU.Assert.True(purchases.IsBikePurchased(4));
		SU.Assert.True(purchases.IsBikePurchased(5));
		SU.Assert.True(purchases.IsBikePurchased(6));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("pro colors"));
		SU.Assert.True(purchases.IsCustomizeItemPurchased("heart decals"));
	}

	[SU.UnitTest]
	public void TestSyncRockets() {
		Purchases purchases = MonoSingleton<Purchases>.instance;
		purchases.AddFreeRockets(5, "test");
		purchases.AddPurchaseRockets(5);
		purchases.UseRocket();
		purchases.UseRocket();
		purchases.UseRocket();

		// Starting counts are 5 bought, 5 free and 3 used, giving 7 available (5 + 5 − 3).
		SU.Assert.True(purchases.GetNumberOfBoughtRockets() == 5);
		SU.Assert.True(purchases.GetNumberOfFreeRockets() == 5);
		SU.Assert.True(purchases.GetNumberOfUsedRockets() == 3);
		SU.Assert.True(purchases.GetNumberOfAvailableRockets() == 7);

		// Don't count bought rockets, don't sync and don't take away used rockets
		Dictionary<string, object> n1 = JSON.DeserializeString(rocketJson1);
		purchases.Merge(n1);

		// The expected values equal the larger of each local and incoming count: bought
		// max(5,3)=5, free max(5,6)=6, used max(3,4)=4, and available 5 + 6 − 4 = 7.
		SU.Assert.True(purchases.GetNumberOfBoughtRockets() == 5);
		SU.Assert.True(purchases.GetNumberOfFreeRockets() == 6);
		SU.Assert.True(purchases.GetNumberOfUsedRockets() == 4);
		SU.Assert.True(purchases.GetNumberOfAvailableRockets() == 7);

		// Count bought rockets and don't sync and take away used rockets
		Dictionary<string, object> n2 = JSON.DeserializeString(rocketJson2);
		purchases.Merge(n2);

		// The same rule applied with rocketJson2 gives bought max(5,10)=10, free max(6,2)=6 and
		// used max(4,8)=8, so available is 10 + 6 − 8 = 8.
		SU.Assert.True(purchases.GetNumberOfBoughtRockets() == 10);
		SU.Assert.True(purchases.GetNumberOfFreeRockets() == 6);
		SU.Assert.True(purchases.GetNumberOfUsedRockets() == 8);
		SU.Assert.True(purchases.GetNumberOfAvailableRockets() == 8);
	}

	[SU.UnitTest]
	public void TestRocketsBackwardsCompability()
	{
		Purchases purchases = MonoSingleton<Purchases>.instance;
		const string availableKey = "Available Rockets";
		// This is read before the old key is seeded, so the final check measures only the 5 that
		// get moved in.
		long availableBefore = purchases.GetNumberOfAvailableRockets();

		// Store as AvailableRockets instead of BoughtRockets
		purchases.dictionary[availableKey] = (long)5;
		purchases.BackwardsCompabilityMoveAvailableRocket();

		// Check that it's gone
		SU.Assert.False(purchases.dictionary.HasKey(availableKey));

		// Check that it's now in BoughtRockets
		SU.Assert.True(purchases.GetNumberOfAvailableRockets() == (availableBefore + 5));
	}

	[SU.UnitTest]
	public void TestPvpRewards()
	{
		// Verify that there are Achievements and Unibill PurchasableItems for each of
		// the PvP rewards achievements.
		foreach (var achievementKey in PvPRewards.rewards) {
			// Every reward key must map to an achievement; achievements without a purchase key
			// need no store item and are skipped.
			var achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(achievementKey);
			SU.Assert.NotNull (achievement);
			if (achievement.purchaseKey == null) continue;
			// The purchase key converted to a PvP purchase id and back must give the original key,
			// and looking up the achievement by that key must return the same object.
			var pvpPurchaseId = PurchaseId.GetPvpRewardPurchaseId(achievement.purchaseKey);
			SU.Assert.False(string.IsNullOrEmpty(pvpPurchaseId));
			var purchaseKey = PurchaseId.GetPvpRewardPurchaseKey(pvpPurchaseId);
			SU.Assert.False(string.IsNullOrEmpty(purchaseKey));
			SU.Assert.Equal(achievement.purchaseKey, purchaseKey);
			var achievementByPurchaseKey = MonoSingleton<AchievementSystem>.instance.GetAchievementByPurchaseKey(purchaseKey);
			SU.Assert.Equal(achievementByPurchaseKey, achievement);
			// The bronze item id is built from a fixed prefix, the purchase key and a ".b" suffix;
			// both it and the base PvP id must be found in the purchasable item inventory.
			var itemID_Bronze = "com.drasania.madskillsmotocross2.pvpreward." + purchaseKey + ".b";
			var item = MonoSingleton<Purchases>.instance.GetPurchasableItem(pvpPurchaseId);
			var item_Bronze = MonoSingleton<Purchases>.instance.GetPurchasableItem(itemID_Bronze);
			SU.Assert.NotNull(item, pvpPurchaseId + " is missing in Unibill inventory");
			SU.Assert.NotNull(item_Bronze, itemID_Bronze + " is missing in Unibill inventory");
		}
	}
}
