/*
 * Keeps per-track counters for local attempts, attempts uploaded, and the uploaded count last
 * marked as downloaded. Entries are keyed by the board id, or by the level id when that is empty.
 * Pending counts come from subtracting one counter from another and are never negative.
 * ToDictionary and ApplyDictionary move the three maps out to and back in from a
 * MutableDictionary.
 */
using System;
using System.Linq;
using System.Collections.Generic;


public class Attempts
{
    Dictionary<string, long> attempts = new Dictionary<string, long>();
    Dictionary<string, long> uploadedAttempts = new Dictionary<string, long>();
    Dictionary<string, long> downloadedAttempts = new Dictionary<string, long>();
    
    public void IncreaseAttempts(TrackDescriptor trackDesc)
    {
        var trackKey = GetTrackKey(trackDesc);
        IncreaseAttempts(trackKey);
    }
    
    public void IncreaseUploadedAttempts(TrackDescriptor trackDesc, long by)
    {
        var trackKey = GetTrackKey(trackDesc);
        // Uploads add to the running total rather than replacing it, so a track uploaded 3 then 2
        // ends at 5.
        uploadedAttempts[trackKey] = GetUploaded(trackKey) + by;
    }
    
    public void DidDownloadAttempts(TrackDescriptor trackDesc)
    {
        var trackKey = GetTrackKey(trackDesc);
        // Records the current uploaded total as downloaded, so GetNotDownloadedAttempts reads 0
        // for this track until further uploads are added.
        downloadedAttempts[trackKey] = uploadedAttempts.ContainsKey(trackKey) ? uploadedAttempts[trackKey] : 0;
    }
    
    public long GetUploadedAttempts(TrackDescriptor trackDesc)
    {
        return GetUploaded(GetTrackKey(trackDesc));
    }
    
    public long GetNotUploadedAttempts(TrackDescriptor trackDesc)
    {
        return GetNotUploaded(GetTrackKey(trackDesc));
    }
    
    public long GetNotDownloadedAttempts(TrackDescriptor trackDesc)
    {
        return GetNotDownloaded(GetTrackKey(trackDesc));
    }
    
    public Dictionary<string, object> ToDictionary()
    {
        // The three maps are placed in the result as they are, keyed by the same names
        // ApplyDictionary reads back.
        return new Dictionary<string, object>(){
            { "attempts", attempts },
            { "uploadedAttempts", uploadedAttempts },
            { "downloadedAttempts", downloadedAttempts },
        };
    }
    
    public void ApplyDictionary(MutableDictionary dict)
    {
        // A null dictionary leaves all counters unchanged; otherwise all three maps are replaced,
        // and any missing key yields an empty map.
        if (dict == null)
        {
            return;
        }
        
        attempts = ConvertFromMutableDict(dict, "attempts");
        uploadedAttempts = ConvertFromMutableDict(dict, "uploadedAttempts");
        downloadedAttempts = ConvertFromMutableDict(dict, "downloadedAttempts");
    }
    
    Dictionary<string, long> ConvertFromMutableDict(MutableDictionary dict, string key)
    {
        Dictionary<string, long> converted = null;
        if (dict.HasKey(key))
        {
            MutableDictionary nested = (MutableDictionary)dict[key];
            try
            {
                // One value that Convert.ToInt64 cannot handle makes the whole nested map fall
                // back to empty, not just that entry.
                converted = nested.hashtable.ToDictionary(k => k.Key, k => Convert.ToInt64(k.Value));
            }
            catch
            {
                // Disregard the value.
            }
        }
        
        return converted ?? new Dictionary<string, long>();
    }
    
    string GetTrackKey(TrackDescriptor trackDesc)
    {
		if (string.IsNullOrEmpty(trackDesc.boardId.id))
		{
			return trackDesc.levelId;
		}
		else
		{
			return trackDesc.boardId.id;
		}
    }

    long IncreaseAttempts(string trackKey)
    {
        return attempts[trackKey] = GetAttempts(trackKey) + 1;
    }

    long GetNotUploaded(string trackKey)
    {
        long numNotUploaded = GetAttempts(trackKey) - GetUploaded(trackKey);
        // Clamped at zero, e.g. 3 attempts against 5 uploaded gives -2 and returns 0.
        return numNotUploaded >= 0 ? numNotUploaded : 0;
    }
    
    long GetNotDownloaded(string trackKey)
    {
        long numNotDownloaded = GetUploaded(trackKey) - GetDownloaded(trackKey);
        return numNotDownloaded >= 0 ? numNotDownloaded : 0;
    }
    
    long GetAttempts(string trackKey)
    {
        return attempts.ContainsKey(trackKey) ? attempts[trackKey] : 0;
    }
    
    long GetUploaded(string trackKey)
    {
        return uploadedAttempts.ContainsKey(trackKey) ? uploadedAttempts[trackKey] : 0;
    }
    
    long GetDownloaded(string trackKey)
    {
        // A track with no downloaded entry counts as fully downloaded, so its not-downloaded count
        // is 0 until DidDownloadAttempts is called.
        return downloadedAttempts.ContainsKey(trackKey) ? downloadedAttempts[trackKey] : GetUploaded(trackKey);
    }
}
