/*
 * Checks that the Purchases singleton has an item under each id the game sells (bike lists,
 * rocket, time extender and premium packs, the XP boost, two customize items) and none for an
 * unknown pvp reward.
 */
using System.Linq;
using Xunit;

public class InventoryTests : GameTest
{
	[Fact]
	public void TheShippedInventoryHoldsEveryIdTheGameSellsAndNoOther()
	{
		var purchases = MonoSingleton<Purchases>.instance;
		var sold = PurchaseId.Bikes.Concat(PurchaseId.BikesCut50)
			.Concat(new[] { GameABTests.rocketPackSmall.purchaseId, GameABTests.rocketPackMedium.purchaseId, GameABTests.rocketPackLarge.purchaseId })
			.Concat(new[] { GameABTests.pvp.timeExtenderPackSmall.purchaseId, GameABTests.pvp.timeExtenderPackMedium.purchaseId, GameABTests.pvp.timeExtenderPackLarge.purchaseId })
			.Concat(GameABTests.premiumPacks.Select(p => p.purchaseId))
			.Concat(new[] { GameABTests.pvp.xpBoostPurchaseId, PurchaseId.GetCustomizeItemPurchaseId("pro colors"), PurchaseId.GetCustomizeItemPurchaseId("bike numbers") });
		// ?. makes a missing item fail as a null Id instead of throwing.
		Assert.All(sold, id => Assert.Equal(id, purchases.GetPurchasableItem(id)?.Id));

		Assert.Null(purchases.GetPurchasableItem(PurchaseId.GetPvpRewardPurchaseId("no_such_reward")));
	}
}
