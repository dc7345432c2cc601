// Stand-in for UnityEngine.QualitySettings (Unity engine, not available here): the project's three quality
// levels (Low, Medium, High), High by default as on a desktop.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static int level = 2;

        public static string[] names { get { return new[] { "Low", "Medium", "High" }; } }

        public static int GetQualityLevel() { return level; }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }
}
