/*
 * Fetches player profile pictures and delivers them through callbacks, keeping up to 50 per-user
 * downloads in a static recently-used cache backed by PNG files on disk. Callers get a result at
 * once when a fresh picture is already loaded or stored, or when there is nothing to fetch;
 * otherwise a Listener is queued and answered later inside Poll. Poll also steps every cached
 * AvatarDownload, evicts idle entries untouched for five minutes, and retries failed downloads one
 * at a time with a gap between starts. Upload and clear go through a lazily created authenticated
 * client, then drop the local user's cached and stored picture so the next request downloads it
 * again.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;

public class AvatarManager : Pollable
{
    public struct Size
    {
        public int width;
        public int height;
        
        public Size(int w, int h)
        {
            this.width = w;
            this.height = h;
        }
    }
    
    /// <summary>
    /// Idle cache entries not requested within this span are evicted by Poll.
    /// </summary>
    private static readonly TimeSpan timeLimitOnStorageCacheSinceLastAccess = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A picture counts as fresh for two hours after its last download or file write; an older one
    /// triggers a new download.
    /// </summary>
    private static readonly TimeSpan timeLimitTilNextDownload = TimeSpan.FromHours(2);
    /// <summary>
    /// Minimum gap between starting two retries of failed downloads in Poll.
    /// </summary>
    private static readonly TimeSpan intervalBetweenDownloadAttempts = TimeSpan.FromSeconds(8);
    
    /// <summary>
    /// Cap on cache entries; AddToCache evicts the least recently used one beyond it.
    /// </summary>
    private static readonly int maxCachedAvatars = 50;
    /// <summary>
    /// Static, so every AvatarManager instance shares one cache keyed by user id.
    /// </summary>
    private static Dictionary<string, AvatarDownload> cache = new Dictionary<string, AvatarDownload>();
    /// <summary>
    /// Recency order of cache keys, most recent first; each AvatarDownload keeps its own node so it
    /// can be moved to the front without a search.
    /// </summary>
    private static LinkedList<string> cacheKeys = new LinkedList<string>();
    
    /// <summary>
    /// The retry in progress; only one failed download is retried at a time.
    /// </summary>
    private AvatarDownload currentRedownload;
    private AuthenticatedClient client;
    /// <summary>
    /// Starts at construction time, so the first retry cannot begin until eight seconds later.
    /// </summary>
    private DateTime lastRedownload = DateTime.UtcNow;
    /// <summary>
    /// Failed downloads waiting for a retry, in order; redownloadUserIds mirrors its contents so a
    /// user is queued only once.
    /// </summary>
    private Queue<AvatarDownload> redownloadQueue = new Queue<AvatarDownload>();
    private HashSet<string> redownloadUserIds = new HashSet<string>();
    /// <summary>
    /// Pending requests completed by Poll; each is removed once its callback has run.
    /// </summary>
    private List<Listener> listeners = new List<Listener>();
    private TwitterRequestHandler twitterRequests = new TwitterRequestHandler();
    
    /// <summary>
    /// True while any failed download still waits in the retry queue.
    /// </summary>
    public bool isRetrying { get { return redownloadQueue.Count > 0; } }
    
    /// <summary>
    /// Requested picture edge in pixels, chosen from the device's wanted quality: High gives 180,
    /// Medium 130, anything else 90.
    /// </summary>
    public static Size pictureSize
    {
        get
        {
            if (Platform.device.wantedQuality == Platform.Device.Quality.High)
                return new Size(180, 180);
            else if (Platform.device.wantedQuality == Platform.Device.Quality.Medium)
                return new Size(130, 130);
            else
                return new Size(90, 90);
        }
    }
    
    public AvatarManager()
    {
    }

    /// <summary>
    /// Puts the download at the front of the recency list and stores its node on it. Adding a 51st
    /// user evicts the tail entry; that entry's node then belongs to no list, which Poll's listener
    /// loop checks to notice evictions.
    /// </summary>
    private static void AddToCache(AvatarDownload avatar)
    {
        var userId = avatar.profile.userId;
        cache[userId] = avatar;
        avatar.positionInCache = cacheKeys.AddFirst(userId);

        if (cacheKeys.Count > maxCachedAvatars)
        { // free the oldest cached avatar
            cache.Remove(cacheKeys.Last.Value);
            cacheKeys.RemoveLast();
        }
    }
    
    /// <summary>
    /// Folders under the social pictures path holding &lt;id&gt;.png files, read by
    /// GetFacebookAvatar and GetTwitterAvatar before they go to the network.
    /// </summary>
    private string facebookPicturePath { get { return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "facebook")); } }
    private string twitterPicturePath { get { return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "twitter")); } }
	
    /// <summary>
    /// Shows a texture over a sprite using a UITexture. With no UITexture passed, it reuses a
    /// sibling named after the sprite plus "_texture", or creates one matching the sprite's
    /// position, layer and size, with a copy of its material and one higher depth so it draws on
    /// top. A null texture clears and hides the UITexture; otherwise the texture is assigned and
    /// shown.
    /// </summary>
    public static void SetPicture(Texture2D newTexture, UISprite oldSprite, UITexture uiTexture = null)
    {
        if (uiTexture == null && oldSprite != null)
        {
            var parent = oldSprite.transform.parent;
            if (parent != null)
            {
                // Looking the sibling up by name keeps repeated calls from creating a new object
                // each time.
                var textureTransform = parent.FindChild(oldSprite.name + "_texture");
                if (textureTransform != null)
                    uiTexture = textureTransform.GetComponent<UITexture>();
                else
                {
                    var go = new GameObject(oldSprite.name + "_texture");                    
                    GameObjectTools.AddChild(parent, go.transform);
                    go.transform.localPosition = oldSprite.transform.localPosition;
                    go.layer = oldSprite.gameObject.layer;
                    
                    uiTexture = go.AddComponent<UITexture>();
                    uiTexture.width = oldSprite.width;
                    uiTexture.height = oldSprite.height;
                    // A copy, so the sprite's own material is left unchanged.
                    uiTexture.material = new Material(oldSprite.material);
                    uiTexture.depth = oldSprite.depth + 1;
                }
            }
        }
        
        if (newTexture == null)
        {
            if (uiTexture != null)
            {
                uiTexture.mainTexture = null;
                uiTexture.enabled = false;
            }
        }
        else
        {
            uiTexture.mainTexture = newTexture;
            uiTexture.enabled = true;
        }
    }
   
    /// <summary>
    /// A null user id yields an empty Avatar at once. Otherwise the user's cache entry is reused
    /// and moved to the front, or created, which may load a fresh stored PNG. An idle entry
    /// downloaded within two hours answers now; otherwise a Listener is queued, a download is
    /// started, and Poll runs the callback once the entry is idle again.
    /// </summary>
    public void GetAvatar(Profile profile, Action<Avatar> callback)
    {
        AvatarDownload download = null;
        var userId = profile.userId;
        
        if (userId == null)
        {
            callback(new Avatar());
            return;
        }   
        
        if (cache.ContainsKey(userId))
        {
            download = cache[userId];
            // Removing and re-adding the same node moves it to the front while the reference
            // stored on the download stays valid.
            cacheKeys.Remove(download.positionInCache);
            cacheKeys.AddFirst(download.positionInCache);
        }
        else
        {
            download = new AvatarDownload(profile);
            AddToCache(download);
        }   
        
        // Stamping the access time keeps Poll from evicting an entry that is still being asked
        // for.
        download.lastAccess = DateTime.UtcNow;
        
        // A new entry built from a PNG written an hour ago has lastDownload one hour back and
        // passes; with no file, lastDownload is MinValue and a download starts.
        if (download.state == AvatarDownload.State.Idle && TimeUtil.IsUpToDate(DateTime.UtcNow, download.lastDownload, timeLimitTilNextDownload))
        {
            callback(download.GetAvatar());
        }
        else
        {
            listeners.Add(new Listener(download, callback));
            // Download returns early if one is already running, so several listeners can wait on a
            // single request.
            download.Download();
        }
    }
    
    /// <summary>
    /// Serves a readable stored PNG from the facebook folder, else queues a Graph picture request
    /// sized by pictureSize. The request asks for a redirect, which Poll follows before decoding
    /// the image.
    /// </summary>
    public void GetFacebookAvatar(string facebookId, Action<Avatar> callback)
    {
        var path = Path.Combine(facebookPicturePath, facebookId + ".png");
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            // The 1x1 size is only a starting point: LoadImage resizes the texture to the decoded
            // image, and returns false for unreadable bytes, in which case the code falls through
            // to the network.
            var texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            if (texture.LoadImage(bytes))
            {
                callback(new Avatar(texture, false));
                return;
            }
        }
        
        var size = pictureSize;
        var www = new WWW("http://graph.facebook.com/v2.2/" + facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
        listeners.Add(new Listener(www, callback));
    }

    /// <summary>
    /// Returns an empty Avatar unless logged in with Twitter credentials. Otherwise it tries the
    /// stored PNG, then asks the users/show endpoint for the profile image URL and queues a request
    /// for it; a failed call or missing field gives an empty Avatar.
    /// </summary>
    public void GetTwitterAvatar(string twitterId, Action<Avatar> callback)
    {
        if (!MonoSingleton<TurboNet>.instance.IsLoggedIn<TwitterCredentials>())
        {
            callback(new Avatar());
            return;
        }
        
        string path = Path.Combine(twitterPicturePath, twitterId + ".png");
        
        if (File.Exists(path))
        {
            byte[] bytes = File.ReadAllBytes(path);
            Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            if (texture.LoadImage(bytes))
            {
                callback(new Avatar(texture, false));
                return;
            }
        }        

        // The response arrives only while twitterRequests is polled, which Poll does.
        twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + twitterId, null, delegate(bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
        {
            if (success && dictionary != null)
            {
                try
                {
                    string pictureUrl = dictionary.GetRequiredValue<string>("profile_image_url");
                    // Dropping "_normal" from the file name requests the full-size image rather
                    // than the small variant.
                    pictureUrl = pictureUrl.Replace("_normal.", ".");
                    var www = new WWW(pictureUrl);
                    listeners.Add(new Listener(www, callback));
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    callback(new Avatar());
                }
            }
            else
            {
                callback(new Avatar());
            }
        });
    }
    
    /// <summary>
    /// Queues a listener with no request; Poll answers it with an empty Avatar on its next pass.
    /// </summary>
    public void GetGameCircleAvatar(Action<Avatar> callback)
    {
        listeners.Add(new Listener(callback));
    }
    
    /// <summary>
    /// Uses the signed-in player's high-resolution avatar URL, falling back to the standard one;
    /// when not signed in or no URL exists, Poll later answers with an empty Avatar.
    /// </summary>
    public void GetGooglePlayAvatar(Action<Avatar> callback)
    {
        if (!PlayGameServices.isSignedIn())
        {
            listeners.Add(new Listener(callback));
            return;
        }
        
        GPGPlayerInfo playerInfo = PlayGameServices.getLocalPlayerInfo();
        string pictureUrl = playerInfo.avatarUrlHiRes ?? playerInfo.avatarUrl;
        
        if (!string.IsNullOrEmpty(pictureUrl))
        {    
            var www = new WWW(pictureUrl);
            listeners.Add(new Listener(www, callback));
        }
        else
        {       
            listeners.Add(new Listener(callback));
        }
    }
    
    /// <summary>
    /// Like GetGameCircleAvatar, this always ends in an empty Avatar from Poll.
    /// </summary>
    public void GetGameCenterAvatar(Action<Avatar> callback)
    {
        listeners.Add(new Listener(callback));
    }
    
    /// <summary>
    /// Encodes the texture as PNG and sends it through the authenticated client, created on first
    /// use and reused after. The client's callbacks only fire while Poll polls it. On success the
    /// local user's cached and stored picture is removed so the next GetAvatar downloads the new
    /// one; a failure passes on only the error text.
    /// </summary>
    public void UploadAvatar(Texture2D texture, Action onSuccess, Action<string> onFailure)
    {
        client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
        var bytes = texture.EncodeToPNG();
        
        client.UploadAvatar(bytes,
            onSuccess: () =>
            {
                RemoveUserAvatar();
                if (onSuccess != null)
                    onSuccess();
            },
            onFailure: (status, error) =>
            {
                if (onFailure != null)
                    onFailure(error);
            });
    }
    
    /// <summary>
    /// Same flow as UploadAvatar, but asks the server to clear the avatar.
    /// </summary>
    public void ClearAvatar(Action onSuccess, Action<string> onFailure)
    {
        client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
        
        client.ClearAvatar(
            onSuccess: () =>
            {
                RemoveUserAvatar();
                if (onSuccess != null)
                    onSuccess();
            },
            onFailure: (status, error) =>
            {
                if (onFailure != null)
                    onFailure(error);
            });
    }
    
    /// <summary>
    /// Drops the logged-in user's cache entry and stored PNG. Removing the key detaches its node,
    /// so a listener still holding the old download counts it as evicted and is answered in Poll.
    /// </summary>
    private void RemoveUserAvatar()
    {
        var user = MonoSingleton<TurboNet>.instance.user;
        if (user != null)
        {
            if (cache.ContainsKey(user.userId))
            {
                cache.Remove(user.userId);
                cacheKeys.Remove(user.userId);
            }
            
            string path = AvatarDownload.GetPicturePath(user.userId);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
        
    /// <summary>
    /// Does nothing while a scene loads. Request handlers are polled first so pending responses
    /// land, then cached downloads are stepped and evicted, then retries run, then listeners are
    /// resolved, so a download that finishes in this call reaches its callbacks in the same call.
    /// </summary>
    public void Poll()
    {
        if (SceneLoader.isLoading)
            return;
        
        twitterRequests.Poll();
        
        if (client != null)
            client.Poll();

        //clean up old avatars
        {
            // Walks from most to least recent, saving Next first because the current node may be
            // removed.
            var node = cacheKeys.First;    
            while (node!=null)
            {
                var nextNode = node.Next;
                var userId = node.Value;
                var avatar = cache[userId];
                avatar.Poll();

                // A failed entry is queued for retry once; the id set prevents duplicates while it
                // waits.
                if (avatar.state == AvatarDownload.State.Error && !redownloadUserIds.Contains(userId))
                {
                    redownloadUserIds.Add(userId);
                    redownloadQueue.Enqueue(avatar);
                }
                
                // Only an idle entry not requested for five minutes is evicted; downloading or
                // failed ones stay.
                if (avatar.state == AvatarDownload.State.Idle && !TimeUtil.IsUpToDate(DateTime.UtcNow, avatar.lastAccess, timeLimitOnStorageCacheSinceLastAccess))
                {
                    cacheKeys.Remove(node);
                    cache.Remove(userId);
                }
                
                node = nextNode;
            }
        }

        //redownload
        if (redownloadQueue.Count > 0)
        {
            // A retry starts only when none is running and at least eight seconds have passed
            // since the last start.
            if (currentRedownload == null && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRedownload, intervalBetweenDownloadAttempts))
            {
                // Peek, not Dequeue: the entry stays at the head until its outcome is known.
                currentRedownload = redownloadQueue.Peek();
                currentRedownload.Download();
                lastRedownload = DateTime.UtcNow;
            }
            
            if (currentRedownload != null)
            {
                var state = currentRedownload.state;
                var userId = currentRedownload.profile.userId;
                
                // Success, or the entry having been evicted meanwhile, ends the retry; resetting
                // lastRedownload to MinValue lets the next queued retry start on the following
                // poll without waiting.
                if (state == AvatarDownload.State.Idle || !cache.ContainsKey(userId))
                {
                    redownloadUserIds.Remove(userId);
                    redownloadQueue.Dequeue();
                    lastRedownload = DateTime.MinValue;
                    currentRedownload = null;
                }
                else if (state == AvatarDownload.State.Error)
                {
                    // A repeat failure moves the entry to the back so other failed users get a
                    // turn; the eight-second gap still applies because lastRedownload keeps its
                    // start time.
                    redownloadQueue.Dequeue();
                    redownloadQueue.Enqueue(currentRedownload);
                    currentRedownload = null;
                }
            }
        }

        //process listeners
        for (int i = 0; i < listeners.Count; ++i)
        {
            var listener = listeners[i];           
            if (listener.isAvatar)
            {
                var avatar = listener.avatar;
                // The cache walk above only polls downloads still in the cache, so an evicted one
                // is polled here; for it an Error also completes the listener, since evicted
                // entries are never queued for retry.
                var evicted = avatar.positionInCache.List == null;
                if (evicted)
                    avatar.Poll();
                if (avatar.state == AvatarDownload.State.Idle || (evicted && avatar.state == AvatarDownload.State.Error))
                {
                    listener.callback(avatar.GetAvatar());
                    // Decrementing i after RemoveAt keeps the element that shifts into slot i from
                    // being skipped.
                    listeners.RemoveAt(i--);
                }
            }
            else if (listener.isWWW)
            {
                WWW www = listener.www;
                if (www.isDone)
                {                                                           
                    // A redirect reply is followed by swapping in a request for the Location
                    // header; the listener stays in the list for later passes.
                    if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 302 Found")
                    {
                        listener.www = new WWW(www.responseHeaders["LOCATION"]);
                    }                    
                    else
                    {                    
                        // Any request error gives an empty Avatar; otherwise the decoded texture
                        // is passed with hasChosenAvatar false.
                        if (www.error != null)
                            listener.callback(new Avatar());
                        else
                            listener.callback(new Avatar(www.texture, false));
                            
                        listeners.RemoveAt(i--);
                    }
                }
            }
            else
            {
                // Listeners created with only a callback land here and get an empty Avatar.
                listener.callback(new Avatar());
                listeners.RemoveAt(i--);
            }
        }
    }
    
    /// <summary>
    /// For an authenticated user who has not chosen an avatar, copies a picture from a linked
    /// service to the server. It first fetches the user's own avatar; if the server reports none
    /// chosen, it takes a picture from the first matching credential type and uploads it. A skipped
    /// run, no matching service, an empty picture, or an upload success or failure all end in
    /// onFinish.
    /// </summary>
    public void UploadSocialAvatar(Action onFinish)
    {
        var turbo = MonoSingleton<TurboNet>.instance;
        if (!turbo.IsAuthenticated() || MonoSingleton<PrivateProfile>.instance.hasChosenAvatar)
        {
            onFinish();
            return;
        }
        
        PublicProfile me = PublicProfile.GetMe();
        Action<Avatar> setAvatar = delegate(Avatar avatar)
        {
            if (avatar.texture == null)
            {
                onFinish();
            }
            else
            {
                UploadAvatar(avatar.texture,
                    onSuccess: () =>
                    {
                        Debug.Log("Avatar uploaded");
                        // Recording the choice locally and saving it stops later calls from
                        // uploading again.
                        MonoSingleton<PrivateProfile>.instance.hasChosenAvatar = true;
                        MonoSingleton<PrivateProfile>.instance.UpdateModificationDateAndSave();
                        onFinish();
                    },
                    onFailure: (error) =>
                    {
                        Debug.LogWarning("Avatar upload failed:" + error);
                        onFinish();
                    });
            }
        };
        
        GetAvatar(me, delegate(Avatar avatar)
        {
            if (avatar.hasChosenAvatar == false)
            {
                var user = MonoSingleton<TurboNet>.instance.user;

                if (user.IsLoggedIn<FacebookCredentials>())
                {
                    GetFacebookAvatar(user.GetCredentials<FacebookCredentials>().facebookId, setAvatar);
                    return;
                }
                else if (user.IsLoggedIn<TwitterCredentials>())
                {
                    GetTwitterAvatar(user.GetCredentials<TwitterCredentials>().twitterId, setAvatar);
                    return;
                }
                else if (user.IsLoggedIn<GameCircleCredentials>())
                {
                    GetGameCircleAvatar(setAvatar);
                    return;
                }
                else if (user.IsLoggedIn<GooglePlayCredentials>())
                {
                }
                else if (user.IsLoggedIn<GameCenterCredentials>())
                {
                    GetGameCenterAvatar(setAvatar);
                    return;
                }
            }
            
            onFinish();
        });
    }
    
    /// <summary>
    /// A pending request of one of three kinds, told apart by which field is set: a cached
    /// download, a web request, or neither, which Poll answers with an empty Avatar.
    /// </summary>
    private class Listener
    {
        /// <summary>
        /// Not read-only because Poll replaces it with the redirect target's request.
        /// </summary>
        public WWW www = null;
        public AvatarDownload avatar = null;
        public Action<Avatar> callback;
        
        public Listener(AvatarDownload avatar, Action<Avatar> callback)
        {
            this.avatar = avatar;
            this.callback = callback;
        }
        
        public Listener(WWW www, Action<Avatar> callback)
        {
            this.www = www;
            this.callback = callback;
        }
        
        public Listener(Action<Avatar> callback)
        {
            this.callback = callback;
        }
            
        public bool isWWW { get { return www != null; } }
        public bool isAvatar { get { return avatar != null; } }
    }
    
    /// <summary>
    /// One user's picture: the server lookup, the image download and the stored PNG. Download asks
    /// the game server for the user's avatar, then fetches the chosen image or falls back to the
    /// profile's Facebook or Twitter picture; Poll advances the client, Twitter and image requests,
    /// and UpdateWWW records the result. State is Downloading from Download until an outcome, Idle
    /// after one with or without a texture, and Error after a failed server call or image request.
    /// </summary>
    private class AvatarDownload : Pollable
    {
        public enum State { Idle, Error, Downloading }
        public State state { get; private set; }
        public DateTime lastDownload { get; private set; }
        public DateTime lastAccess;
        public Profile profile { get; private set; }
        public bool hasChosenAvatar { get; private set; }
        public string picturePath { get { return GetPicturePath(profile.userId); } }
        /// <summary>
        /// Node in the shared recency list; a null List means the entry was evicted.
        /// </summary>
        public LinkedListNode<string> positionInCache;
        
        private Texture2D texture;
        private WWW www;
        private Client client;
        private TwitterRequestHandler twitterRequests = new TwitterRequestHandler();
        
        /// <summary>
        /// Stored as &lt;userId&gt;.png directly under the social pictures path.
        /// </summary>
        public static string GetPicturePath(string userId)
        {
            return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, userId + ".png"));
        }
        
        /// <summary>
        /// Starts Idle. A stored PNG's write time becomes lastDownload, and only a file written
        /// within two hours is decoded into the texture; an older file leaves the texture null but
        /// fails the freshness test in GetAvatar, which starts a download.
        /// </summary>
        public AvatarDownload(Profile profile)
        {
            this.profile = profile;
            state = State.Idle;
            lastDownload = DateTime.MinValue;

            string path = picturePath;
            if (File.Exists(path))
            {
                lastDownload = File.GetLastWriteTimeUtc(path);
                if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastDownload, timeLimitTilNextDownload))
                {
                    var bytes = File.ReadAllBytes(path);
                    var t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                    if (t.LoadImage(bytes))
                    {
                        texture = t;
                    }
                }
            }
        }        
        
        public Avatar GetAvatar()
        {
            // A null texture means the user has no picture.
            return new Avatar(texture, hasChosenAvatar);
        }
        
        /// <summary>
        /// Repeated requests while downloading share the running one. lastDownload is set when the
        /// download starts, not when it completes.
        /// </summary>
        public void Download()
        {
            if (state == State.Downloading)
                return;
                
            state = State.Downloading;

            lastDownload = DateTime.UtcNow;
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["userId"] = profile.userId;
            // A new client for each download; its response arrives only through Poll.
            client = MonoSingleton<TurboNet>.instance.InstantiateClient();
            client.SendRequest("getuseravatar", parameters, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
            {
                if (success)
                {
                    var imageUrl = responseData.GetValue<string>("imageUrl", null);
                    hasChosenAvatar = responseData.GetValue<bool>("hasChosenAvatar", false);
                    if (hasChosenAvatar)
                    {
                        if (imageUrl == null)
                        {
                            texture = null;
                            state = State.Idle;
                        }
                        else
                        {
                            // With Medium quality s is 130, so "=s130" is appended to the URL as
                            // the requested size.
                            var s = Mathf.Max(pictureSize.width, pictureSize.height);
                            imageUrl = imageUrl + "=s" + s;
                            www = new WWW(imageUrl);
                        }
                    }
                    else
                    {
                        // No chosen avatar: fall back to the Facebook picture, then to Twitter
                        // only when logged in with Twitter credentials, else no picture.
                        if (profile.facebookId != null)
                        {
                            var size = pictureSize;
                            www = new WWW("http://graph.facebook.com/v2.2/" + profile.facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
                        }
                        else if (profile.twitterId != null && MonoSingleton<TurboNet>.instance.IsLoggedIn<TwitterCredentials>())
                        {
                            twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + profile.twitterId, null, delegate(bool success2, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
                            {
                                if (success2 && dictionary != null)
                                {
                                    try
                                    {
                                        string pictureUrl = dictionary.GetRequiredValue<string>("profile_image_url");
                                        pictureUrl = pictureUrl.Replace("_normal.", ".");
                                        www = new WWW(pictureUrl);
                                    }
                                    catch (Exception e)
                                    {
                                        Debug.LogException(e);
                                        texture = null;
                                        state = State.Idle;
                                    }
                                }
                                else
                                {
                                    texture = null;
                                    state = State.Idle;
                                }
                            });
                        }
                        else
                        {
                            texture = null;
                            state = State.Idle;
                        }
                    }
                }
                else
                {
                    // This Error is what AvatarManager's Poll picks up for a retry.
                    state = State.Error;
                }
            });
        }
        
        public void Poll()
        {
            if (client != null)
                client.Poll();
            
            twitterRequests.Poll();
            UpdateWWW();
        }
        
        private void UpdateWWW()
        {
            if (www != null && www.isDone)
            {
                // The request is cleared before handling so a finished request is processed only
                // once.
                var w = www; www = null;
                
                if (w.error != null)
                {
                    state = State.Error;
                    Debug.LogWarning(profile.name + " avatar download error=" + w.error + " url=" + w.url);
                }
                else
                {
                    Texture2D t = w.texture;

                    // Check that the avatar exists and not just the default texture
                    if (t == null || t.width == 8)
                    {
                        texture = null;
                        state = State.Idle;
                        Debug.LogWarning(profile.name + " avatar download missing image at url=" + w.url);
                    }
                    else
                    {
                        texture = t;
                        // Writing the raw bytes also refreshes the file time the constructor uses
                        // to judge freshness.
                        File.WriteAllBytes(picturePath, w.bytes);
                        state = State.Idle;

                        // A .nomedia marker in the pictures folder keeps Android media scanners
                        // from listing these images.
                        var noMediaPath = Paths.Combine(Paths.SocialPicturesPath, ".nomedia");
                        if (!File.Exists(noMediaPath))
                        {
                            File.WriteAllText(noMediaPath, "DERP");
                        }
                    }
                }
            }
        }
    }
}
