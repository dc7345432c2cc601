// The store's proof of a purchase, sent on to TurboNet for purchases it keeps (premium rounds, XP boosts).
public class PurchaseReceipt
{
	public Purchases.Store store { get; private set; }
	public string unibillReceipt { get; private set; }

	public PurchaseReceipt(Purchases.Store store, string unibillReceipt)
	{
		this.store = store;
		this.unibillReceipt = unibillReceipt;
	}

	// What free in-app purchases (a debug setting) hand on: no store issued it.
	public static PurchaseReceipt CreateDummyReceipt()
	{
		return new PurchaseReceipt(Purchases.Store.NotSpecified, string.Empty);
	}
}
