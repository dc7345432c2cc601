// Stand-in for Unibill.Impl.BillingPlatform (Unibill billing plug-in, not available here): the store in use.
namespace Unibill.Impl
{
    public enum BillingPlatform
    {
        None,
        GooglePlay,
        AppleAppStore,
        AmazonAppstore
    }
}
