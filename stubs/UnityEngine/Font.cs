// Stand-in for UnityEngine.Font (Unity engine, not available here): a named font asset; no glyphs are rendered.
namespace UnityEngine
{
    public class Font : Object
    {
    }
}
