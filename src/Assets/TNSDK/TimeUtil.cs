using System;
using UnityEngine;

/// <summary>
/// The server's clock, as learnt from the "serverTime" of TurboNet responses, and time helpers.
/// </summary>
public static class TimeUtil
{
    private const string serverTimeOffsetKey = "TimeUtil.serverTimeOffsetTicks";
    private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Offset learnt during this session, and the one saved by an earlier session.
    private static TimeSpan? serverTimeOffset;
    private static TimeSpan savedServerTimeOffset;

    public static void Load()
    {
        long ticks;
        if (long.TryParse(PlayerPrefs.GetString(serverTimeOffsetKey, "0"), out ticks))
        {
            savedServerTimeOffset = TimeSpan.FromTicks(ticks);
        }
    }

    public static void SyncServerTime(long serverMillis)
    {
        serverTimeOffset = ServerMillisToDateTime(serverMillis) - DateTime.UtcNow;
        savedServerTimeOffset = serverTimeOffset.Value;
        PlayerPrefs.SetString(serverTimeOffsetKey, serverTimeOffset.Value.Ticks.ToString());
    }

    /// <summary>
    /// The server's time (UTC) if it has answered in this session, else null.
    /// </summary>
    public static DateTime? serverTimeAccurate
    {
        get { return serverTimeOffset.HasValue ? DateTime.UtcNow + serverTimeOffset.Value : (DateTime?)null; }
    }

    /// <summary>
    /// The server's time (UTC) as well as known: this session's sync, an earlier one, or the device's clock.
    /// </summary>
    public static DateTime serverTimeIfAvailable
    {
        get { return DateTime.UtcNow + (serverTimeOffset ?? savedServerTimeOffset); }
    }

    /// <summary>
    /// True if lastUpdate happened at most maxAgeSeconds before now.
    /// </summary>
    public static bool IsUpToDate(DateTime now, DateTime lastUpdate, double maxAgeSeconds)
    {
        double age = (now - lastUpdate).TotalSeconds;
        return age >= 0 && age < maxAgeSeconds;
    }

    public static bool IsUpToDate(DateTime now, DateTime lastUpdate, TimeSpan maxAge)
    {
        return IsUpToDate(now, lastUpdate, maxAge.TotalSeconds);
    }

    public static string TimeZoneString
    {
        get
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
        }
    }

    public static DateTime ServerMillisToDateTime(long millis)
    {
        return epoch.AddMilliseconds(millis);
    }

    public static long DateTimeToServerMillis(DateTime time)
    {
        return (long)((time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time) - epoch).TotalMilliseconds;
    }
}
