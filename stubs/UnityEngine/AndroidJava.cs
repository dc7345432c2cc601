// Stand-in for UnityEngine.AndroidJavaObject / AndroidJavaClass / AndroidJNIHelper (Unity engine, not available here): on this
// desktop player there is no Java VM; calls are logged and fields read as their type's default.
namespace UnityEngine
{
    public class AndroidJavaObject
    {
        public string className { get; private set; }

        public AndroidJavaObject(string className, params object[] args) { this.className = className; }

        public void CallStatic(string methodName, params object[] args)
        {
            Debug.Log("AndroidJavaObject: no Java VM for " + className + "." + methodName);
        }

        public FieldType GetStatic<FieldType>(string fieldName) { return default(FieldType); }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    public static class AndroidJNIHelper
    {
        public static bool debug { get; set; }
    }
}
