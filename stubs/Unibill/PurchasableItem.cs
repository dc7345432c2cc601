// Stand-in for PurchasableItem (Unibill billing plug-in, not available here): an item of the store's inventory.
// No store answers here, so it has no price and no receipt unless a test records a purchase.
public class PurchasableItem
{
    public string Id { get; private set; }
    public string receipt { get; internal set; }
    public decimal priceInLocalCurrency { get; private set; }

    internal PurchasableItem(string id)
    {
        Id = id;
    }
}
