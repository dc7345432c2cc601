using System.Globalization;

public static class PurchasableItemExtensions
{
	// The item's price in the store's local currency, as the price labels show it.
	public static string GetPriceString(this PurchasableItem item)
	{
		return item.priceInLocalCurrency.ToString("C", CultureInfo.CurrentCulture);
	}
}
