// Stand-in for Android.UnityPlayer and its Activity (the Android Java bindings, not available here): the activity
// the game asks for its SharedPreferences.
namespace Android
{
    public static class UnityPlayer
    {
        public static readonly Activity currentActivity = new Activity();
    }

    public class Activity
    {
        public SharedPreferences GetSharedPreferences(string name, int mode)
        {
            return new SharedPreferences();
        }
    }
}
