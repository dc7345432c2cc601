// Stand-in for UnityEngine.StaticBatchingUtility (Unity engine, not available here): merges static meshes
// for faster drawing; with nothing drawn there is nothing to merge, and the objects stay as they are.
namespace UnityEngine
{
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot) { }
    }
}
