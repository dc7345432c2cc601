/*
 * Exposes named settings as static properties over PlayerPrefs, reading each key with a default
 * when it has never been stored. Most setters also raise an in-memory dirty flag, so callers can
 * check isDirty and call Save to flush PlayerPrefs and clear the flag.
 */
using UnityEngine;

/// <summary>
/// Data that is stored and retrieved using Unity's PlayerPrefs.
/// 
/// Simply store and retrieve values in code, and the implementation of PlayerPrefsData will
/// load and save from the system.
/// </summary>
public static class GamePrefs
{
    /// <summary>
    /// Held only in memory, so it starts false on each run regardless of unsaved writes from
    /// before.
    /// </summary>
    static bool dirty = false;
    public static bool isDirty { get { return dirty; } }
    
    public static bool isFacebookLiked
    {
        // A key that was never written reads as 0, which gives the default of false.
        get { return PlayerPrefs.GetInt("liked facebook", 0).ToBool(); }
        set { PlayerPrefs.SetInt("liked facebook", value.ToInt()); dirty = true; }
    }
    public static bool isTwitterFollowed
    {
        get { return PlayerPrefs.GetInt("followed twitter", 0).ToBool(); }
        set { PlayerPrefs.SetInt("followed twitter", value.ToInt()); dirty = true; }
    }
    
    
    public static int? lastEnteredJamRound
    {
        get
        {
            // -1 stands for no value: the getter maps it to null and the setter writes -1 for
            // null, so storing -1 itself would read back as null.
            int? value = PlayerPrefs.GetInt("last entered jam round", -1);
            return value == -1 ? null : value;
        }
        set { PlayerPrefs.SetInt("last entered jam round", value ?? -1); }
    }
    
    public static int lastNotifiedJamRound
    {
        get { return PlayerPrefs.GetInt("last notified jam round", -1); }
        set { PlayerPrefs.SetInt("last notified jam round", value); dirty = true; }
    }
    public static int analyticsPremiumRoundsLeft
    {
        get { return PlayerPrefs.GetInt("analytics premium rounds left", 0); }
        set { PlayerPrefs.SetInt("analytics premium rounds left", value); dirty = true; }
    }
    
    public static int? numFacebookFriends
    {
        get
        {
            int value = PlayerPrefs.GetInt("num facebook friends", -1);
            // Same -1 convention as lastEnteredJamRound; the cast is needed so both branches of
            // the conditional have type int?.
            return value == -1 ? null : (int?)value;
        }
        set { PlayerPrefs.SetInt("num facebook friends", value ?? -1); dirty = true; }
    }
    
    public static int? numTwitterFollowers
    {
        get
        {
            int value = PlayerPrefs.GetInt("num twitter followers", -1);
            return value == -1 ? null : (int?)value;
        }
        set { PlayerPrefs.SetInt("num twitter followers", value ?? -1); dirty = true; }
    }
    
    public static int winStreak
    {
        get { return PlayerPrefs.GetInt("win streak", 0); }
        set { PlayerPrefs.SetInt("win streak", value); dirty = true; }
    }

    public static int loseStreak
    {
        get { return PlayerPrefs.GetInt("lose streak", 0); }
        set { PlayerPrefs.SetInt("lose streak", value); dirty = true; }
    }
    
    public static int PVPEndRaceTipCount
    {
        get { return PlayerPrefs.GetInt("PVPEndRaceTipCount", 0); }
        set { PlayerPrefs.SetInt("PVPEndRaceTipCount", value); dirty = true; }
    }
    
    public static int PVPNextRewardNagIndex
    {
        // Reads int.MaxValue until a value has been stored.
        get { return PlayerPrefs.GetInt("PVPNextRewardNagIndex", int.MaxValue); }
        set { PlayerPrefs.SetInt("PVPNextRewardNagIndex", value); dirty = true; }
    }
    
    public static bool DidSeeUnlockedPitsItem(string itemId)
    {
        // Each item gets its own key, made by appending the item id to a fixed prefix.
        return PlayerPrefs.GetInt("seen pits item " + itemId, 0).ToBool();
    }
    
    public static void SetUnlockedPitsItemSeen(string itemId)
    {
        PlayerPrefs.SetInt("seen pits item " + itemId, 1);
        dirty = true;
    }
    
    public static bool isFirstTimeInPits
    {
        // Defaults to 1, so a key that was never set counts as the first time.
        get { return PlayerPrefs.GetInt("first time in pits", 1).ToBool(); }
        set { PlayerPrefs.SetInt("first time in pits", value ? 1 : 0); dirty = true; }
    }
    
    public static string lastViewedPitsItem
    {
        // Returns null when the key has never been stored.
        get { return PlayerPrefs.GetString("last viewed pits item", null); }
        set { PlayerPrefs.SetString("last viewed pits item", value); dirty = true; }
    }
    
    public static float? pitsScroll
    {
        get
        {
            // HasKey separates a stored 0.0 from no value, which a default alone could not do; the
            // setter deletes the key for null.
            if (PlayerPrefs.HasKey("pits scroll v2"))
            {
                return PlayerPrefs.GetFloat("pits scroll v2", 0.0f);
            }
            else
            {
                return null;
            }
        }
        set
        {
            if (value == null)
            {
                PlayerPrefs.DeleteKey("pits scroll v2");
            }
            else
            {
                PlayerPrefs.SetFloat("pits scroll v2", value.Value);
            }
            dirty = true;
        }
    }

    public static void GetNumAdsDuringDay(out int day, out int numAds)
    {
        // The day reads -1 and the count 0 when nothing has been stored; SetNumAdsDuringDay writes
        // both keys together.
        day = PlayerPrefs.GetInt("ad day", -1);
        numAds = PlayerPrefs.GetInt("num ads during day", 0);
    }
    
    public static void SetNumAdsDuringDay(int day, int numAds)
    {
        PlayerPrefs.SetInt("ad day", day);
        PlayerPrefs.SetInt("num ads during day", numAds);
        dirty = true;
    }
    
    public static bool didSeePushHowTo
    {
        get { return PlayerPrefs.GetInt("did see push how to", 0).ToBool(); }
        set { PlayerPrefs.SetInt("did see push how to", value.ToInt()); dirty = true; }
    }
    
    public static bool didTryGooglePlaySignIn
    {
        get { return PlayerPrefs.GetInt("did try google play sign in", 0).ToBool(); }
        set { PlayerPrefs.SetInt("did try google play sign in", value.ToInt()); dirty = true; }
    }

    public static void Save()
    {
        // Flushes PlayerPrefs to storage before clearing the flag, so isDirty is false only after
        // the write.
        PlayerPrefs.Save();
        GamePrefs.dirty = false;
    }
}
