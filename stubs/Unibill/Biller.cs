// Stand-in for Unibill.Impl.Biller and its InventoryDatabase (Unibill billing plug-in, not available here):
// there is no store here, so every purchase fails.
namespace Unibill.Impl
{
    public class Biller
    {
        public InventoryDatabase InventoryDatabase { get; } = new InventoryDatabase();

        public void purchase(string purchasableId)
        {
            Unibiller.PurchaseFailed(purchasableId);
        }
    }

    public class InventoryDatabase
    {
        public BillingPlatform CurrentPlatform
        {
            get { return BillingPlatform.None; }
        }
    }
}
