// Stand-in for UnityEngine.Gizmos (Unity engine, not available here): editor scene-view drawing; a player
// without an editor draws nothing.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
