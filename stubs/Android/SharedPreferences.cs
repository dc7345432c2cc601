// Stand-in for Android.SharedPreferences (the Android Java bindings, not available here): an app's named key-value
// store on the device. There is no device here and no Android plug-in writes one, so every key is unset.
namespace Android
{
    public class SharedPreferences
    {
        public string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}
