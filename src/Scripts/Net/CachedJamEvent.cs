/*
 * Downloads and caches one jam event as JSON, either the current event or one chosen by id, and
 * turns the server response into a JamEvent. Start and end are sent as millisecond offsets and
 * added to a request time. That time is stored with the cache through GetAdditionalData and read
 * back when cached data is rebuilt, so the dates keep the same absolute value. LiveDebug settings
 * may then replace the id and dates, or blank out the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{


public class CachedJamEvent : FileCached<JamEvent>
{
	/// <summary>
	/// Incremented by JamEventManager.UpdateEvent each time new data for this event is processed.
	/// </summary>
	public int updateCount;

	/// <summary>
	/// Base time for the relative start and end offsets; it is persisted as ticks under
	/// "requestTime".
	/// </summary>
	private DateTime requestTime;

	public CachedJamEvent(string userCacheDirectory)
            : base(FileCacheType.JSON, System.IO.Path.Combine(userCacheDirectory, "current.msm2"), true, false, "getcurrentevent")
    {
        staleAfterSeconds = 600f;
		retryAfterSeconds = 7f;
    }

	public CachedJamEvent(string userCacheDirectory, string eventId)
            : base(FileCacheType.JSON, System.IO.Path.Combine(userCacheDirectory, "event-" + Paths.RemoveInvalidCharacters(eventId) + ".msm2"), true, false, "getevent")
    {
        staleAfterSeconds = 600f;
		retryAfterSeconds = 7f;
		// Unlike the current-event constructor, this one sends the id with the request and uses
		// its own cache file name.
		requestParameters.Add("eventId", eventId);
    }

	protected override JamEvent CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
	{
		// With no additional data, the current server time is the base; otherwise the ticks saved
		// by GetAdditionalData are restored.
		if(additionalData == null) requestTime = TimeUtil.serverTimeIfAvailable;
		else requestTime = new DateTime(additionalData.GetRequiredValue<long>("requestTime"));

        // For example, startsInMilli 60000 with a request time of 12:00:00 gives a startDate of
        // 12:01:00; a missing key leaves the date null.
        long? startTimestampMilli = responseData.GetValue<long>("startsInMilli");
        long? endTimestampMilli = responseData.GetValue<long>("endsInMilli");

        var e = new JamEvent() {
			id = responseData.GetValue<string>("id"),
			exists = responseData.GetValue<bool>("exists", false),
			texts = responseData.GetValue<Dictionary<string, object>>("texts", new Dictionary<string, object>()).ToDictionary(k => k.Key, k => k.Value.ToString()),
			fileUrls = responseData.GetValue<Dictionary<string, object>>("fileUrls", new Dictionary<string, object>()).ToDictionary(k => k.Key, k => k.Value.ToString()),
			files = responseData.GetValue<List<object>>("files", new List<object>()).Cast<string>().ToList(),
			startDate = startTimestampMilli != null ? requestTime.AddMilliseconds(startTimestampMilli.Value) : new DateTime?(),
			endDate = endTimestampMilli != null ? requestTime.AddMilliseconds(endTimestampMilli.Value) : new DateTime?(),
		};

        // Keys are copied first because writing through the indexer while enumerating the live key
        // collection can invalidate the enumerator.
        foreach (var key in e.fileUrls.Keys.ToArray()) {
			e.fileUrls[key] = HTTPRequestHandler.FixDevServerURL(e.fileUrls[key]);
		}

        if (e.exists) {
			if (!string.IsNullOrEmpty(LiveDebug.currentEventId)) e.id = LiveDebug.currentEventId;
			if (LiveDebug.openRound.Exists()) e.startDate = LiveDebug.openRound.time;
			if (LiveDebug.closeRound.Exists()) e.endDate = LiveDebug.closeRound.time;
		}

		// An existing event is swapped for a new JamEvent when LiveDebug reports that no current
		// event exists.
		if (e.exists && !LiveDebug.currentEventExists) e = new JamEvent();

		return e;
	}

	protected override void OnUpdatedCached(JamEvent e)
	{
		// Do nothing. (The JamEventManager is monitoring all cached events instead.)
	}

	protected override Dictionary<string, object> GetAdditionalData()
	{
		Dictionary<string, object> additionalData = new Dictionary<string, object>();
		additionalData["requestTime"] = requestTime.Ticks;
		return additionalData;
	}
}

}
