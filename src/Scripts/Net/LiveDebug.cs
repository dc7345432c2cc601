using System;

namespace Drasania.Net
{
    /// <summary>
    /// Debug overrides of the live Jam event: another event id, other open/close times, or no event at all.
    /// </summary>
    public static class LiveDebug
    {
        public class TimeOverride
        {
            public DateTime? time;

            public bool Exists()
            {
                return time != null;
            }
        }

        public static string currentEventId;
        public static bool currentEventExists = true;
        public static readonly TimeOverride openRound = new TimeOverride();
        public static readonly TimeOverride closeRound = new TimeOverride();
    }
}
