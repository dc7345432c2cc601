// Stand-in for UnityEngine.WaitForEndOfFrame (Unity engine, not available here): resumes a coroutine at the end of the frame.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
