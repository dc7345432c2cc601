/*
 * Builds server request parameters for a purchase from optional store receipts and a gift code.
 */
using System.Collections.Generic;

namespace Drasania.Net {
		
public class PurchaseRequest {
	public string googleReceipt;
	public string appleReceipt;
	public string amazonReceipt;
	public string giftCode;

	/// <summary>
	/// Fields left null are omitted. Each receipt is nested as an object with a single "receipt"
	/// entry, so appleReceipt "abc" yields appleReceipt → { receipt: "abc" }.
	/// </summary>
	public virtual Dictionary<string, object> ToDictionary() {
		var request = new Dictionary<string, object>();
		if (googleReceipt != null) {
			var googleReceiptData = new Dictionary<string, object>();
			googleReceiptData["receipt"] = googleReceipt;
			request["googleReceipt"] = googleReceiptData;
		}
		if (appleReceipt != null) {
			var appleReceiptData = new Dictionary<string, object>();
			appleReceiptData["receipt"] = appleReceipt;
			request["appleReceipt"] = appleReceiptData;
		}
		if (amazonReceipt != null) {
			var amazonReceiptData = new Dictionary<string, object>();
			amazonReceiptData["receipt"] = amazonReceipt;
			request["amazonReceipt"] = amazonReceiptData;
		}
		if (giftCode != null) {
            request["giftCode"] = giftCode;
		}
		return request;
	}
}

}
