// Stand-in for PlayGameServices (Prime31 Play Game Services plug-in, not available here): nobody ever signs in.
// Sign-in and achievement unlocks fail through GPGManager's events; there is no local player.
using UnityEngine;

public static class PlayGameServices
{
    const string notAvailable = "Google Play Game Services are not available here";

    public static bool isSignedIn()
    {
        // Fixed false here; the plug-in returns the actual sign-in state.
        return false;
    }

    public static void authenticate()
    {
        GPGManager.AuthenticationFailed(notAvailable);
    }

    public static void attemptSilentAuthentication()
    {
        GPGManager.AuthenticationFailed(notAvailable);
    }

    public static void signOut()
    {
        // Nobody is signed in, so there is nobody to sign out.
    }

    public static GPGPlayerInfo getLocalPlayerInfo()
    {
        return null;
    }

    public static void unlockAchievement(string achievementId, bool showsCompletionNotification)
    {
        GPGManager.UnlockAchievementFailed(achievementId, notAvailable);
    }

    public static void showAchievements()
    {
        Debug.LogWarning(notAvailable + ": no achievements to show.");
    }
}
