// Stand-in for UnityEngine.SendMessageOptions (Unity engine, not available here): whether SendMessage needs a receiver.
namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }
}
