/*
 * A singleton MonoBehaviour that holds the logged in TurboNet user and the objects built around
 * him. Init creates the managers that do not depend on a user and the LocalScores store.
 * Initialize reloads a saved user and starts provider auto logins. ConnectUser and DisconnectUser
 * swap the user and reset what depends on him: JamManager, Followings, friend managers and saved
 * files. Update polls the registered clients, the score upload client, the auto logins and, unless
 * useLowResources is set, the other pollables. It then starts at most one score upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// The game's link to TurboNet: the logged in user with his friend managers and followings, the Jam, the
/// player's scores (kept locally, uploaded in the background) and the clients that requests go through.
/// Polls them all every frame.
/// </summary>
public class TurboNet : MonoSingleton<TurboNet>
{
    /// <summary>
    /// Sent with every Client, AuthenticatedClient and JamManager this class builds.
    /// </summary>
    private const string protocolVersion = "0.7";
    /// <summary>
    /// After a failed upload, UploadScores waits this many seconds before trying again.
    /// </summary>
    private const float scoreUploadRetrySeconds = 30f;
    /// <summary>
    /// Texture names handed to JamEventManager in Init.
    /// </summary>
    private static readonly string[] eventAtlasTextures = { "jam_logo", "jam_billboard", "jam_billboard_peg" };
    private static readonly string[] eventStandaloneTextures = { "jam_background" };

    /// <summary>
    /// Called at the end of DisconnectUser, after the user's files are deleted.
    /// </summary>
    public Action userLoggedOutListener;

    public string game { get; private set; }
    public string gameVersion { get; private set; }
    public string platform { get; private set; }
    public string facebookAppId { get; set; }
    public string pushNotificationToken { get; set; }
    public bool useLowResources { get; set; }
    public User user { get; private set; }
    public FollowManager followManager { get; private set; }
    public Followings followings { get; private set; }
    public JamEventManager jamEventManager { get; private set; }
    public LeaderboardManager leaderboardManager { get; private set; }
    public TrackChecker trackChecker { get; private set; }
    public PowerUserNotification powerUserNotification { get; set; }

    private JamManager m_jamManager;
    private FacebookFriendManager facebookFriendManager;
    private TwitterFriendManager twitterFriendManager;
    private DummyFriendManager googlePlayFriendManager;
    private FacebookAutoLogin facebookAutoLogin;
    private TwitterAutoLogin twitterAutoLogin;
    private GooglePlayAutoLogin googlePlayAutoLogin;
    private AvatarManager avatarManager;
    private LocalScores localScores;
    private AuthenticatedClient scoreUploadClient;
    private DateTime lastScoreUploadFailure = DateTime.MinValue;
    /// <summary>
    /// Clients registered with PollClient, each polled once per entry in every Update.
    /// </summary>
    private readonly List<Client> polledClients = new List<Client>();
    private readonly FailureSolver failureSolver = new FailureSolver();
    /// <summary>
    /// Makes Initialize do its work only once, even if called again.
    /// </summary>
    private bool initialized;

    private static string directory { get { return Path.Combine(Paths.DocumentsPath, "TurboNet"); } }
    private static string userFile { get { return Path.Combine(directory, "user.json"); } }
    private static string facebookFriendsFile { get { return Path.Combine(directory, "facebook_friends.json"); } }
    private static string twitterFriendsFile { get { return Path.Combine(directory, "twitter_friends.json"); } }
    private static string googlePlayFriendsFile { get { return Path.Combine(directory, "googleplay_friends.json"); } }

    /// <summary>
    /// Created on first access while a user is connected; null while nobody is.
    /// </summary>
    public JamManager jamManager
    {
        get
        {
            EnsureJamManagerExists();
            return m_jamManager;
        }
    }

    /// <summary>
    /// Builds the objects that do not depend on the user, and DontDestroyOnLoad keeps this object
    /// across scene loads.
    /// </summary>
    protected override void Init()
    {
        game = DebugSettings.instance.turbonetGame;
        gameVersion = Game.version;
        platform = Platform.platform;
        followManager = new FollowManager(Path.Combine(directory, "follow.json"));
        trackChecker = new TrackChecker();
        leaderboardManager = new LeaderboardManager();
        jamEventManager = new JamEventManager(eventAtlasTextures, eventStandaloneTextures);
        localScores = new LocalScores(Path.Combine(Paths.DocumentsPath, "LocalScores"));
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Logs the saved user in again, if there is one.
    /// </summary>
    public void Initialize()
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        // A turbonetUrl in DebugSettings replaces TNRequestHandler.turbonetUrl, with a trailing
        // slash added. An empty one leaves the current URL.
        if (!string.IsNullOrEmpty(DebugSettings.instance.turbonetUrl))
        {
            TNRequestHandler.turbonetUrl = DebugSettings.instance.turbonetUrl + "/";
        }

        // Without a saved user nobody is connected and no auto login starts.
        User savedUser = User.Load(userFile);
        if (savedUser == null)
        {
            return;
        }
        ConnectUser(savedUser);
        // ConnectUser has already run, so with autoLogin off the saved user stays connected
        // without any provider login being refreshed.
        if (!DebugSettings.instance.autoLogin)
        {
            return;
        }
        // Each provider the saved user holds credentials for gets its own auto login, and
        // PollAutoLogins drives each one until it is done.
        if (user.IsLoggedIn<FacebookCredentials>())
        {
            facebookAutoLogin = new FacebookAutoLogin();
            facebookAutoLogin.Login(user, facebookFriendsFile);
        }
        if (user.IsLoggedIn<TwitterCredentials>())
        {
            twitterAutoLogin = new TwitterAutoLogin();
            twitterAutoLogin.Login(user, twitterFriendsFile);
        }
        if (user.IsLoggedIn<GooglePlayCredentials>())
        {
            googlePlayAutoLogin = new GooglePlayAutoLogin();
            googlePlayAutoLogin.Login(user, googlePlayFriendsFile);
        }
    }

    /// <summary>
    /// True for any connected user, even one holding no credentials; IsAuthenticationIntact checks
    /// those too.
    /// </summary>
    public bool IsAuthenticated()
    {
        return user != null;
    }

    /// <summary>
    /// Logged in and still holding credentials to log in with again.
    /// </summary>
    public bool IsAuthenticationIntact()
    {
        return user != null && user.HasAnyCredentials();
    }

    public bool IsLoggedIn<T>() where T : class, Credentials
    {
        return user != null && user.IsLoggedIn<T>();
    }

    /// <summary>
    /// Connects the user who logged in (merged into the current one if it is the same user) and saves him.
    /// </summary>
    public void ConnectUser(User newUser)
    {
        // For the same userId, the existing User takes in the new data and keeps its JamManager
        // and Followings. A different user replaces everything tied to the old one, and JamManager
        // is rebuilt on next access.
        if (user != null && user.userId == newUser.userId)
        {
            user.MergeIn(newUser);
        }
        else
        {
            user = newUser;
            m_jamManager = null;
            followings = new Followings(user, followManager, Path.Combine(directory, "followings.json"));
        }
        // In both branches, followManager and localScores are pointed at the connected user, so
        // FindScore and NextToUpload work on his scores, and the user file is rewritten.
        followManager.user = user;
        localScores.userId = user.userId;
        user.Save(userFile);
    }

    /// <summary>
    /// Forgets the user and everything of his; the userLoggedOutListener hears it.
    /// </summary>
    public void DisconnectUser()
    {
        Debug.Log("Disconnecting TurboNet user " + user);
        user = null;
        m_jamManager = null;
        followings = null;
        followManager.user = null;
        localScores.userId = null;
        // With a null manager, Persist deletes each friends file whatever persistToDisk is.
        SetFacebookFriendManager(null, false);
        SetTwitterFriendManager(null, false);
        SetGooglePlayFriendManager(null, false);
        facebookAutoLogin = null;
        twitterAutoLogin = null;
        googlePlayAutoLogin = null;
        // The user file and the three friend files are deleted; local scores stay on disk.
        foreach (string file in new[] { userFile, facebookFriendsFile, twitterFriendsFile, googlePlayFriendsFile })
        {
            if (File.Exists(file))
            {
                Paths.DeleteSafely(file);
            }
        }
        if (userLoggedOutListener != null)
        {
            userLoggedOutListener();
        }
    }

    /// <summary>
    /// Drops the user's credentials of one provider (and the friends from it).
    /// </summary>
    public void LogOut<T>() where T : class, Credentials
    {
        // When user.LogOut<T> returns false, nothing is saved and no friend manager is cleared.
        if (user == null || !user.LogOut<T>())
        {
            return;
        }
        Debug.Log("Logged out of " + typeof(T).Name);
        user.Save(userFile);
        // Only the three known credential types clear a friend manager; any other T only saves the
        // user.
        if (typeof(T) == typeof(FacebookCredentials))
        {
            SetFacebookFriendManager(null, false);
        }
        else if (typeof(T) == typeof(TwitterCredentials))
        {
            SetTwitterFriendManager(null, false);
        }
        else if (typeof(T) == typeof(GooglePlayCredentials))
        {
            SetGooglePlayFriendManager(null, false);
        }
    }

    /// <summary>
    /// LogOut, and signs out of the provider too.
    /// </summary>
    public void LogOutHard<T>() where T : class, Credentials
    {
        // The TurboNet logout runs first, then the matching provider's own logout.
        LogOut<T>();
        if (typeof(T) == typeof(FacebookCredentials))
        {
            FacebookSDK.Logout();
        }
        else if (typeof(T) == typeof(TwitterCredentials))
        {
            TwitterSDK.Logout();
        }
        else if (typeof(T) == typeof(GooglePlayCredentials))
        {
            GameService.Binding.Logout();
        }
    }

    public void SetFacebookFriendManager(FacebookFriendManager friendManager, bool persistToDisk = true)
    {
        facebookFriendManager = friendManager;
        followManager.SetFacebookFriendManager(friendManager);
        // Null clears the manager and deletes its file. A manager given with persistToDisk true is
        // saved to the friends file at once.
        Persist(facebookFriendsFile, friendManager == null ? null : (Action<string>)friendManager.Save, persistToDisk);
    }

    public void SetTwitterFriendManager(TwitterFriendManager friendManager, bool persistToDisk = true)
    {
        twitterFriendManager = friendManager;
        followManager.SetTwitterFriendManager(friendManager);
        Persist(twitterFriendsFile, friendManager == null ? null : (Action<string>)friendManager.Save, persistToDisk);
    }

    /// <summary>
    /// Unlike the Facebook and Twitter setters, this one does not hand the manager to
    /// followManager.
    /// </summary>
    public void SetGooglePlayFriendManager(DummyFriendManager friendManager, bool persistToDisk = true)
    {
        googlePlayFriendManager = friendManager;
        Persist(googlePlayFriendsFile, friendManager == null ? null : (Action<string>)friendManager.Save, persistToDisk);
    }

    /// <summary>
    /// A null save action deletes the file even when persistToDisk is false. A non-null one writes
    /// only when persistToDisk is true.
    /// </summary>
    private static void Persist(string file, Action<string> save, bool persistToDisk)
    {
        if (save == null)
        {
            if (File.Exists(file))
            {
                Paths.DeleteSafely(file);
            }
        }
        else if (persistToDisk)
        {
            save(file);
        }
    }

    public Client InstantiateClient()
    {
        return new Client(game, gameVersion, platform, protocolVersion);
    }

    public AuthenticatedClient InstantiateAuthenticatedClient()
    {
        return InstantiateAuthenticatedClient(user);
    }

    public AuthenticatedClient InstantiateAuthenticatedClient(User user)
    {
        // The client copies the friend managers and followManager as they are now, so a manager
        // set later does not reach clients already built.
        var client = new AuthenticatedClient(game, gameVersion, platform, protocolVersion, user);
        client.facebookFriendManager = facebookFriendManager;
        client.twitterFriendManager = twitterFriendManager;
        client.googlePlayFriendManager = googlePlayFriendManager;
        client.followManager = followManager;
        return client;
    }

    /// <summary>Polls the client every frame until StopPollingClient.</summary>
    public void PollClient(Client client)
    {
        // Adding the same client twice polls it twice per frame, and Remove takes out only one
        // entry.
        polledClients.Add(client);
    }

    public void StopPollingClient(Client client)
    {
        polledClients.Remove(client);
    }

    public void EnsureJamManagerExists()
    {
        // Needs a user: without one m_jamManager stays null, and Update skips it.
        if (m_jamManager == null && user != null)
        {
            m_jamManager = new JamManager(game, platform, protocolVersion, user);
        }
    }

    public void OnLoadNewScene()
    {
        jamEventManager.OnLoadNewScene();
    }

    public void UploadSocialAvatar()
    {
        avatarManager = new AvatarManager();
        // The callback clears avatarManager, which drops it from Update's poll list.
        avatarManager.UploadSocialAvatar(() => avatarManager = null);
    }

    public FailureAction HandleFailure()
    {
        return failureSolver.HandleFailure();
    }

    public FailureAction HandleFailure(ResponseStatus status)
    {
        return failureSolver.HandleFailure(status);
    }

    public FailureAction HandleFacebookFailure(ResponseStatus status)
    {
        return failureSolver.HandleFacebookFailure(status);
    }

    public FailureAction HandleTwitterFailure(ResponseStatus status)
    {
        return failureSolver.HandleTwitterFailure(status);
    }

    public FailureAction HandleTwitterFailure(string error, int? errorCode)
    {
        return failureSolver.HandleTwitterFailure(error, errorCode);
    }

    /// <summary>
    /// nation and region are each written only when given, so a region can be written without a
    /// nation.
    /// </summary>
    public static void SetNationProperties(Dictionary<string, string> properties, Nation nation, Region region)
    {
        if (nation != null)
        {
            properties["nation"] = nation.id;
        }
        if (region != null)
        {
            properties["region"] = region.id;
        }
    }

    public LocalScores GetLocalScores()
    {
        return localScores;
    }

    /// <summary>
    /// Keeps a new score with its replay (blobPath) and uploads it when the user is logged in.
    /// </summary>
    public void AddScore(IList<string> boardIds, IList<string> boardNames, string blobPath, long score, long? secondaryScore,
        IList<string> playedUserIds, Dictionary<string, string> properties, bool save = true)
    {
        // Board and player id lists are copied, but properties stays the caller's dictionary. The
        // score gets a fresh uuid and the current userId, which is null while logged out.
        var localScore = new LocalScores.Score {
            boardIds = new List<string>(boardIds),
            boardNames = new List<string>(boardNames),
            score = score,
            secondaryScore = secondaryScore,
            playedUserIds = playedUserIds == null ? null : new List<string>(playedUserIds),
            properties = properties,
            uuid = UUID.Generate("score"),
            userId = user == null ? null : user.userId
        };
        // Only a kept score is saved. With save false the caller has to call SaveScores. Uploading
        // happens later in Update, through UploadScores.
        if (localScores.Add(localScore, blobPath) && save)
        {
            SaveScores();
        }
    }

    public void SaveScores()
    {
        localScores.Save();
    }

    private void UploadScores()
    {
        // Only one upload runs at a time. Nothing starts without a user, or while
        // TimeUtil.IsUpToDate finds the last failure within scoreUploadRetrySeconds of now.
        if (scoreUploadClient != null || user == null || TimeUtil.IsUpToDate(DateTime.UtcNow, lastScoreUploadFailure, scoreUploadRetrySeconds))
        {
            return;
        }
        // NextToUpload picks scores of localScores.userId, which ConnectUser keeps equal to
        // user.userId.
        LocalScores.Score score = localScores.NextToUpload();
        if (score == null)
        {
            return;
        }
        // A missing blob file sends the score without a replay.
        byte[] blob = score.blobFilePath != null && File.Exists(score.blobFilePath) ? File.ReadAllBytes(score.blobFilePath) : null;
        // onUploaded is passed to SetHighscore in two places, so both of those outcomes mark the
        // score uploaded, tell leaderboardManager and save.
        AuthenticatedClient.RequestSucceededDelegate onUploaded = () => {
            // Clearing scoreUploadClient lets a following Update start the next score.
            scoreUploadClient = null;
            score.uploaded = true;
            leaderboardManager.OnScoreUploaded(score.boardIds);
            SaveScores();
        };
        scoreUploadClient = InstantiateAuthenticatedClient();
        scoreUploadClient.SetHighscore(score.boardIds, score.boardNames, score.score, score.secondaryScore, null, score.playedUserIds,
            score.properties, blob, score.uuid, onUploaded, (status, errorMessage) => {
                // On failure the score stays not uploaded, and the failure time starts the retry
                // wait. FailureSolver decides any further action.
                Debug.LogWarning("Could not upload score to " + score.boardIds[0] + ": " + status + " " + errorMessage);
                scoreUploadClient = null;
                lastScoreUploadFailure = DateTime.UtcNow;
                HandleFailure(status);
            }, onUploaded);
    }

    void Update()
    {
        if (!DebugSettings.instance.turboNetPollingEnabled)
        {
            return;
        }
        // Polling a copy lets a client's Poll call PollClient or StopPollingClient without
        // breaking the loop.
        foreach (Client client in polledClients.ToArray())
        {
            client.Poll();
        }
        if (scoreUploadClient != null)
        {
            scoreUploadClient.Poll();
        }
        PollAutoLogins();
        // With useLowResources on, only clients, the upload client and auto logins are polled, and
        // no new upload starts.
        if (useLowResources)
        {
            return;
        }

        // Any of these may be null, for example with no user, no jam manager or no running avatar
        // upload, so each is checked first.
        foreach (Pollable pollable in new Pollable[] { facebookFriendManager, twitterFriendManager, followManager, m_jamManager, jamEventManager, trackChecker, powerUserNotification, avatarManager })
        {
            if (pollable != null)
            {
                pollable.Poll();
            }
        }
        if (followings != null)
        {
            followings.Poll();
        }
        UploadScores();
    }

    private void PollAutoLogins()
    {
        if (facebookAutoLogin != null)
        {
            facebookAutoLogin.Poll();
            // A finished auto login is dropped and not polled again.
            facebookAutoLogin = facebookAutoLogin.IsDone() ? null : facebookAutoLogin;
        }
        if (twitterAutoLogin != null)
        {
            twitterAutoLogin.Poll();
            twitterAutoLogin = twitterAutoLogin.IsDone() ? null : twitterAutoLogin;
        }
        if (googlePlayAutoLogin != null)
        {
            googlePlayAutoLogin.Poll();
            googlePlayAutoLogin = googlePlayAutoLogin.IsDone() ? null : googlePlayAutoLogin;
        }
    }
}
