// Stand-in for Unibill.UnibillState (Unibill billing plug-in, not available here): how initialisation ended.
namespace Unibill
{
    public enum UnibillState
    {
        SUCCESS,
        SUCCESS_WITH_ERRORS,
        CRITICAL_ERROR
    }
}
