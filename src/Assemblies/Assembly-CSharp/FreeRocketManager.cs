/*
 * Tracks a once-per-day login reward. It stores the UTC day-of-year of the last free-rocket and
 * win-rocket grants as a JSON dictionary packed inside a zip archive in the documents folder. The
 * public entry point loads this state on first use, decides whether to show a reward or gift
 * popups, and writes the state back after a grant. Load and Save depend on each other: Load sets
 * zipPath and, when no archive exists, writes a zeroed one, while Save runs Load first if nothing
 * has been loaded.
 */
using System;
using System.IO;
using UnityEngine;

public static class FreeRocketManager
{
    private static int dailyFreeRocketDayOfYear;

    private static int dailyWinRocketDayOfYear;

    private static bool loaded;

    private static string zipPath;

    private static readonly string fileName = "frm.json";

    /// <summary>
    /// Realtime-since-startup of the last daily grant in this session; -1 means none yet, so the
    /// cooldown never blocks the first call.
    /// </summary>
    private static float lastRewardTimeSinceStartupForDaily = -1f;

    private static void Load()
    {
        // Set before any I/O so that the Save call below sees loaded as true and does not call
        // back into Load.
        loaded = true;
        zipPath = Path.Combine(Paths.DocumentsPath, "frm.msm2");
        if (File.Exists(zipPath))
        {
            try
            {
                using (Stream inputStream = File.OpenRead(zipPath))
                {
                    using (Stream outputStream = new MemoryStream())
                    {
                        if (!ZipUtil.UnpackFile(fileName, inputStream, outputStream, false))
                        {
                            Debug.LogError((object)("Failed to extract: " + fileName));
                        }
                        // Rewinds the extracted bytes so the dictionary parser reads from the
                        // start.
                        outputStream.Seek(0L, SeekOrigin.Begin);
                        MutableDictionary mutableDictionary = new MutableDictionary(outputStream);
                        dailyFreeRocketDayOfYear = (int)mutableDictionary["dailyFreeRocketDayOfYear"];
                        dailyWinRocketDayOfYear = (int)mutableDictionary["dailyWinRocketDayOfYear"];
                    }
                }
            }
            catch (Exception exception)
            {
                // A read or parse failure is only logged; the day fields keep their previous
                // values (zero on a first load) and the archive is left untouched.
                Debug.LogException(exception);
            }
            return;
        }
        // No archive yet: both days are reset to zero, which never equals a real DayOfYear (1 to
        // 366), so the first check always grants.
        dailyFreeRocketDayOfYear = 0;
        dailyWinRocketDayOfYear = 0;
        Save();
    }

    private static void Save()
    {
        if (!loaded)
        {
            Load();
        }
        try
        {
            MutableDictionary mutableDictionary = new MutableDictionary();
            mutableDictionary["dailyFreeRocketDayOfYear"] = dailyFreeRocketDayOfYear;
            mutableDictionary["dailyWinRocketDayOfYear"] = dailyWinRocketDayOfYear;
            string s = mutableDictionary.Serialize();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                StreamWriter streamWriter = new StreamWriter(memoryStream);
                streamWriter.Write(s);
                // Flush moves the buffered text into the memory stream before it is rewound and
                // packed.
                streamWriter.Flush();
                memoryStream.Seek(0L, SeekOrigin.Begin);
                // File.Create overwrites any existing archive at zipPath.
                using (Stream outputStream = File.Create(zipPath))
                {
                    if (!ZipUtil.PackFile(fileName, memoryStream, outputStream))
                    {
                        Debug.LogError((object)("Failed to pack file: " + fileName));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public static void TryGetDailyFreeRocket()
    {
        if (!loaded)
        {
            Load();
        }
        // The whole check is skipped within 600 seconds of the last grant in this session, which
        // also suppresses the gift popups below. Example: after a grant at 100 s realtime, a call
        // at 650 s is ignored and a call at 701 s proceeds.
        if (!(lastRewardTimeSinceStartupForDaily > 0f) || !(Time.realtimeSinceStartup - lastRewardTimeSinceStartupForDaily < 600f))
        {
            // Grants at most once per UTC day-of-year, and stops once the EverydayLogin counter
            // has reached 7.
            if (DateTime.UtcNow.DayOfYear != dailyFreeRocketDayOfYear && PlayerPrefs.GetInt("EverydayLogin") < 7)
            {
                dailyFreeRocketDayOfYear = DateTime.UtcNow.DayOfYear;
                if (PlayerPrefs.HasKey("EverydayLogin"))
                {
                    // The counter climbs 1, 2, … up to 7, and the popup is initialised with the
                    // new value.
                    PlayerPrefs.SetInt("EverydayLogin", PlayerPrefs.GetInt("EverydayLogin") + 1);
                }
                else
                {
                    PlayerPrefs.SetInt("EverydayLogin", 1);
                }
                PlayerPrefs.SetInt("Todaygetsuccess", 0);
                PopupSystem instance = MonoSingleton<PopupSystem>.instance;
                BuyRocketsPopup buyRocketsPopup = instance.CreatePopup<BuyRocketsPopup>("EverydayLogin");
                buyRocketsPopup.Initpopups(PlayerPrefs.GetInt("EverydayLogin"));
                buyRocketsPopup.close_login();
                instance.Push(new Popup[] { buyRocketsPopup });
                lastRewardTimeSinceStartupForDaily = Time.realtimeSinceStartup;
                // Returns after saving, so on a grant day the gift popups are not queued in the
                // same call.
                Save();
                return;
            }
            // Each gift popup is pushed on its own whenever its success flag in PlayerPrefs is not
            // 1 and RecvAndroidMessage.twogiftshow is set, so both can be queued together.
            if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
            {
                PopupSystem instance2 = MonoSingleton<PopupSystem>.instance;
                BuyRocketsPopup item = instance2.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
                instance2.Push(new Popup[] { item });
            }
            if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow)
            {
                PopupSystem instance3 = MonoSingleton<PopupSystem>.instance;
                BuyRocketsPopup item2 = instance3.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
                instance3.Push(new Popup[] { item2 });
            }
        }
    }

    public static void TryGetDailyWinRocket()
    {
    }

    private static void Show(string text, string subText)
    {
        MonoSingleton<NotificationDisplay>.instance.ShowDailyRocket(text, subText);
    }
}
