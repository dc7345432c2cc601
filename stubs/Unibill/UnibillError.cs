// Stand-in for Unibill.UnibillError (Unibill billing plug-in, not available here): what went wrong with the store.
namespace Unibill
{
    public enum UnibillError
    {
        STORE_NOT_AVAILABLE
    }
}
