using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The game event manager manages the cached game events, which it gets
	/// from the CachedGameEvents class.
	/// It provides an easy way to display textures and images for event popups
	/// and UI. It can display cached event content when offline.
	/// </summary>
	public class GameEventManager : Pollable
	{
		private FileCacheListener fileCacheListener;

		/// <summary>
		/// The event data class is an internal class for storing event information.
		/// This class keeps track of requested event files and stores the built textures.
		/// </summary>
		class EventData
		{
			public string category;
			public DateTime startDate;
			public DateTime endDate;

			/// <summary>
			/// Keyed by file name. Filled only by GetTexture with successfully loaded textures.
			/// </summary>
			public Dictionary<string, UIAtlas> atlases = new Dictionary<string, UIAtlas>();
			public Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

			/// <summary>
			/// Downloads still pending for this event. When the list empties after a success,
			/// atlases are built.
			/// </summary>
			public List<FileDownload> downloads = new List<FileDownload>();

			public List<string> files = new List<string>();

			public GameEvent gameEvent;
		}

		/// <summary>
		/// Keeps records of file downloads of resources for events.
		/// </summary>
		class FileDownload
		{
			public string category;
			public string name;
			public string url;
			public string path;

			public FileDownload(string category, string name, string url, string path)
			{
				this.category = category;
				this.name = name;
				this.url = url;
				this.path = path;
			}
		}

		/// <summary>
		/// Category, then atlas name, then definition. BuildAtlas needs an entry for the event's
		/// category.
		/// </summary>
		private Dictionary<string, Dictionary<string, GameEventAtlasDefinition>> atlasDefinitions =
			new Dictionary<string, Dictionary<string, GameEventAtlasDefinition>>();
		/// <summary>
		/// One entry per category, so a later event with the same category replaces the earlier
		/// one.
		/// </summary>
		private Dictionary<string, EventData> eventDataDict = new Dictionary<string, EventData>();
		private List<CachedJamEvent> updatedEvents = new List<CachedJamEvent>();

		/// <summary>
		/// Downloads run one at a time. While www is set, the head of this queue is the file it is
		/// fetching.
		/// </summary>
		private Queue<FileDownload> downloadQueue = new Queue<FileDownload>();
		/// <summary>
		/// Failed downloads waiting for the retry delay. Poll moves at most one back per call.
		/// </summary>
		private Queue<FileDownload> failedDownloadsQueue = new Queue<FileDownload>();

		// Try to redownload failed downloads after this many seconds
		private const float retryDownloadAfterSeconds = 10f;
		/// <summary>
		/// MinValue makes a retry due at the next Poll.
		/// </summary>
		private DateTime lastRedownloadTime;

		private WWW www;

		public GameEventManager()
		{
			this.cachedGameEvents = new CachedGameEvents(GameEventManager.cacheDirectory);
			this.fileCacheListener = new FileCacheListener(this.OnRefreshFinished);
			this.cachedGameEvents.RefreshNow(this.fileCacheListener);
			this.lastRedownloadTime = DateTime.MinValue;
		}

		/// <summary>
		/// The cached game events class which contains a list of game events.
		/// </summary>
		public CachedGameEvents cachedGameEvents { get; private set; }

		/// <summary>
		/// Creates the directory on every access, so callers can rely on it existing.
		/// </summary>
		private static string cacheDirectory
		{
			get
			{
				string directory = Path.Combine(Paths.AppTemporaryDataPath, "GameEvents");
				Directory.CreateDirectory(directory);
				return directory;
			}
		}
		private static string GetEventDirectory(string category)
		{
			string baseDirectory = GameEventManager.cacheDirectory;
			string directory = Path.Combine(baseDirectory, category);
			// Category comes from event data. Values such as "../x" or a rooted path, which
			// Path.Combine returns unchanged, would resolve outside the cache and are rejected.
			if (!IsInsideDirectory(baseDirectory, directory))
			{
				throw new ArgumentException("Invalid event category: " + category);
			}
			Directory.CreateDirectory(directory);
			return directory;
		}

		/// <summary>
		/// Returns true if the given path lies below the given directory.
		/// </summary>
		private static bool IsInsideDirectory(string directory, string path)
		{
			// The trailing separator stops a sibling such as "GameEvents2" from passing as inside
			// "GameEvents". The ordinal match is case-sensitive.
			string basePath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
		}

		/// <summary>
		/// Returns true if the event category maps to a folder inside the cache directory.
		/// </summary>
		private static bool IsValidCategory(string category)
		{
			string baseDirectory = GameEventManager.cacheDirectory;
			// Same check as GetEventDirectory, but returns false instead of throwing.
			return IsInsideDirectory(baseDirectory, Path.Combine(baseDirectory, category));
		}

		/// <summary>
		/// Returns the texture cache key for the texture with the given name
		/// for the event with the given identifier.
		/// </summary>
		private static string GetTextureCacheId(String eventId, String name)
		{
			return "eventId" + eventId + "|name" + name;
		}

		/// <summary>
		/// Adds a new sprite atlas definition to be loaded in the atlas.
		/// </summary>
		public void AddAtlasDefinition(GameEventAtlasDefinition atlas)
		{
			if (!this.atlasDefinitions.ContainsKey(atlas.category))
			{
				this.atlasDefinitions[atlas.category] = new Dictionary<string, GameEventAtlasDefinition>();
			}
			// A later definition with the same category and name replaces the earlier one.
			this.atlasDefinitions[atlas.category][atlas.name] = atlas;
		}

		/// <summary>
		/// If we have any event with the given category.
		/// </summary>
		public bool HasEvent(string category)
		{
			return this.eventDataDict.ContainsKey(category);
		}

		/// <summary>
		/// Returns true if the event with the given category is known and the
		/// current time is between its start and end times.
		/// </summary>
		public bool IsEventActive(string category)
		{
			if (this.HasEvent(category))
			{
				EventData eventData = this.eventDataDict[category];
				// Both bounds are inclusive.
				return TimeUtil.serverTimeIfAvailable >= eventData.startDate &&
					TimeUtil.serverTimeIfAvailable <= eventData.endDate;
			}
			return false;
		}

		/// <summary>
		/// This is called when the cached game events are refreshed.
		/// </summary>
		private void OnRefreshFinished(FileCacheFileStatus fileStatus, FileCacheStatus status,
			String errorMessage)
		{
			switch (status)
			{
				// Retrying and any other status leave the current data untouched.
				case FileCacheStatus.Retrying:
					break;
				case FileCacheStatus.Success:
					if (fileStatus == FileCacheFileStatus.Updated)
					{
						GameEvents events = this.cachedGameEvents.Get();

						// Delete events that are no longer available
						foreach (KeyValuePair<string, EventData> eventPair in this.eventDataDict)
						{
							// Events missing from the new list lose their textures and folder.
							if (!events.events.Any(ge => ge.Equals(eventPair.Value.gameEvent)))
							{
								this.DiscardTextures(eventPair.Value);
								string directory = GetEventDirectory(eventPair.Value.category);
								Paths.DeleteFilesInFolder(directory);
								Directory.Delete(directory, true);
							}
						}

						// Update events
						this.eventDataDict.Clear();
						this.downloadQueue.Clear();
						this.failedDownloadsQueue.Clear();
						if (this.www != null)
						{
							this.www.Dispose();
							this.www = null;
						}
						foreach (GameEvent evnt in events.events)
						{
							this.UpdateEvent(evnt);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Updates the event data from the given game event and starts
		/// downloading its files.
		/// </summary>
		private void UpdateEvent(GameEvent evnt)
		{
			// An invalid category is skipped with a warning rather than thrown, so the remaining
			// events still load.
			if (!IsValidCategory(evnt.category))
			{
				Debug.LogWarning("Invalid event category: " + evnt.category);
				return;
			}

			EventData eventData = new EventData()
			{
				category = evnt.category,
				files = evnt.files,
				startDate = evnt.startDate,
				endDate = evnt.endDate,
				gameEvent = evnt
			};
			this.eventDataDict[evnt.category] = eventData;

			foreach (string name in eventData.files)
			{
				this.DownloadFile(eventData, evnt, name, false);
			}
		}

		/// <summary>
		/// Downloads the file with the given name for the event. If isRetry is
		/// true, the file is treated as a redownload.
		/// </summary>
		private void DownloadFile(EventData eventData, GameEvent evnt, string name, bool isRetry)
		{
			string directory = GetEventDirectory(eventData.category);

			// Construct the local file path
			string path = Path.Combine(directory, name);
			// File names come from event data, so names that escape the event folder are rejected.
			if (!IsInsideDirectory(directory, path))
			{
				Debug.LogWarning("Invalid event file name: " + name);
				return;
			}

			// Construct the URL
			string quality = Platform.GetTextureQualityText();

			string fileURL;
			// Key example: name "banner.png" with quality text q looks up "banner.png-q". If there
			// is no URL for that quality, nothing is queued.
			if (evnt.fileUrls.TryGetValue(name + "-" + quality, out fileURL))
			{
				this.AddDownload(new FileDownload(eventData.category, name, fileURL, path), isRetry);
			}
		}

		/// <summary>
		/// Downloads any tentatively missing files. If isRetry is true, it treats
		/// the files as redownloads.
		/// </summary>
		public void DownloadMissingFiles(bool isRetry)
		{
			GameEvents events = this.cachedGameEvents.Get();

			foreach (GameEvent evnt in events.events)
			{
				if (!IsValidCategory(evnt.category))
				{
					continue;
				}
				string directory = GetEventDirectory(evnt.category);
				// Relies on UpdateEvent having created an entry for every valid category.
				EventData eventData = this.eventDataDict[evnt.category];

				foreach (string name in evnt.files)
				{
					string filePath = Path.Combine(directory, name);
					// Skips files already on disk or already pending for this event.
					if (!File.Exists(filePath) && !eventData.downloads.Any(dl => dl.path == filePath))
					{
						this.DownloadFile(eventData, evnt, name, isRetry);
					}
				}
			}
		}

		/// <summary>
		/// Adds a new unique file download to the queue.
		/// </summary>
		private void AddDownload(FileDownload download, bool isRetry)
		{
			// Deduplicated by category and name across both queues, so a file is never queued
			// twice.
			if (this.downloadQueue.Any(d => d.category == download.category && d.name == download.name))
			{
				// Already in queue
				return;
			}
			if (this.failedDownloadsQueue.Any(d => d.category == download.category && d.name == download.name))
			{
				// Already in failed downloads queue
				return;
			}

			EventData eventData = this.eventDataDict[download.category];
			// Retries wait in the failed queue for the retry delay instead of starting at once.
			if (isRetry)
			{
				this.failedDownloadsQueue.Enqueue(download);
			}
			else
			{
				this.downloadQueue.Enqueue(download);
			}
			// FinishedFileDownload removes the entry again. A failed download keeps its entry, so
			// DownloadMissingFiles does not queue it twice.
			eventData.downloads.Add(download);
		}

		/// <summary>
		/// Gets called once per frame to update data.
		/// </summary>
		public void Poll()
		{
			// Refresh the event data
			this.cachedGameEvents.Refresh(this.fileCacheListener);
			this.fileCacheListener.Poll();

			this.updatedEvents.Clear();

			// Update the current download
			this.UpdateWWW();

			// Try downloading failed resources again
			if (this.failedDownloadsQueue.Count > 0 &&
				!TimeUtil.IsUpToDate(DateTime.UtcNow, this.lastRedownloadTime, retryDownloadAfterSeconds))
			{
				// Restarting the timer makes the next failed download wait again.
				this.lastRedownloadTime = DateTime.UtcNow;
				FileDownload download = this.failedDownloadsQueue.Dequeue();
				this.downloadQueue.Enqueue(download);
			}
		}

		/// <summary>
		/// Updates the current WWW object with any potentially new data.
		/// </summary>
		private void UpdateWWW()
		{
			try
			{
				if (this.www != null)
				{
					String wwwError = this.www.error;
					bool isDone = this.www.isDone;

					// Feature: Debug setting to make a random percent of download operations fail
					if (isDone && UnityEngine.Random.Range(0.0f, 1.0f) <= DebugSettings.instance.httpFailureRate)
					{
						wwwError = "Debug failed download";
						isDone = false;
					}

					// This WWW request is finished
					if (wwwError != null)
					{
						// Download error, let's try again later
						Debug.LogWarning(wwwError);
						FileDownload failedDownload = this.downloadQueue.Dequeue();
						this.failedDownloadsQueue.Enqueue(failedDownload);
						this.www = null;
					}
					else if (isDone)
					{
						FileDownload successfulDownload = this.downloadQueue.Dequeue();
						// After a success, the next failed download may retry at the next Poll
						// without waiting.
						this.lastRedownloadTime = DateTime.MinValue;
						this.FinishedFileDownload(successfulDownload);
						this.www = null;
					}
				}
				else
				{
					if (this.downloadQueue.Count > 0)
					{
						// Peek, not Dequeue: the entry stays at the head until its request
						// finishes or fails.
						this.www = new WWW(this.downloadQueue.Peek().url);
					}
				}
			}
			catch (Exception exception)
			{
				// The queue entry is not dequeued here, so the next Poll requests the same URL
				// again.
				this.www = null;
				BugReportUtil.SendReport("GameEventManager_DownloadResource",
					"Failed to download resource", exception, null);
			}
		}

		/// <summary>
		/// This gets called after a file is downloaded.
		/// </summary>
		private void FinishedFileDownload(FileDownload download)
		{
			File.WriteAllBytes(download.path, this.www.bytes);

			EventData eventData = this.eventDataDict[download.category];
			eventData.downloads.Remove(download);
			if (eventData.downloads.Count == 0)
			{
				// All resources have been downloaded, build atlases
				if (!this.BuildAtlas(eventData))
				{
					// Something went wrong, redownload missing files
					if (this.failedDownloadsQueue.Count == 0)
					{
						this.lastRedownloadTime = DateTime.UtcNow;
					}
					this.DownloadMissingFiles(true);
				}
			}
		}

		/// <summary>
		/// Attempt to build the atlas defined for the given event data.
		/// </summary>
		private bool BuildAtlas(EventData eventData)
		{
			try
			{
				// Example: a maxTextureSize of 8192 gives 4096, and 512 gives 1024.
				int atlasSize = Mathf.Clamp(SystemInfo.maxTextureSize, 1024, 4096);

				string directory = GetEventDirectory(eventData.category);
				// A category with no atlas definitions throws here and ends as false through the
				// catch.
				Dictionary<string, GameEventAtlasDefinition> atlasDict = this.atlasDefinitions[eventData.category];
				foreach (KeyValuePair<string, GameEventAtlasDefinition> entry in atlasDict)
				{
					string pngPath = Paths.Combine(directory, entry.Key + ".png");
					string jsonPath = Paths.Combine(directory, entry.Key + ".json");

					// Old outputs are deleted first so a failed build leaves no stale atlas
					// behind.
					Paths.DeleteSafely(pngPath);
					Paths.DeleteSafely(jsonPath);

					// Create the image
					List<Texture2D> textures = new List<Texture2D>();
					MutableDictionary.Array spriteDescriptions = new MutableDictionary.Array();
					bool loadError = false;
					for (int i = 0; i < eventData.files.Count; ++i)
					{
						string name = eventData.files[i];
						if (entry.Value.spriteNames.Contains(name))
						{
							string path = Paths.Combine(directory, name);
							// A 1x1 placeholder. LoadImage resizes it to the image.
							Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
							if (texture.LoadImage(File.ReadAllBytes(path)))
							{
								textures.Add(texture);

								MutableDictionary spriteDescription = new MutableDictionary();
								spriteDescription["name"] = name;
								spriteDescriptions.Add(spriteDescription);
							}
							else
							{
								// Invalid image!
								Debug.LogError("Failed to load image " + path);
								// Deleting the bad file lets DownloadMissingFiles fetch it again.
								Paths.DeleteSafely(path);
								UnityEngine.Object.Destroy(texture);
								loadError = true;
							}
						}
					}
					// Atlases written for earlier definitions stay on disk.
					if (loadError)
					{
						foreach (Texture2D loadedTexture in textures)
						{
							UnityEngine.Object.Destroy(loadedTexture);
						}
						return false;
					}
					// Load into an atlas and write to disk
					Texture2D atlasTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
					// Rects come back in input order, and both lists were filled in the same loop,
					// so rects[i] belongs to spriteDescriptions[i]. Values are normalised to 0..1.
					Rect[] rects = atlasTexture.PackTextures(textures.ToArray(), 1, atlasSize);
					for (int i = 0; i < rects.Length; ++i)
					{
						MutableDictionary spriteDescription = (MutableDictionary)spriteDescriptions[i];
						Rect rect = rects[i];
						spriteDescription["x"] = rect.x;
						// Flips y from a bottom-left to a top-left origin. Example: y 0.1 and
						// height 0.2 give 0.7.
						spriteDescription["y"] = 1 - rect.y - rect.height;
						spriteDescription["w"] = rect.width;
						spriteDescription["h"] = rect.height;
					}
					File.WriteAllBytes(pngPath, atlasTexture.EncodeToPNG());
					UnityEngine.Object.Destroy(atlasTexture);
					foreach (Texture2D packedTexture in textures)
					{
						UnityEngine.Object.Destroy(packedTexture);
					}

					// Write atlas data
					MutableDictionary rootDictionary = new MutableDictionary();
					rootDictionary["sprites"] = spriteDescriptions;
					rootDictionary.SaveToFile(jsonPath);
				}

				return true;
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
				return false;
			}
		}

		/// <summary>
		/// Creates the texture object from a downloaded file.
		/// </summary>
		private Texture2D BuildTexture(string category, string name)
		{
			// Load the new texture
			string directory = GetEventDirectory(category);
			string path = Path.Combine(directory, name);

			// A missing file starts a normal download pass and returns null. A later GetTexture
			// call picks the file up.
			if (!File.Exists(path))
			{
				this.DownloadMissingFiles(false);
				return null;
			}

			Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
			try
			{
				if (!texture.LoadImage(File.ReadAllBytes(path)))
				{
					throw new Exception("Failed to load image " + path);
				}
			}
			catch (Exception exception)
			{
				// This can happen on some devices if the file was corrupted!
				// Just delete the file and redownload it
				Debug.LogException(exception);
				Paths.DeleteSafely(path);
				// Queued as a retry, so the redownload waits for the retry delay.
				this.DownloadMissingFiles(true);
				return null;
			}
			return texture;
		}

		/// <summary>
		/// Gets a texture from the downloaded files, or attempts to download them.
		/// </summary>
		public Texture2D GetTexture(string category, string name)
		{
			EventData eventData = null;
			// Unknown category: returns null without starting any download.
			if (!this.eventDataDict.TryGetValue(category, out eventData))
			{
				return null;
			}
			Texture2D texture = null;
			if (!eventData.textures.TryGetValue(name, out texture))
			{
				texture = this.BuildTexture(category, name);
				// Only loaded textures are cached, so a null result is tried again on the next
				// call.
				if (texture != null)
				{
					eventData.textures.Add(name, texture);
				}
			}
			return texture;
		}

		/// <summary>
		/// Destroys all textures in the cache for the given event data.
		/// </summary>
		private void DiscardTextures(EventData eventData)
		{
			foreach (KeyValuePair<string, UIAtlas> entry in eventData.atlases)
			{
				UnityEngine.Object.Destroy(entry.Value.gameObject);
			}
			eventData.textures.Clear();
			eventData.atlases.Clear();
		}
	}
}
