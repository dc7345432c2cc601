// Stand-in for Unibill.Impl.BillerFactory (Unibill billing plug-in, not available here): only the switch the game sets.
// The switch is kept but a fake billing service is never made: purchases stay unpaid.
namespace Unibill.Impl
{
    public static class BillerFactory
    {
        public static bool useFakeBillingService;
    }
}
