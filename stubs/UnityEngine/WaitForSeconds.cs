// Stand-in for UnityEngine.WaitForSeconds (Unity engine, not available here): resumes a coroutine after scaled time.
namespace UnityEngine
{
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
