// Stand-in for UnityEngine.RenderSettings (Unity engine, not available here): the scene's lighting settings,
// kept for whoever reads them; nothing is lit.
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }
}
