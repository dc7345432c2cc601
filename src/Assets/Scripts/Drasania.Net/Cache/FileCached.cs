/*
 * Keeps one server item in memory and in a file. The item is read lazily from the file on first
 * use. A request goes through a TurboNet client that Poll drives, and OnResponse takes its result.
 * A usable response replaces the item, is written back to the file and is reported to every
 * waiting listener. A failed or unusable response starts a retry window and reports Failed,
 * ConnectionFailed or Retrying instead. Only one request runs at a time, and listeners added while
 * it runs join it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
    /// <summary>
    /// An item fetched from a TurboNet servlet and kept in a file. Refresh fetches it again once it is stale
    /// (and not sooner than retryAfterSeconds after a failure), RefreshNow at once; listeners hear how it ended.
    /// An item that isn't availableOffline is only read back from its file while it is still fresh.
    /// </summary>
    public abstract class FileCached<T> : Pollable where T : class
    {
        /// <summary>
        /// The default of 600 s means an item saved ten minutes earlier is stale. It is used both
        /// by isUpToDate and when deciding whether to read the file back.
        /// </summary>
        protected float staleAfterSeconds = 600f;
        /// <summary>
        /// After a failure, Refresh does nothing for this many seconds, measured on the UTC clock.
        /// RefreshNow ignores it.
        /// </summary>
        protected float retryAfterSeconds = 10f;
        /// <summary>
        /// Copied into a new dictionary for each request, so changes made while a request runs only
        /// affect the next one.
        /// </summary>
        protected readonly IDictionary<string, object> requestParameters = new Dictionary<string, object>();

        private readonly FileCacheType type;
        private readonly string filepath;
        private readonly bool encrypted;
        private readonly bool availableOffline;
        private readonly string servletPath;

        /// <summary>
        /// Listeners waiting for the request now running. All of them are told once and then
        /// dropped.
        /// </summary>
        private readonly List<FileCacheListener> listeners = new List<FileCacheListener>();
        /// <summary>
        /// Set before the file is read, so a missing or unreadable file is tried only once per
        /// instance.
        /// </summary>
        private bool loaded;
        private T item;
        /// <summary>
        /// Keeps isUpToDate false until the next successful response, even though Get still returns
        /// the old item.
        /// </summary>
        private bool markedOutOfDate;
        /// <summary>
        /// Non-null exactly while a request is in flight. Refresh, RefreshNow and Poll use it as
        /// the busy flag.
        /// </summary>
        private Client client;
        /// <summary>
        /// MinValue stands for no recent failure and is restored on every success.
        /// </summary>
        private DateTime lastFailureTime = DateTime.MinValue;

        protected FileCached(FileCacheType type, string filepath, bool encrypted, bool availableOffline, string servletPath)
        {
            this.type = type;
            this.filepath = filepath;
            this.encrypted = encrypted;
            this.availableOffline = availableOffline;
            this.servletPath = servletPath;
            lastRequestTime = DateTime.MinValue;
            lastSaveTime = DateTime.MinValue;
        }

        /// <summary>Server time of the last successful fetch.</summary>
        public DateTime lastSaveTime { get; private set; }

        /// <summary>When (UTC) the last request was sent.</summary>
        public DateTime lastRequestTime { get; private set; }

        public bool isUpToDate
        {
            get
            {
                // The file is loaded first, so an item read from it counts as current.
                Load();
                return item != null && !markedOutOfDate && TimeUtil.IsUpToDate(TimeUtil.serverTimeIfAvailable, lastSaveTime, staleAfterSeconds);
            }
        }

        public T Get()
        {
            Load();
            return item;
        }

        public bool HasItem()
        {
            // Calls Get, so this can trigger the first file read.
            return Get() != null;
        }

        public void MarkOutOfDate()
        {
            markedOutOfDate = true;
        }

        public void DeleteFile()
        {
            // The in-memory item stays, and the file is not read again, because loaded is already
            // set.
            Paths.DeleteSafely(filepath);
            markedOutOfDate = true;
        }

        public void Refresh(FileCacheListener listener = null)
        {
            // Nothing happens when no request is running and the item is fresh, or a failure
            // happened within retryAfterSeconds. In that case the listener is not registered and
            // gets no callback. For example, with a failure 5 s earlier and retryAfterSeconds 10,
            // the call returns at once.
            if (client == null && (isUpToDate || TimeUtil.IsUpToDate(DateTime.UtcNow, lastFailureTime, retryAfterSeconds)))
            {
                return;
            }
            RefreshNow(listener);
        }

        public void RefreshNow(FileCacheListener listener = null)
        {
            // A listener is added only once, and its cache is pointed here so polling the listener
            // drives this request.
            if (listener != null && !listeners.Contains(listener))
            {
                listeners.Add(listener);
                listener.cache = this;
            }
            // While a request runs, later calls only add their listener to it.
            if (client != null)
            {
                return;
            }

            TurboNet turboNet = TurboNet.instance;
            client = turboNet.IsAuthenticated() ? turboNet.InstantiateAuthenticatedClient() : turboNet.InstantiateClient();
            lastRequestTime = DateTime.UtcNow;
            // OnResponse runs from inside client.Poll, which this object's Poll or a listener's
            // Poll drives.
            client.SendRequest(servletPath, new Dictionary<string, object>(requestParameters), OnResponse);
        }

        public virtual void Poll()
        {
            if (client != null)
            {
                client.Poll();
            }
        }

        /// <summary>
        /// additionalData is null for a fresh server response and holds the saved GetAdditionalData
        /// value when read from the file. Exceptions are caught and logged by both callers.
        /// </summary>
        protected abstract T CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData);

        /// <summary>Called when a refresh brings a changed item.</summary>
        protected virtual void OnUpdatedCached(T item)
        {
            Debug.Log("Updated cached " + typeof(T).Name + " from " + servletPath);
        }

        /// <summary>Data saved beside the response and handed back to CreateItemFromDictionary when it is read from the file.</summary>
        protected virtual Dictionary<string, object> GetAdditionalData()
        {
            return null;
        }

        private void OnResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status)
        {
            // Cleared first, so a listener notified below can start a new refresh.
            client = null;
            if (success)
            {
                T newItem = null;
                try
                {
                    newItem = CreateItemFromDictionary(responseData, null);
                }
                catch (Exception e)
                {
                    // A parse exception is logged and leaves newItem null, which is handled as an
                    // invalid response.
                    Debug.LogException(e);
                }
                if (newItem != null)
                {
                    // The file is loaded before the new item is stored. Otherwise a later lazy
                    // Load would overwrite the new item with the older copy from the file.
                    Load();
                    // EqualityComparer<T>.Default uses IEquatable<T>, as CachedItem provides, when
                    // T implements it. Having no earlier item always counts as Updated.
                    bool updated = item == null || !EqualityComparer<T>.Default.Equals(item, newItem);
                    item = newItem;
                    markedOutOfDate = false;
                    lastFailureTime = DateTime.MinValue;
                    // Set before Save, because Save writes this value into the file.
                    lastSaveTime = TimeUtil.serverTimeIfAvailable;
                    Save(responseData);
                    if (updated)
                    {
                        OnUpdatedCached(item);
                    }
                    Notify(updated ? FileCacheFileStatus.Updated : FileCacheFileStatus.Unchanged, FileCacheStatus.Success, null);
                    return;
                }
                // A success without a usable item becomes an INVALID_RESPONSE failure, with a
                // message written into responseData for the listeners.
                status = ResponseStatus.INVALID_RESPONSE;
                responseData["errorMessage"] = "Invalid " + typeof(T).Name + " from " + servletPath;
            }

            lastFailureTime = DateTime.UtcNow;
            // Only WWW_ERROR maps to ConnectionFailed. Any other status is Failed, and becomes
            // Retrying when the cache is availableOffline and already holds an item.
            FileCacheStatus cacheStatus = status == ResponseStatus.WWW_ERROR ? FileCacheStatus.ConnectionFailed : FileCacheStatus.Failed;
            if (cacheStatus == FileCacheStatus.Failed && availableOffline && HasItem())
            {
                cacheStatus = FileCacheStatus.Retrying;
            }
            Notify(FileCacheFileStatus.Unchanged, cacheStatus, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
        }

        private void Notify(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
        {
            // The list is copied and cleared first, so listeners added during a callback wait for
            // the next request instead of hearing this result.
            var notified = new List<FileCacheListener>(listeners);
            listeners.Clear();
            foreach (FileCacheListener listener in notified)
            {
                listener.Notify(fileStatus, status, errorMessage);
            }
        }

        private void Save(IDictionary<string, object> responseData)
        {
            // The file holds the type name, the save time in server milliseconds, the raw response
            // and the subclass's additionalData. Load reads back saveTime, response and
            // additionalData.
            var file = new Dictionary<string, object>();
            file["type"] = type.ToString();
            file["saveTime"] = TimeUtil.DateTimeToServerMillis(lastSaveTime);
            file["response"] = responseData;
            file["additionalData"] = GetAdditionalData();
            try
            {
                if (encrypted)
                {
                    ZipUtil.SaveJSONEncrypted(file, filepath);
                }
                else
                {
                    JSON.SaveToFile(filepath, file);
                }
            }
            catch (Exception e)
            {
                // A failed write is only logged, and the new item stays in memory.
                Debug.LogWarning("Could not save " + filepath + ": " + e.Message);
            }
        }

        // Reads the file on first use, once the subclass's constructor has set it up.
        private void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            if (!File.Exists(filepath))
            {
                return;
            }
            try
            {
                Dictionary<string, object> file = encrypted ? ZipUtil.LoadJSONEncrypted(filepath) : JSON.LoadFromFile(filepath);
                DateTime saveTime = TimeUtil.ServerMillisToDateTime(file.GetRequiredValue<long>("saveTime"));
                // A cache that isn't availableOffline ignores a file older than staleAfterSeconds
                // and leaves item null. With 600 s, a file saved 15 minutes ago is skipped.
                if (!availableOffline && !TimeUtil.IsUpToDate(TimeUtil.serverTimeIfAvailable, saveTime, staleAfterSeconds))
                {
                    return;
                }
                item = CreateItemFromDictionary(file.GetRequiredValue<Dictionary<string, object>>("response"), file.GetValue<Dictionary<string, object>>("additionalData", null));
                // lastSaveTime is set from the file, so isUpToDate judges the age of the stored
                // copy.
                lastSaveTime = saveTime;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not read cache file " + filepath + ": " + e.Message);
            }
        }
    }
}
