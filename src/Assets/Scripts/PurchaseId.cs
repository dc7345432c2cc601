// The store ids of the game's in-app purchases, and the keys the game files them under.
public static class PurchaseId
{
	private const string prefix = "com.drasania.madskillsmotocross2.";
	private const string customizePrefix = prefix + "custom.";
	private const string pvpRewardPrefix = prefix + "pvpreward.";

	// Indexed by bike number.
	public static readonly string[] Bikes = BikeIds("");
	public static readonly string[] BikesCut50 = BikeIds(".cut50");

	private static string[] BikeIds(string suffix)
	{
		string[] ids = new string[8];
		for (int i = 0; i < ids.Length; i++)
			ids[i] = prefix + "bike.n" + i + suffix;
		return ids;
	}

	// The bike number of a bike purchase (either price), or -1.
	public static int GetBikeNumber(string purchaseId)
	{
		for (int i = 0; i < Bikes.Length; i++)
			if (purchaseId == Bikes[i] || purchaseId == BikesCut50[i])
				return i;
		return -1;
	}

	public static bool IsRockets(string purchaseId)
	{
		return purchaseId.StartsWith(prefix + "rockets.");
	}

	public static bool IsTimeExtender(string purchaseId)
	{
		return purchaseId.StartsWith(prefix + "pvp.timeextenders.");
	}

	// The keys the customize menus and pits check; a store id is its key without spaces ("custom.procolors").
	private static readonly string[] customizeKeys = { "pro colors", "bike numbers" };

	public static string GetCustomizeItemPurchaseId(string key)
	{
		return customizePrefix + key.Replace(" ", "");
	}

	// The customize item's key, or null if it is no customize item.
	public static string GetCustomizeItemKey(string purchaseId)
	{
		if (!purchaseId.StartsWith(customizePrefix))
			return null;
		string id = purchaseId.Substring(customizePrefix.Length);
		return System.Array.Find(customizeKeys, key => key.Replace(" ", "") == id) ?? id;
	}

	public static bool IsPvpRewardPurchaseId(string purchaseId)
	{
		return purchaseId.StartsWith(pvpRewardPrefix);
	}

	// A reward's id is its key with a price tier: "<prefix>pvpreward.<key>.a".
	public static string GetPvpRewardPurchaseId(string purchaseKey)
	{
		return pvpRewardPrefix + purchaseKey + ".a";
	}

	public static string GetPvpRewardPurchaseKey(string purchaseId)
	{
		string key = purchaseId.Substring(pvpRewardPrefix.Length);
		int tier = key.LastIndexOf('.');
		return tier < 0 ? key : key.Substring(0, tier);
	}
}
