/*
 * Adds the number of premium rounds bought to the common purchase request parameters.
 */
using System.Collections.Generic;

namespace Drasania.Net {
public class PurchasePremiumRoundsRequest : PurchaseRequest {
	public long premiumRoundsPurchased;

	public override Dictionary<string, object> ToDictionary() {
		Dictionary<string, object> data = base.ToDictionary();
		data["premiumRoundsPurchased"] = premiumRoundsPurchased;
		return data;
	}
}

}
