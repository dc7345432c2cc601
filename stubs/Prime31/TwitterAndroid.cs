// Stand-in for TwitterAndroid (Prime31 Twitter plug-in, not available here): there is no Twitter here, so nobody is
// ever logged in; the login dialog and requests are only logged.
using System.Collections.Generic;
using UnityEngine;

public static class TwitterAndroid
{
    public static void init(string consumerKey, string consumerSecret, string callbackUrlScheme)
    {
        Debug.Log("Twitter plug-in: not available here, nobody will log in.");
    }

    public static bool isLoggedIn()
    {
        // Fixed false here; the plug-in reports actual login state.
        return false;
    }

    public static void showLoginDialog(bool useExternalBrowser)
    {
        Debug.LogWarning("Twitter plug-in: login is not available here.");
    }

    public static void performRequest(string methodType, string path, Dictionary<string, string> parameters)
    {
        Debug.LogWarning("Twitter plug-in: " + methodType + " " + path + " is not available here.");
    }

    public static void logout()
    {
        // Nobody is ever logged in, so there is nothing to end.
    }
}
