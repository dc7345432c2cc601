/*
 * Keeps one CachedJamEvent per event, downloads that event's image files into a folder per texture
 * quality, packs the atlas images into one PNG with a JSON sprite table, and loads standalone
 * textures on request. Poll drives the work: it refreshes each cache through its listener,
 * reprocesses events whose data changed, advances a single WWW download, and moves at most one
 * failed download back into the queue every 10 seconds. cachedEvents, fileCacheListeners and
 * eventDataDict share the same keys and are added to, renamed and removed together. The current
 * event starts under the "current" key and is rekeyed to its real id once known. OnLoadNewScene
 * must be called on scene changes so that marked atlases survive and the others are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{

public partial class JamEventManager : Pollable
{
	/// <summary>
	/// Minimum gap between moving failed downloads back into downloadQueue.
	/// </summary>
	private const float retryDownloadAfterSeconds = 10f;

	/// <summary>
	/// Placeholder key for the current event until its real id is known.
	/// </summary>
	private const string currentEventKey = "current";

	private const string atlasFilename = "atlas.png";
	private const string atlasJsonFilename = "atlas.json";

	/// <summary>
	/// Only event files named in one of these two lists are downloaded; all other files are
	/// ignored.
	/// </summary>
	private string[] atlasTextures;
	private string[] standaloneTextures;

	private Dictionary<string, CachedJamEvent> cachedEvents = new Dictionary<string, CachedJamEvent>();
	private Dictionary<string, FileCacheListener> fileCacheListeners = new Dictionary<string, FileCacheListener>();
	private Dictionary<string, EventData> eventDataDict = new Dictionary<string, EventData>();
	/// <summary>
	/// Filled by listener callbacks, then processed and cleared in Poll.
	/// </summary>
	private List<CachedJamEvent> updatedEvents = new List<CachedJamEvent>();

	/// <summary>
	/// MinValue lets the next retry happen at once; Poll sets it to now after each retry.
	/// </summary>
	private DateTime lastRedownloadTime;
	/// <summary>
	/// The head of this queue is the file currently being fetched by www; it is dequeued only after
	/// the request ends.
	/// </summary>
	private Queue<FileDownload> downloadQueue = new Queue<FileDownload>();
	private Queue<FileDownload> failedDownloadsQueue = new Queue<FileDownload>();
	private WWW www;

	/// <summary>
	/// Atlases replaced by UpdateEvent; they are destroyed later by DestroyUnusedAtlases.
	/// </summary>
	private List<UIAtlas> atlasesToDestroy = new List<UIAtlas>();

	public CachedJamEvent cachedCurrentEvent { get; private set; }
	public bool hasCurrentEvent
	{
		get {
			JamEvent e = cachedCurrentEvent.Get();
			return e != null && e.exists;
		}
	}

	/// <summary>
	/// CreateDirectory does nothing if the folder already exists, so calling it on every access is
	/// harmless.
	/// </summary>
	static string cacheDirectory {
		get {
			string dir = Path.Combine(Paths.AppTemporaryDataPath, "Events");
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	static string GetEventDirectory(string eventId)
	{
		// The quality text is part of the name, so each quality has its own files; for example,
		// quality Q and id 42 give the folder "Q-42".
		string eventDir = Platform.GetTextureQualityText() + '-' + Paths.RemoveInvalidCharacters(eventId);
		eventDir = Path.Combine(cacheDirectory, eventDir);
		Directory.CreateDirectory(eventDir);
		return eventDir;
	}

	static string GetTextureCacheId(string eventId, string name)
	{
		return "eventId" + eventId + "|name" + name;
	}

	public JamEventManager(string[] atlasTextures, string[] standaloneTextures)
	{
		this.atlasTextures = atlasTextures;
		this.standaloneTextures = standaloneTextures;
		// If the cache already holds an existing event, AddEvent registers it under that event's
		// id instead of "current".
		cachedCurrentEvent = new CachedJamEvent(cacheDirectory);
		AddEvent(currentEventKey, cachedCurrentEvent);
		lastRedownloadTime = DateTime.MinValue;
	}

	public CachedJamEvent GetEvent(string eventId)
	{
		// Null or empty ids give null; unknown ids get a new cache that is registered and kept.
		if(string.IsNullOrEmpty(eventId)) return null;

		CachedJamEvent cachedEvent;
		if(cachedEvents.TryGetValue(eventId, out cachedEvent)) return cachedEvent;

		cachedEvent = new CachedJamEvent(cacheDirectory, eventId);
		AddEvent(eventId, cachedEvent);
		return cachedEvent;
	}

	public bool IsAllEventDataLoaded(JamEvent evnt)
	{
		// True only if nothing is pending for the event and an atlas is already loaded or GetAtlas
		// provides one.
		if(evnt != null && evnt.exists) {
			EventData d = null;
			if(eventDataDict.TryGetValue(evnt.id, out d) &&
				d.downloads.Count == 0) {
				return d.atlas != null || GetAtlas(evnt) != null;
			}
		}

		return false;
	}

	private void AddEvent(string id, CachedJamEvent cachedEvent)
	{
		// The entry must be keyed by the event id, because the DownloadMissingFiles call below
		// looks up eventDataDict by evnt.id.
		if(id == currentEventKey && cachedEvent.HasItem()) {
			var e = cachedEvent.Get();
			if(e.exists) id = e.id;
		}

		cachedEvents.Add(id, cachedEvent);
		eventDataDict.Add(id, new EventData());
		if(cachedEvent.HasItem()) DownloadMissingFiles(cachedEvent.Get(), false);
		// The callback only queues the event. Poll applies the changes after its loop over
		// cachedEvents, because UpdateEvent can rename keys, which would break that enumeration.
		fileCacheListeners.Add(id, new FileCacheListener(
			(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) => {
				switch(status) {
					case FileCacheStatus.Retrying: break;
					case FileCacheStatus.Success: {
						if(fileStatus == FileCacheFileStatus.Updated) {
							updatedEvents.Add(cachedEvent);
						}
						break;
					}
					default: break;
				}
			}
		));
	}

	/// <summary>
	/// Returns true if anything was removed. The current event is never removed. exceptEventIds is
	/// matched against the loaded event's id, so events with no loaded data are always removed.
	/// </summary>
	public bool ClearOldCachedEvents(string[] exceptEventIds = null)
	{
		// Remove cached events that are not the current event and not in the exceptEventIds list.
		var toDelete = new List<string>();
		foreach(var kv in cachedEvents) {
			string key = kv.Key;
			CachedJamEvent cachedEvent = kv.Value;
			if(cachedEvent == cachedCurrentEvent) continue;
			if(exceptEventIds != null) {
				JamEvent e = cachedEvent.Get();
				if(e != null && e.exists && exceptEventIds.Contains(e.id)) continue;
			}
			toDelete.Add(key);
			// Also dropped from updatedEvents, so that Poll does not process an event whose keys
			// are gone.
			updatedEvents.Remove(cachedEvent);
		}

		bool anyDeleted = false;
		foreach(string key in toDelete) {
			EventData eventData = eventDataDict[key];
			if(eventData.atlas != null) GameObject.Destroy(eventData.atlas.gameObject);
			cachedEvents.Remove(key);
			fileCacheListeners.Remove(key);
			eventDataDict.Remove(key);
			anyDeleted = true;
		}

		// Clean up any unused atlases.
		DestroyUnusedAtlases();

		return anyDeleted;
	}

	/// <summary>
	/// Handles new data for an event: rekeys the entry if the id changed, drops its atlas, textures
	/// and pending downloads, empties its folder and downloads every file again.
	/// </summary>
	private void UpdateEvent(CachedJamEvent cachedEvent)
	{
		cachedEvent.updateCount++;

		JamEvent evnt = cachedEvent.Get();
		string eventId = evnt != null && evnt.exists ? evnt.id : null;
		string previousEventId = eventId;
		bool isEventIdInList = eventId != null ? cachedEvents.ContainsKey(eventId) : false;
		// When the new id is not yet a key, the old key is found by reference. For example, the
		// current event registered as "current" that now loads id 42 yields previousEventId
		// "current", and the entry moves to 42.
		if(!isEventIdInList) {
			foreach(var kv in cachedEvents) {
				if(cachedEvent == kv.Value) {
					previousEventId = kv.Key;
					break;
				}
			}
		}
		EventData eventData = eventDataDict[previousEventId];

		// The old atlas is only queued here; it is destroyed at the next DestroyUnusedAtlases
		// call.
		if(eventData.atlas != null) {
			// Destroy atlas, but wait until after this frame before, so that UI isn't broken.
			// Otherwise it will try using the atlas' texture but it is set to null.
			atlasesToDestroy.Add(eventData.atlas);
		}
		eventData.atlas = null;
		eventData.textures.Clear();
		eventData.downloads.Clear();

		// Without this step the current event's entries would be removed below when its event
		// stops existing; instead they move back to "current". Other events whose data no longer
		// exists are dropped entirely.
		if(eventId == null) {
			// Try using the old id if the new one is null.
			if(cachedEvent == cachedCurrentEvent) eventId = currentEventKey;
		}
		if(eventId != previousEventId) {
			FileCacheListener listener = fileCacheListeners[previousEventId];
			cachedEvents.Remove(previousEventId);
			eventDataDict.Remove(previousEventId);
			fileCacheListeners.Remove(previousEventId);

			if(eventId != null) {
				cachedEvents.Add(eventId, cachedEvent);
				eventDataDict.Add(eventId, eventData);
				fileCacheListeners.Add(eventId, listener);
			}
		}

		if(eventId != null) {
			// Old files are deleted first, so the overwriting download starts from an empty
			// folder.
			Paths.DeleteFilesInFolder(GetEventDirectory(eventId));
			DownloadFiles(evnt, downloadAtlas: true, downloadStandalone: true, overwriteExisting: true, isRetry: false);
		}
	}

	/// <summary>
	/// Atlas sources are fetched only if no atlas exists yet; standalone files are fetched only
	/// when missing. When nothing needs fetching and the atlas is missing, the atlas is built at
	/// once from the files on disk. The event must already be registered under its id.
	/// </summary>
	public void DownloadMissingFiles(JamEvent evnt, bool isRetry)
	{
		if(evnt == null || !evnt.exists) return;

		EventData eventData = eventDataDict[evnt.id];
		bool hasAtlas = HasAtlasFile(evnt);
		DownloadFiles(evnt, downloadAtlas: !hasAtlas, downloadStandalone: true, overwriteExisting: false, isRetry: isRetry);
		if(!hasAtlas && eventData.downloads.Count == 0) {
			BuildAtlas(evnt);
		}
	}

	private void DownloadFiles(JamEvent evnt, bool downloadAtlas, bool downloadStandalone, bool overwriteExisting, bool isRetry)
	{
		if(evnt == null || !evnt.exists) return;

		string eventDir = GetEventDirectory(evnt.id);

		for(int i = 0; i < evnt.files.Count; i++) {
			string name = evnt.files[i];

			bool isAtlasTexture = (atlasTextures as IEnumerable<string>).Contains(name);
			bool isStandaloneTexture = (standaloneTextures as IEnumerable<string>).Contains(name);
			// A name found in both lists must pass both enabled checks.
			if(!isAtlasTexture && !isStandaloneTexture) continue;			// Must be either.
			if(isAtlasTexture && !downloadAtlas) continue;					// Atlas image, but not enabled.
			if(isStandaloneTexture && !downloadStandalone) continue;		// Standalone image, but not enabled.

			if(!overwriteExisting) {
				string filePath = Path.Combine(eventDir, name);
				if(File.Exists(filePath)) continue;		// File exists already.
			}

			DownloadFile(evnt, name, isRetry);
		}
	}

	class FileDownload
	{
		public string eventId;
		public string name;
		public string url;
		public string path;

		public FileDownload(string eventId, string name, string url, string path)
		{
			this.eventId = eventId;
			this.name = name;
			this.url = url;
			this.path = path;
		}
	}

	private void DownloadFile(JamEvent evnt, string name, bool isRetry)
	{
		string eventDir = GetEventDirectory(evnt.id);
		string filePath = Path.Combine(eventDir, name);
		string quality = Platform.GetTextureQualityText();

		string url;
		// The URL key is the name plus "-" plus the quality, for example "logo.png-Q". With no
		// matching key nothing is queued, so nothing is counted as pending.
		if(evnt.fileUrls.TryGetValue(name + "-" + quality, out url)) {
			AddDownload(new FileDownload(evnt.id, name, url, filePath), isRetry);
		}
	}

	private void AddDownload(FileDownload download, bool isRetry)
	{
		// A file already queued in either queue is skipped, so it is never fetched twice at the
		// same time.
		if(downloadQueue.Any(d => d.eventId == download.eventId && d.name == download.name)) return;
		if(failedDownloadsQueue.Any(d => d.eventId == download.eventId && d.name == download.name)) return;

		EventData eventData = eventDataDict[download.eventId];
		// Retries go into the failed queue and so wait for Poll's retry timer.
		if(isRetry) failedDownloadsQueue.Enqueue(download);
		else downloadQueue.Enqueue(download);
		// Building the atlas waits until this per-event list is empty.
		eventData.downloads.Add(download);
	}

	public void Poll()
	{
		// Update cached event.
		if(cachedCurrentEvent.HasItem()) {
			JamEvent e = cachedCurrentEvent.Get();
			// Once server time passes the end date, the cache is marked out of date so that the
			// next Refresh fetches new data.
			if(e.exists && e.endDate != null && TimeUtil.serverTimeIfAvailable > e.endDate.Value) {
				cachedCurrentEvent.MarkOutOfDate();
			}
		}
		foreach(var kv in cachedEvents) {
			var listener = fileCacheListeners[kv.Key];
			kv.Value.Refresh(listener);
			listener.Poll();
		}

		// Update any events that have been refreshed.
		for(int i = 0; i < updatedEvents.Count; i++) {
			UpdateEvent(updatedEvents[i]);
		}
		updatedEvents.Clear();

		// Update http download.
		UpdateWWW();

		// Redownload failed downloads if necessary.
		if(failedDownloadsQueue.Count > 0 && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRedownloadTime, retryDownloadAfterSeconds)) {
			lastRedownloadTime = DateTime.UtcNow;
			FileDownload download = failedDownloadsQueue.Dequeue();
			downloadQueue.Enqueue(download);
		}
	}

	/// <summary>
	/// Runs one request at a time. It peeks at the queue head to start a request, then dequeues
	/// that head when the request errors or finishes.
	/// </summary>
	private void UpdateWWW()
	{
		try {
			if(www != null) {
				string error = www.error;
				bool isDone = www.isDone;
				if(isDone) {
					// Debug fail random individual downloads.
					if(UnityEngine.Random.Range(0f, 1f) <= DebugSettings.instance.httpFailureRate) {
						error = "Debug failed download";
						isDone = false;
					}
				}

				if(error != null) {
					Debug.LogWarning(error);
					// The failed file stays in its event's downloads list, so atlas building keeps
					// waiting for the retry.
					var download = downloadQueue.Dequeue();
					failedDownloadsQueue.Enqueue(download);
					www = null;
				}
				else if(isDone) {
					var download = downloadQueue.Dequeue();
					// After a success, the next failed download may be retried at once.
					lastRedownloadTime = DateTime.MinValue;
					FinishedFileDownload(download);
					www = null;
				}
			}
			else if(downloadQueue.Count > 0) {
				www = new WWW(downloadQueue.Peek().url);
			}
		} catch(Exception e) {
			// Something went wrong, skip this download.
			www = null;
			BugReportUtil.SendReport("JamEventManager_DownloadResource", "Failed to download resource", e);
		}
	}

	/// <summary>
	/// Writes the bytes and marks the file as no longer pending. After the last pending file, if no
	/// atlas is on disk, the atlas is built. If building fails, BuildAtlas has deleted the
	/// unreadable sources, and they are queued again as retries.
	/// </summary>
	private void FinishedFileDownload(FileDownload download)
	{
		File.WriteAllBytes(download.path, www.bytes);
		JamEvent evnt = GetEvent(download.eventId).Get();
		EventData eventData = eventDataDict[download.eventId];
		eventData.downloads.Remove(download);

		// Build atlas when done downloading atlas images.
		if(eventData.downloads.Count == 0 && !HasAtlasFile(evnt) && !BuildAtlas(evnt)) {
			// When no other retries are waiting, this stamp makes the new retries wait the full 10
			// seconds.
			if(failedDownloadsQueue.Count == 0) lastRedownloadTime = DateTime.UtcNow;
			DownloadMissingFiles(evnt, isRetry: true);
		}
	}

	private bool HasAtlasFile(JamEvent evnt)
	{
		string eventDir = GetEventDirectory(evnt.id);
		string atlasPath = Path.Combine(eventDir, atlasFilename);
		string jsonPath = Path.Combine(eventDir, atlasJsonFilename);
		// Both the PNG and the JSON must exist; either one alone counts as no atlas.
		return File.Exists(atlasPath) && File.Exists(jsonPath);
	}

	private bool HasAllStandaloneTextures(JamEvent evnt)
	{
		string eventDir = GetEventDirectory(evnt.id);

		// Checks every configured standalone name, not only the files this event lists.
		for(int i = 0; i < standaloneTextures.Length; i++) {
			string name = standaloneTextures[i];
			string filePath = Path.Combine(eventDir, name);

			// File missing, don't bother checking the rest because it already failed.
			if(!File.Exists(filePath)) return false;
		}
		return true;
	}

	/// <summary>
	/// Returns false on any failure. Earlier outputs are deleted first, so a failed build leaves no
	/// atlas and HasAtlasFile stays false.
	/// </summary>
	private bool BuildAtlas(JamEvent evnt)
	{
		try {
			// Build atlas.
			const int marginPx = 1;
			// For example, a device limit of 8192 gives 4096, and a limit of 512 gives 1024.
			int maxTextureSize = Mathf.Clamp(SystemInfo.maxTextureSize, 1024, 4096);
			var eventDir = GetEventDirectory(evnt.id);
			var atlasPath = Path.Combine(eventDir, atlasFilename);
			var jsonPath = Path.Combine(eventDir, atlasJsonFilename);

			Paths.DeleteSafely(atlasPath);
			Paths.DeleteSafely(jsonPath);

			var atlasTexArray = new List<Texture2D>();
			// Sprite entries are added in the same order as the textures, so entry i matches
			// rectangle i returned by PackTextures.
			var atlasSpriteDicts = new MutableDictionary.Array();
			bool loadFail = false;
			for(int i = 0; i < evnt.files.Count; i++) {
				string name = evnt.files[i];
				if((atlasTextures as IEnumerable<string>).Contains(name)) {
					string path = Paths.Combine(eventDir, name);
					var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
					if(tex.LoadImage(File.ReadAllBytes(path))) {
						atlasTexArray.Add(tex);
						var spriteDict = new MutableDictionary();
						spriteDict["name"] = name;
						atlasSpriteDicts.Add(spriteDict);
					}
					else {
						Debug.LogError("Failed to load image " + path);
						// The unreadable file is deleted so that DownloadMissingFiles fetches it
						// again.
						Paths.DeleteSafely(path);
						UnityEngine.Object.Destroy(tex);
						loadFail = true;
					}
				}
			}
			if(loadFail) {
				foreach(var t in atlasTexArray) UnityEngine.Object.Destroy(t);
				return false;
			}

			var atlasTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
			var uvArray = atlasTex.PackTextures(atlasTexArray.ToArray(), marginPx, maxTextureSize, false);
			for(int i = 0; i < uvArray.Length; i++) {
				MutableDictionary d = (MutableDictionary)atlasSpriteDicts[i];
				Rect uv = uvArray[i];	// NOTE: uv.y is counted from the bottom.
				d["x"] = uv.x;
				// Converts to a top-based y: for example, uv.y 0.1 with height 0.2 gives 1 - 0.1 -
				// 0.2 = 0.7.
				d["y"] = 1f - uv.y - uv.height;
				d["w"] = uv.width;
				d["h"] = uv.height;
			}

			File.WriteAllBytes(atlasPath, atlasTex.EncodeToPNG());
			UnityEngine.Object.Destroy(atlasTex);
			foreach(var t in atlasTexArray) UnityEngine.Object.Destroy(t);

			var dict = new MutableDictionary();
			dict["sprites"] = atlasSpriteDicts;
			dict.SaveToFile(jsonPath);

			// Sources are removed only after both outputs are saved. From then on HasAtlasFile is
			// true, so DownloadMissingFiles no longer requests them.
			DeleteAtlasSourceImages(evnt);

			return true;
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	private void DeleteAtlasSourceImages(JamEvent evnt)
	{
		string eventDir = GetEventDirectory(evnt.id);
		for(int i = 0; i < atlasTextures.Length; i++) {
			string name = atlasTextures[i];
			string path = Paths.Combine(eventDir, name);
			Paths.DeleteSafely(path);
		}
	}

	/// <summary>
	/// Returns null when the file is missing or unreadable, after queuing a download. An unreadable
	/// file is deleted and fetched again as a retry.
	/// </summary>
	private Texture2D BuildTexture(JamEvent evnt, string name)
	{
		string eventDir = GetEventDirectory(evnt.id);
		string path = Path.Combine(eventDir, name);

		// Try to redownload if the file is missing.
		if(!File.Exists(path)) {
			DownloadMissingFiles(evnt, false);
			return null;
		}

		// Load the texture.
		Texture2D tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
		try {
			if(!tex.LoadImage(File.ReadAllBytes(path))) {
				throw new Exception("Failed to load image "+path);
			}
		} catch(Exception e) {
			Debug.LogException(e);
			Paths.DeleteSafely(path);
			DownloadMissingFiles(evnt, true);
			return null;
		}
		return tex;
	}

	public Texture2D GetTexture(JamEvent evnt, string name)
	{
		if(evnt == null || !evnt.exists) return null;

		EventData eventData = null;
		if(!eventDataDict.TryGetValue(evnt.id, out eventData)) return null;

		Texture2D tex = null;
		// Null results are not stored, so later calls try loading again once the file has arrived.
		if(eventData.textures.TryGetValue(name, out tex)) return tex;

		tex = BuildTexture(evnt, name);
		if(tex != null) eventData.textures.Add(name, tex);
		return tex;
	}

	public UIAtlas GetCurrentAtlas()
	{
		JamEvent evnt = cachedCurrentEvent.Get();
		return GetAtlas(evnt);
	}

	/// <summary>
	/// Marks the atlas to survive the next OnLoadNewScene call only.
	/// </summary>
	public void KeepAtlasInNextScene(JamEvent evnt)
	{
		if(evnt == null || !evnt.exists) return;
		EventData eventData = null;
		if(!eventDataDict.TryGetValue(evnt.id, out eventData)) return;
		if(eventData.atlas != null) eventData.atlasSceneChangeAction = EventData.SceneChangeAction.DontDestroy;
	}

	public void OnLoadNewScene()
	{
		// Clean up any unused atlases.
		DestroyUnusedAtlases();

		// Reset on scene change.
		foreach(var kv in cachedEvents) {
			CachedJamEvent cachedEvent = kv.Value;
			JamEvent evnt = cachedEvent.Get();
			if(evnt != null && evnt.exists) {
				EventData eventData = eventDataDict[evnt.id];
				if(eventData.atlas != null) {
					// A kept atlas is set to Destroy, so it survives one scene change and is
					// destroyed at the next one unless marked again.
					if(eventData.atlasSceneChangeAction == EventData.SceneChangeAction.DontDestroy) {
						// This atlas is being kept through this scene change.
						GameObject.DontDestroyOnLoad(eventData.atlas.gameObject);
						eventData.atlasSceneChangeAction = EventData.SceneChangeAction.Destroy;
					}
					else {
						// This atlas is being discarded this scene change.
						if(eventData.atlasSceneChangeAction == EventData.SceneChangeAction.Destroy)
							GameObject.Destroy(eventData.atlas.gameObject);
						eventData.atlasSceneChangeAction = EventData.SceneChangeAction.UnitysDefault;
						eventData.atlas = null;
					}
				}
				// Only the references are cleared; the textures themselves are not destroyed here.
				eventData.textures.Clear();
			}
		}
	}

	/// <summary>
	/// Unlike OnLoadNewScene, this destroys every atlas at once, whatever its scene-change action.
	/// </summary>
	public void DiscardAllTextures()
	{
		foreach(var kv in cachedEvents) {
			CachedJamEvent cachedEvent = kv.Value;
			JamEvent evnt = cachedEvent.Get();
			if(evnt != null && evnt.exists) {
				EventData eventData = eventDataDict[evnt.id];
				if(eventData.atlas != null) {
					GameObject.Destroy(eventData.atlas.gameObject);
					eventData.atlasSceneChangeAction = EventData.SceneChangeAction.UnitysDefault;
					eventData.atlas = null;
				}
				eventData.textures.Clear();
			}
		}
	}

	private void DestroyUnusedAtlases()
	{
		// Waiting until now to destroy the atlases ensures that
		// what they're being used for already updated to the new assets.
		// Otherwise there will be a frame where images that are using the atlas
		// will be white, because it tries using the texture of a null atlas.
		for(int i = 0; i < atlasesToDestroy.Count; i++) {
			GameObject.Destroy(atlasesToDestroy[i].gameObject);
		}
		atlasesToDestroy.Clear();
	}

	/// <summary>
	/// Per-event runtime state, stored in eventDataDict under the same key as the event's cache.
	/// </summary>
	class EventData
	{
		public UIAtlas atlas;
		/// <summary>
		/// Starts as UnitysDefault, the first enum member.
		/// </summary>
		public SceneChangeAction atlasSceneChangeAction;
		public Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
		/// <summary>
		/// Files still queued or waiting to retry; the atlas is built only when this list is empty.
		/// </summary>
		public List<FileDownload> downloads = new List<FileDownload>();

		public enum SceneChangeAction {
			UnitysDefault,
			DontDestroy,
			Destroy,
		}
	}
}

}
