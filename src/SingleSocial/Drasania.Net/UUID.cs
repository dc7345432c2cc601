/*
 * Builds ID strings as an optional prefix and hyphen, a fixed "a", the device ID, the current time
 * in ticks as 16 hex digits, and a random 32-bit value as 8 hex digits. Timestamp returns the tick
 * part alone. deviceID reads SystemInfo's identifier once and caches it.
 */
using System;
using UnityEngine;
using Drasania.Net;

public static class UUID
{
    static string device = null;
    public static string deviceID{ get{ if( device == null ) device = SystemInfo.deviceUniqueIdentifier; return device; } }

    public static string Generate(string prefix = null )
    {
        string hypen = "-";
        // A null or empty prefix drops the hyphen too, so the result starts with "a-".
        if (string.IsNullOrEmpty(prefix)) {
            prefix = string.Empty;
            hypen = string.Empty;
        }
        string format = "a";
        long time = TimeUtil.serverTimeIfAvailable.Ticks;
        // The upper bound is exclusive, so Int32.MaxValue is never drawn. Negative values still
        // format as exactly 8 hex digits.
        int rand = UnityEngine.Random.Range(Int32.MinValue, Int32.MaxValue);
        return String.Format("{0}{1}{2}-{3:s}-{4:x16}-{5:x8}",prefix, hypen, format, deviceID, time, rand);
    }

    public static string Timestamp()
    {
        long time = TimeUtil.serverTimeIfAvailable.Ticks;
        var s = String.Format("{0:x16}", time);
        return s;
    }
}
