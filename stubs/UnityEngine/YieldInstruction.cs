// Stand-in for UnityEngine.YieldInstruction (Unity engine, not available here): base of what a coroutine yields.
// A plain instance waits one frame; subclasses (WWW, AsyncOperation) override KeepWaiting to hold the coroutine.
namespace UnityEngine
{
    public class YieldInstruction
    {
        internal virtual bool KeepWaiting { get { return false; } }
    }
}
