// Stand-in for FacebookAndroid (Prime31 Facebook plug-in, not available here): there is no Facebook here, so no
// session ever opens: the access token stays empty and login and share requests are only logged.
using System.Collections.Generic;
using UnityEngine;

namespace Prime31
{
    public static class FacebookAndroid
    {
        public static void init(bool printDebug)
        {
            Debug.Log("Facebook plug-in: not available here, no session will open.");
        }

        public static bool isSessionValid()
        {
            return false;
        }

        public static string getAccessToken()
        {
            return string.Empty;
        }

        public static void loginWithReadPermissions(string[] permissions)
        {
            Debug.LogWarning("Facebook plug-in: login (" + string.Join(", ", permissions) + ") is not available here.");
        }

        public static void showFacebookShareDialog(Dictionary<string, object> parameters)
        {
            Debug.LogWarning("Facebook plug-in: sharing is not available here.");
        }

        public static void logout()
        {
            // No session is ever open, so there is nothing to close.
        }
    }
}
