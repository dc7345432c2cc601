/*
 * Runs the player-versus-player challenge flow as a singleton state machine: it moves through
 * menu, opponent, track, race, finish and reward-collection states. TransitionToNextState and
 * TransitionBack pick the next State, and BootupState runs the entry method for it. Four
 * ChallengeCache objects page through the server's challenge list for each status and merge in
 * locally stored race times, so time already used is never lowered. Score uploads and periodic
 * time updates are queued in fields and sent from LateUpdate, which also polls every pending
 * request; isUploading makes it skip new uploads while one is pending. Downloaded levels live in
 * one zip archive in the cache directory, and favourites, seen levels, stored times and hidden
 * challenge ids persist beside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Drasania.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
///  Matchmaking
/// </summary>
public partial class ChallengeController : MonoSingleton<ChallengeController> {
    /// <summary>
    /// Created in Init; LateUpdate refreshes it and OpenChallengeMenu clears it.
    /// </summary>
    public Badges badges {
        get;
        private set;
    }

    /// <summary>
    /// Holds the server's counts of pending invites and reciprocations, fetched at most once per
    /// interval unless a failure shortens the wait.
    /// </summary>
    public class Badges {
        public long numberOfInvites;
        public long numberOfReciprocations;
        public long totalNumberOfUpdates {
            get { return numberOfInvites + numberOfReciprocations; }
        }

        /// <summary>
        /// Tick zero puts the last request far in the past, so no recent request blocks the first
        /// check.
        /// </summary>
        public DateTime lastRequest = new DateTime(0);
        /// <summary>
        /// Ten minutes between badge requests.
        /// </summary>
        public readonly TimeSpan interval = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Zeroes the local counts at once, without waiting for the server; a server failure is
        /// only logged, so the counts stay zero until the next fetch.
        /// </summary>
        public void Clear(ChallengeManager challengeManager) {
            numberOfInvites = 0;
            numberOfReciprocations = 0;
            challengeManager.ClearBadges(
                delegate {
                    Debug.Log("Badges successfully cleared");
                },
                delegate(ResponseStatus status, string message)
                {
                    Debug.LogWarning("Failed to clear badges: " + message);
                });
        }

        /// <summary>
        /// Called from LateUpdate on every frame unless TurboNet is in low-resource mode, so the
        /// interval check is what keeps requests rare.
        /// </summary>
        public void UpdateIfNeeded(ChallengeManager challengeManager) {
            if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastRequest, interval)) {
                return;
            }

            // Stamped before the request goes out, so the frames that follow don't send duplicates
            // while this one is pending.
            lastRequest = DateTime.UtcNow;
            challengeManager.GetBadges(
                delegate(ChallengeManager.Badges badges) {
                    numberOfInvites = badges.numberOfInvites;
                    numberOfReciprocations = badges.numberOfReciprocations;
                },
                delegate {
                    // On failure the stamp is backdated to one interval minus ten seconds, so the
                    // next try comes ten seconds later and not ten minutes. A failure at 12:00:00
                    // sets it to 11:50:10, and that is out of date at 12:00:10.
                    lastRequest = (DateTime.UtcNow - interval) + new TimeSpan(0, 0, 10);
                });
        }
    }

    /// <summary>
    /// Keeps the challenge list for one status. RefreshInternal loads every page from the server,
    /// merges times with the previous list and with storedTimes, then reports through CallSuccess
    /// or CallFailure.
    /// </summary>
    private class ChallengeCache : RequestMaker {
        public Challenge.Status status {
            get;
            private set;
        }
        /// <summary>
        /// Largest Ticks value of any challenge's modificationDate in the last successful fetch;
        /// reset to zero before each merge.
        /// </summary>
        public long modificationDate;
        public List<Challenge> challenges = new List<Challenge>();
        /// <summary>
        /// Set while a paged fetch is running, so overlapping refreshes don't start a second chain
        /// of requests.
        /// </summary>
        private bool isFetchingChallenges;

        public ChallengeCache(Challenge.Status status) : this() {
            this.status = status;
        }

        /// <summary>
        /// Only reached through the public constructor, which chains to it.
        /// </summary>
        private ChallengeCache() {}

        protected override void RefreshInternal() {
            // A refresh that arrives during a fetch returns here without calling CallSuccess or
            // CallFailure.
            if (isFetchingChallenges) return;
            isFetchingChallenges = true;

            FetchChallenges(null, delegate(List<Challenge> challengeList) {
                var controller = MonoSingleton<ChallengeController>.instance;
                var storedTimes = controller.storedTimes;
                // Reset before the loop, so an empty server list leaves the date at zero.
                modificationDate = 0;

                var hasRemovedOutdatedTime = false;

                foreach (var challenge in challengeList) {
                    // Matches by id against the list from the previous fetch; this is a linear
                    // search for each incoming challenge.
                    var oldChallenge = challenges.FirstOrDefault(e => e.challengeId == challenge.challengeId);
                    if (oldChallenge != null) {
                        // Each value keeps the larger of server and local, so local progress isn't
                        // lost if the server lags. Server timeUsed 40 and local 55 gives 55.
                        challenge.timeUsed = Mathf.Max(challenge.timeUsed, oldChallenge.timeUsed);
                        challenge.timeAdded = Mathf.Max(challenge.timeAdded, oldChallenge.timeAdded);
                        challenge.modificationDateMilli = Math.Max(challenge.modificationDateMilli, oldChallenge.modificationDateMilli);

                        // A challenge that shows up again under any status but WaitingForOpponent
                        // is unhidden, both by its own id and by its previous id. Under
                        // WaitingForOpponent, its locally stored times are dropped.
                        if (status != Challenge.Status.WaitingForOpponent) {
                            controller.UnhideChallenge(oldChallenge.challengeId);
                            controller.UnhideChallenge(oldChallenge.previousChallengeId);
                        } else {
                            storedTimes.Remove(oldChallenge.challengeId);
                            // Dictionary.Remove throws on a null key, so the previous id is only
                            // removed when present.
                            if (oldChallenge.previousChallengeId != null) {
                                storedTimes.Remove(oldChallenge.previousChallengeId);
                            }
                            hasRemovedOutdatedTime = true;
                        }
                    }

                    // Ticks are taken so that a date can be compared with the plain long field.
                    modificationDate = Math.Max(modificationDate, challenge.modificationDate.Ticks);

                    // The persisted times are merged too. After a restart the previous list is
                    // empty, and this is the only source of local progress.
                    if (storedTimes.ContainsKey(challenge.challengeId)) {
                        challenge.timeUsed = Mathf.Max(challenge.timeUsed, storedTimes[challenge.challengeId].timeUsed);
                        challenge.timeAdded = Mathf.Max(challenge.timeAdded, storedTimes[challenge.challengeId].timeAdded);
                    }
                }

                // The stored-times file is written once per refresh, not once per removed entry.
                if (hasRemovedOutdatedTime)
                    MonoSingleton<ChallengeController>.instance.SaveStoredTimes();

                // The list object is replaced, not changed in place, so a list obtained earlier
                // from GetChallengeList no longer reflects the cache.
                challenges = challengeList;
                isFetchingChallenges = false;
                CallSuccess();
            },
            delegate(string error) {
                isFetchingChallenges = false;
                CallFailure();
            });
        }
        /// <summary>
        /// Fetches pages of 25 recursively, collecting them into one list and calling onSuccess
        /// once nextPageCursor is null. Sixty challenges take three requests: 25, 25 and 10. A
        /// failure on any page discards the pages already fetched.
        /// </summary>
        private void FetchChallenges(string pageCursor, Action<List<Challenge>> onSuccess, Action<string> onFailure, List<Challenge> fetchedChallenges = null) {
            var challengeManager = MonoSingleton<ChallengeController>.instance.challengeManager;

            fetchedChallenges = fetchedChallenges ?? new List<Challenge>();
            challengeManager.GetChallenges(status, pageCursor, 25, delegate(ChallengePage page)
            {
                fetchedChallenges.AddRange(page.challenges);

                if (page.nextPageCursor == null) {
                    onSuccess(fetchedChallenges);
                } else {
                    FetchChallenges(page.nextPageCursor, onSuccess, onFailure, fetchedChallenges);
                }
            },
            delegate(ResponseStatus responseStatus, string error)
            {
                onFailure(error);
            });
        }
    }

    private const int maxNumberOfChallengesPerOpponent = 1;

    /// <summary>
    /// Seconds of play that must build up before LateUpdate uploads the time again during a
    /// challenge.
    /// </summary>
    private const float uploadTimeInterval = 30f;
    /// <summary>
    /// Wait before a failed score upload is retried.
    /// </summary>
    private const float retryUploadAfterSeconds = 10f;
    /// <summary>
    /// Shorter retry wait, used while the finishing popup is on screen and the player is waiting.
    /// </summary>
    private const float retryUploadFastAfterSeconds = 2f;
    /// <summary>
    /// Seconds of play given when a challenge is created or continued.
    /// </summary>
    public const float initialChallengeTime = 120f;

    /// <summary>
    /// True while a score is queued or waiting for a retry; FinishChallenge doesn't finish until
    /// this becomes false.
    /// </summary>
    public bool hasScoreToUpload {
        get {
            return scoreToUpload != null || scoreFailedToUpload != null;
        }
    }

    /// <summary>
    /// Polled in LateUpdate; used both to race against an opponent's replay and to watch results.
    /// </summary>
    private ReplayDownloader replayDownloader = new ReplayDownloader();

    /// <summary>
    /// Created in Init; each server request goes through it, and LateUpdate polls it on every
    /// frame.
    /// </summary>
    private ChallengeManager challengeManager;
    private ChallengeCache completedChallenges = new ChallengeCache(Challenge.Status.Completed);
    private ChallengeCache inviteChallenges = new ChallengeCache(Challenge.Status.Invited);
    private ChallengeCache activeChallenges = new ChallengeCache(Challenge.Status.Active);
    private ChallengeCache waitingChallenges = new ChallengeCache(Challenge.Status.WaitingForOpponent);

    class PVPTime
    {
        public float timeUsed;
        public float timeAdded;
    }

    /// <summary>
    /// Local copy of timeUsed and timeAdded for each challenge id. It is written to disk so time
    /// played survives a restart, and it is merged into fetched challenges.
    /// </summary>
    private Dictionary<string, PVPTime> storedTimes = new Dictionary<string, PVPTime>();
    /// <summary>
    /// Challenge ids the player hid; each change is written through SaveHidden.
    /// </summary>
    public HashSet<string> hiddenChallengeIds = new HashSet<string>();

    /// <summary>
    /// Id of the challenge that bestScore and bestDistance belong to. IsScoreBetter treats any
    /// other challenge as having no best yet.
    /// </summary>
    private string bestScoreChallengeId;
    /// <summary>
    /// True while a score, time or finish request is pending; LateUpdate skips its upload steps
    /// while it is set.
    /// </summary>
    private bool isUploading;
    /// <summary>
    /// Set when a queued score upload fails, so the finishing popup can switch to its failure view.
    /// </summary>
    private bool finishChallengeScoreUploadFailed;

    /// <summary>
    /// A score ready for upload. The constructor reads the blob file into memory and then deletes
    /// it, so each file path can be used only once. If the read throws, the file stays and no Score
    /// is made.
    /// </summary>
    private class Score {
        public Score(string challengeId, string blobFilePath, long? primaryScore, long raceDistanceScore, float timeUsed, float timeAdded) {
            this.challengeId = challengeId;
            blobFile = File.ReadAllBytes(blobFilePath);
            this.primaryScore = primaryScore;
            this.raceDistanceScore = raceDistanceScore;
            this.timeUsed = timeUsed;
            this.timeAdded = timeAdded;
            
            Paths.DeleteSafely(blobFilePath);
        }

        public string challengeId;
        public byte[] blobFile;
        public long? primaryScore;
        public long raceDistanceScore;
        public bool didUploadFail;
        public float timeUsed;
        public float timeAdded;
    }

    /// <summary>
    /// Queued score that LateUpdate sends next. The upload callbacks clear it only if it is still
    /// the same object.
    /// </summary>
    private Score scoreToUpload;
    /// <summary>
    /// A score whose upload failed. LateUpdate moves it back into scoreToUpload after the retry
    /// delay.
    /// </summary>
    private Score scoreFailedToUpload;
    /// <summary>
    /// timeUsed at the last upload; the gap from the current timeUsed decides when the next time
    /// update goes out.
    /// </summary>
    private float uploadedTimeUsed;
    /// <summary>
    /// Time of the last retry. Setting it to MinValue makes the next LateUpdate retry at once.
    /// </summary>
    private DateTime lastReuploadTime;
    /// <summary>
    /// Level list from the last successful fetch. SelectTrack needs at least three entries, and
    /// DeleteRemovedLevels compares new lists against it.
    /// </summary>
    private List<Level> cachedLevels = new List<Level>();
    private DateTime lastLevelsUpdated = DateTime.MinValue;
    /// <summary>
    /// The level download started by Race or WatchReplay, polled in LateUpdate until a callback
    /// clears it.
    /// </summary>
    private Pollable pollableRace;
    private Pollable pollableSelectTrack;
    /// <summary>
    /// A single progress and failure popup shared by every server request here, so showing it for
    /// one request replaces the callbacks set up for another.
    /// </summary>
    private SharedSendToServerPopup sharedSendToServerPopup = new SharedSendToServerPopup();
    /// <summary>
    /// True once the last level fetch is older than levelsUpdateInterval, measured in server time
    /// when that is available.
    /// </summary>
    private bool needToUpdateLevels {
        get {
            return (TimeUtil.IsUpToDate(TimeUtil.serverTimeIfAvailable, lastLevelsUpdated, levelsUpdateInterval) == false);
        }
    }
    private const float levelsUpdateInterval = 600f; // 10 mins.

    private HashSet<string> favouriteLevels = new HashSet<string>();
    private HashSet<string> seenLevels = new HashSet<string>();
    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder exists, so every access makes sure
    /// the cache folder is there before a path inside it is used.
    /// </summary>
    public static string cacheDirectory {
        get {
            var path = Path.Combine(Paths.AppTemporaryDataPath, "Challenge");
            Directory.CreateDirectory(path);

            return path;
        }
    }
    /// <summary>
    /// One archive holds every downloaded level, keyed by each level's path inside the zip;
    /// deleting it drops all cached levels at once.
    /// </summary>
    public static string trackZipFilePath {
        get {
            return Paths.Combine(cacheDirectory, "tracks.msm2");
        }
    }
    public static string hiddenPath {
        get {
            return Paths.Combine(cacheDirectory, "hidden.json");
        }
    }
    public static string storedTimesPath {
        get {
            return Paths.Combine(cacheDirectory, "st.msm2");
        }
    }
    public static string levelUserSettingsPath {
        get {
            return Paths.Combine(cacheDirectory, "levelUserSettings.msm2");
        }
    }

    private bool started;

    /// <summary>
    /// Steps of the challenge flow. TransitionToNextState and TransitionBack move between them, and
    /// BootupState runs the matching entry method.
    /// </summary>
    enum State {
        ChallengeMenu,
        SelectOpponent,
        SelectTrack,
        SelectTrackRandom,
        StartChallenge,
        CreateRandomMatch,
        Race,
        FinishChallenge,
        ChallengeResults,
        Collect,
    }
    /// <summary>
    /// Starts at ChallengeMenu, the first enum value, so the first BootupState opens the challenge
    /// menu.
    /// </summary>
    private State currentState;

    public Challenge currentChallenge {
        get; private set;
    }
    private bool didDownloadMyUser;
    /// <summary>
    /// Set while a new challenge is being set up. StartChallenge uses it to choose between creating
    /// a challenge and continuing one.
    /// </summary>
    private Challenge.User nextChallengeOpponent;
    private ChallengeTrack nextChallengeTrack;
    /// <summary>
    /// Client for the player's own profile request; LateUpdate polls it until that download
    /// succeeds.
    /// </summary>
    private Client myUserClient;
    
    /// <summary>
    /// Keeps the controller across scene loads, builds the challenge manager, starts the profile
    /// download and loads the three persisted files. badges must exist before LateUpdate first
    /// reads it.
    /// </summary>
    protected override void Init () {
        DontDestroyOnLoad(this);

        var turboNet = MonoSingleton<TurboNet>.instance;
        challengeManager = new ChallengeManager(turboNet.game, turboNet.platform, "0.7", turboNet.user);

        RefreshMyUserData();

        badges = new Badges();

        LoadHidden();
        LoadStoredTimes();
        LoadLevelUserSettings();
    }

    /// <summary>
    /// Any exception deletes the file, so a damaged file doesn't fail on every launch. Entries
    /// mapped before the exception stay in storedTimes.
    /// </summary>
    void LoadStoredTimes () {
        try {
            if (File.Exists(storedTimesPath)) {
                var dictionary = ZipUtil.LoadJSONEncrypted(storedTimesPath);
                storedTimes.Clear();
                foreach (var pair in dictionary) {
                    storedTimes[pair.Key] = Drasania.Net.ObjectMapper.Map<PVPTime>((IDictionary<string, object>)pair.Value);
                }
            }
        } catch (Exception e) {
            Debug.LogException(e);
            Paths.DeleteSafely(storedTimesPath);
        }
    }

    /// <summary>
    /// Writes every entry as {timeUsed, timeAdded} under its challenge id, the shape
    /// LoadStoredTimes maps back into PVPTime. Errors are only logged.
    /// </summary>
    public void SaveStoredTimes () {
        try {
            var dictionary = new Dictionary<string, object>();
            foreach (var pair in storedTimes)
            {
                var dict = new Dictionary<string, object>();
                dict["timeUsed"] = pair.Value.timeUsed;
                dict["timeAdded"] = pair.Value.timeAdded;
                dictionary[pair.Key] = dict;
            }

            ZipUtil.SaveJSONEncrypted(dictionary, storedTimesPath);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// A missing list leaves its set empty. A non-string entry makes the cast throw, and then the
    /// file is deleted.
    /// </summary>
    void LoadLevelUserSettings () {
        Debug.Log("LoadLevelUserSettings");
        try {
            if (File.Exists(levelUserSettingsPath)) {
                var dictionary = ZipUtil.LoadJSONEncrypted(levelUserSettingsPath);
                var favourites = dictionary.GetValue<List<object>>("favouriteLevels");
                favouriteLevels.Clear();
                if (favourites != null) {
                    foreach (var favourite in favourites) {
                        favouriteLevels.Add((string)favourite);
                    }
                }
                Debug.Log("FavouriteLevels: " + favouriteLevels.Count);
                var seen = dictionary.GetValue<List<object>>("seenLevels");
                seenLevels.Clear();
                if (seen != null) {
                    foreach (var levelId in seen) {
                        seenLevels.Add((string)levelId);
                    }
                }
                Debug.Log("SeenLevels: " + seenLevels.Count);
            }
        } catch (Exception e) {
            Debug.LogException(e);
            Paths.DeleteSafely(levelUserSettingsPath);
        }
    }

    /// <summary>
    /// Rewrites both sets in full on each save; errors are only logged.
    /// </summary>
    void SaveLevelUserSettings () {
        try {
            var dictionary = new Dictionary<string, object>();
            dictionary["favouriteLevels"] = new List<string>(favouriteLevels);
            dictionary["seenLevels"] = new List<string>(seenLevels);

            ZipUtil.SaveJSONEncrypted(dictionary, levelUserSettingsPath);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Needs a current challenge; it deserializes the level string on every read.
    /// </summary>
    public bool isCurrentLevelFavourite {
        get {
            var trackLong = ChallengeTrack.Deserialize(currentChallenge.level);
            return favouriteLevels.Contains(trackLong.levelId);
        }
    }

    public bool IsLevelFavourite (Level level) {
        return favouriteLevels.Contains(level.id);
    }

    /// <summary>
    /// The change is written to disk at once.
    /// </summary>
    public void ToggleCurrentTrackAsFavourite () {
        var trackLong = ChallengeTrack.Deserialize(currentChallenge.level);
        if (favouriteLevels.Contains(trackLong.levelId))
            favouriteLevels.Remove(trackLong.levelId);
        else
            favouriteLevels.Add(trackLong.levelId);

        SaveLevelUserSettings();
    }


    public bool IsLevelSeen (Level level) {
        return seenLevels.Contains(level.id);
    }

    /// <summary>
    /// Called after each finished challenge; it rewrites the settings file even when the level was
    /// already seen.
    /// </summary>
    void MarkLevelAsSeen(string levelId) {
        seenLevels.Add(levelId);
        SaveLevelUserSettings();
    }

    /// <summary>
    /// Writes the whole hidden set under the "challenges" key; no exception is caught here.
    /// </summary>
    void SaveHidden () {
        var dictionary = new MutableDictionary();
        MutableDictionary.Array array = new MutableDictionary.Array(hiddenChallengeIds.Cast<object>().ToList());
        dictionary["challenges"] = array;
        dictionary.SaveToFile(hiddenPath);
    }

    /// <summary>
    /// Adds the frame time to the current challenge and caps it at timeAdded. With 119.9 used, 120
    /// added and dt 0.5, the result is 120. The copy in storedTimes is only updated in memory;
    /// SaveStoredTimes writes it later.
    /// </summary>
    public void UpdateTimeUsed(float dt) {
        var challenge = currentChallenge;
        if (challenge == null)
            return;

        challenge.timeUsed = Mathf.Min(challenge.timeUsed + dt, challenge.timeAdded);

        PVPTime storedTime = null;
        if (!storedTimes.TryGetValue(challenge.challengeId, out storedTime))
        {
            storedTime = new PVPTime();
            storedTimes.Add(challenge.challengeId, storedTime);
        }

        storedTime.timeUsed = challenge.timeUsed;
        storedTime.timeAdded = challenge.timeAdded;
    }

    /// <summary>
    /// Each call makes a new client and replaces the old one; LateUpdate polls it only until
    /// didDownloadMyUser is set.
    /// </summary>
    void RefreshMyUserData() {
        myUserClient = MonoSingleton<TurboNet>.instance.InstantiateClient();
        myUserClient.GetUserWithId(PublicProfile.GetMe().userId, delegate(Client.UserData userdata)
        {
            var myProfile = PublicProfile.GetMe();

            myProfile.level = userdata.level;
            myProfile.paragon = userdata.paragon;
            myProfile.levelProgress = userdata.experienceProgress;

            myProfile.UpdateModificationDateAndSave();

            var achievements = MonoSingleton<AchievementSystem>.instance;
            achievements.SetVariable("player_level", (int)userdata.level);
            achievements.MarkVariableAsPersisting("player_level", Achievements.MergeOperator.Newest);
            achievements.SaveIfDirty();

            // CreateNewChallenge refuses to create a challenge until this flag is true.
            didDownloadMyUser = true;
        },
        delegate(ResponseStatus status, string errorMsg)
        {
                Debug.LogWarning("Failed to download my own user data: "+errorMsg);
        });
    }

    /// <summary>
    /// Returns the cache's current list object, which is valid until the next successful refresh
    /// replaces it.
    /// </summary>
    public List<Challenge> GetChallengeList(Challenge.Status status) {
        switch (status) {
        case Challenge.Status.Completed:
            return completedChallenges.challenges;
        case Challenge.Status.Invited:
            return inviteChallenges.challenges;
        case Challenge.Status.Active:
            return activeChallenges.challenges;
        case Challenge.Status.WaitingForOpponent:
            return waitingChallenges.challenges;
        default:
            Debug.LogError("There are no challenges for this status: "+status);
            return null;
        }
    }

    /// <summary>
    /// Latest modification across all four caches, so a caller can tell whether any list changed
    /// between two reads.
    /// </summary>
    public long GetChallengeListModificationDate() {
        var newestDate = inviteChallenges.modificationDate;
        newestDate = Math.Max(newestDate, completedChallenges.modificationDate);
        newestDate = Math.Max(newestDate, activeChallenges.modificationDate);
        newestDate = Math.Max(newestDate, waitingChallenges.modificationDate);
        return newestDate;
    }

    /// <summary>
    /// Starts four independent refreshes with the same listener and retries the profile download if
    /// it hasn't succeeded yet.
    /// </summary>
    public void RefreshChallenges(RequestMakerListener listener) {
        completedChallenges.Refresh(listener);
        inviteChallenges.Refresh(listener);
        activeChallenges.Refresh(listener);
        waitingChallenges.Refresh(listener);

        if (didDownloadMyUser == false)
            RefreshMyUserData();
    }

    Pollable RefreshLevels(Action<List<Level>> onSuccess = null, Action<ResponseStatus> onFailed = null)
    {
        // Stamped before the request and again on failure, so a failed fetch also starts a new
        // ten-minute window.
        lastLevelsUpdated = TimeUtil.serverTimeIfAvailable;
        return challengeManager.GetLevels(
            delegate (ChallengeManager.GetLevelsResponse response) {
                // Runs before cachedLevels is replaced, because it compares the old list with the
                // new one.
                DeleteRemovedLevels(response.levels);
                cachedLevels = response.levels;
                if (onSuccess != null)
                    onSuccess(response.levels);
            },
            delegate(ResponseStatus status)
            {
                Debug.Log("Error: " + status);
                lastLevelsUpdated = TimeUtil.serverTimeIfAvailable;
                if (onFailed != null)
                    onFailed(status);
            });
    }

    /// <summary>
    /// Downloads one level and appends it to the shared archive under levelPath. It returns the
    /// downloader so the caller can poll it.
    /// </summary>
    Pollable DownloadLevel(string levelId, string levelPath, Action onSuccess, Action<string> onFailed) {
        Debug.Log("Downloading level " + levelId + " to "+trackZipFilePath);
        var trackDownloader = new TrackDownloader();
        trackDownloader.DownloadTurboNetTrack(levelId,
            delegate(byte[] bytes) {
                Debug.Log("Level download success");
                using (var archiveStream = new MemoryStream(bytes)) {
                    archiveStream.Seek(0, SeekOrigin.Begin);
                    if (ZipUtil.AppendZip(levelPath, archiveStream, trackZipFilePath)) {
                        if (onSuccess != null)
                            onSuccess();
                    } else {
                        // This could happen if we try to append the same path twice, which could happen
                        // if the level was removed from the server, which would delete it from the archive.
                        // But then we try to download a new level with the same path again.
                        Debug.LogError("Failed to append level to archive.");
                        // An append failure deletes the whole archive, so the next GetLevel starts
                        // from an empty cache and downloads again.
                        Paths.DeleteSafely(trackZipFilePath);
                        if (onFailed != null)
                            onFailed("Failed to append level to archive.");
                    }
                }
            },
            delegate(string wwwError) {
                Debug.Log("Level download failed: " + wwwError);
                if (onFailed != null)
                    onFailed(wwwError);
            });
        return trackDownloader;
    }

    /// <summary>
    /// Serves the level from the archive when possible and calls onSuccess before returning null.
    /// Otherwise it downloads, re-reads the archive and returns the pending download. Race relies
    /// on a null return to skip its progress popup.
    /// </summary>
    public Pollable GetLevel(string levelId, string levelPath, Action<Stream> onSuccess, Action<string> onFailed) {
        Func<Pollable> download = () => {
            return DownloadLevel(
                levelId,
                levelPath,
                delegate
                {
                    // The level is read back from the archive after the download. If that fails,
                    // the archive is deleted, so the next attempt downloads again.
                    var stream = GetLevelStreamFromZip(levelPath);
                    if (stream == null) {
                        Paths.DeleteSafely(trackZipFilePath);
                        if (onFailed != null)
                            onFailed("Failed to unpack level from archive.");
                    } else {
                        onSuccess(stream);
                    }
                },
                delegate(string message)
                {
                    if (onFailed != null)
                        onFailed(message);
                });
        };

        // The archive is checked before it is opened, because File.OpenRead throws when the file
        // is missing.
        if (File.Exists(trackZipFilePath)) {
            var levelStream = GetLevelStreamFromZip(levelPath);
            if (levelStream == null) {
                return download();
            }
            onSuccess(levelStream);
        } else {
            return download();
        }

        return null;
    }


    /// <summary>
    /// Unpacks one entry into a new MemoryStream that the caller then owns; it returns null when
    /// the entry can't be unpacked.
    /// </summary>
    Stream GetLevelStreamFromZip(string levelPath) {
        var trackStream = new MemoryStream();
        using (var archiveStream = File.OpenRead(trackZipFilePath)) {
            if (ZipUtil.UnpackFile(levelPath, archiveStream, trackStream) == false) {
                return null;
            }
        }
        return trackStream;
    }

    /// <summary>
    /// Deletes levels which are no longer returned from the server, to conserve level.zip size.
    /// </summary>
    void DeleteRemovedLevels(List<Level> levels)
    {
        foreach (var cachedLevel in cachedLevels) {
            // If cached level does not exist in server-levels.
            var level = cachedLevel;
            if (levels.All(l => l.id != level.id)) {
                Debug.Log("Deleting file: " + level.id);
                if (ZipUtil.DeleteZipEntry(level.pathInTrackZip, trackZipFilePath))
                    Debug.Log("Success");
                else
                    Debug.Log("Failed");
            }
        }
    }

    /// <summary>
    /// Moves to the next step and then runs it. ChallengeMenu has no next step, so the default
    /// branch logs and returns without calling BootupState.
    /// </summary>
    public void TransitionToNextState () {
        var oldState = currentState;
        switch (currentState) {
        case State.SelectOpponent:
            currentState = State.SelectTrack;
            break;
        case State.SelectTrack:
            currentState = State.StartChallenge;
            break;
        case State.SelectTrackRandom:
            currentState = State.CreateRandomMatch;
            break;
        case State.StartChallenge:
        case State.CreateRandomMatch:
            currentState = State.Race;
            break;
        case State.Race:
            currentState = State.FinishChallenge;
            break;
        case State.FinishChallenge:
            // After finishing, a creator goes back to the menu, while the other player goes on to
            // collect a reward.
            if (currentChallenge.isCreator) {
                sharedSendToServerPopup.Hide();
                currentState = State.ChallengeMenu;
            } else {
                currentState = State.Collect;
            }
            break;
        case State.ChallengeResults:
            currentState = State.Collect;
            break;
        case State.Collect:
            // After collecting, a creator returns to the menu. Otherwise a challenge still in
            // progress starts its next race, and a completed one goes to track choice to continue
            // against the same opponent.
            if (currentChallenge.isCreator) {
                currentState = State.ChallengeMenu;
            } else if (currentChallenge.status != Challenge.Status.Completed) {
                currentState = State.StartChallenge;
            } else {
                currentState = State.SelectTrack;
            }
            break;
        default:
            Debug.LogError("Transistion from " + currentState + " is not implemented");
            return;
        }

        Debug.Log("From " + oldState + " to " + currentState);

        BootupState();
    }

    /// <summary>
    /// Moves one step back and runs it; states with no backward rule log and stay as they are.
    /// </summary>
    public void TransitionBack() {
        var oldState = currentState;
        switch (currentState) {
        case State.SelectOpponent:
            currentState = State.ChallengeMenu;
            break;
        case State.SelectTrack:
        case State.SelectTrackRandom:
        case State.StartChallenge:
            // Without a current challenge, a new one is still being set up, so going back returns
            // to opponent choice.
            if (currentChallenge == null) {
                currentState = State.SelectOpponent;
            } else {
                currentState = State.ChallengeMenu;
            }
            break;
        case State.Race:
            // Leaving a race drops the current challenge and any queued score before the next menu
            // is opened.
            ClearChallengeState();
            var menus = MonoSingleton<MenuSystem>.instance;
            if (menus.Peek() is PVPChooseOpponent) {
                currentState = State.SelectOpponent;
            } else {
                currentState = State.ChallengeMenu;
            }
            break;
        case State.FinishChallenge:
            currentState = State.ChallengeMenu;
            break;
        case State.Collect:
            currentState = State.ChallengeMenu;
            break;
        case State.ChallengeResults:
            currentState = State.ChallengeMenu;
            break;
        default:
            Debug.LogError("Transistion back from " + currentState + " is not implemented");
            return;
        }

        Debug.Log("Back from " + oldState + " to " + currentState);

        BootupState();
    }

    /// <summary>
    /// Runs the entry method for currentState. Transitions, retries and a delayed Invoke from
    /// RandomMatchmaking all go through here.
    /// </summary>
    public void BootupState() {
        switch (currentState) {
        case State.ChallengeMenu:
            OpenChallengeMenu(refresh: true);
            break;
        case State.SelectOpponent:
            SelectOpponent();
            break;
        case State.SelectTrack:
        case State.SelectTrackRandom:
            SelectTrack();
            break;
        case State.StartChallenge:
            StartChallenge();
            break;
        case State.CreateRandomMatch:
            CreateRandomChallenge();
            break;
        case State.Race:
            Race();
            break;
        case State.FinishChallenge:
            // Finishing through a state transition sends an empty taunt.
            FinishChallenge(string.Empty);
            break;
        case State.ChallengeResults:
            ChallengeResults(currentChallenge);
            break;
        case State.Collect:
            OpenCollect(currentChallenge);
            break;
        }
    }

    /// <summary>
    /// Opens whatever step the controller is in; on first use that is the challenge menu.
    /// </summary>
    public void OpenChallengeMode() {
        BootupState();
    }

    /// <summary>
    /// Ignored while a challenge is in progress. The menu scene is reloaded unless the challenges
    /// menu is already on top.
    /// </summary>
    public void OpenPushNotificationChallenge(string challengeId) {
        if (currentChallenge != null)
            return;

        bool swapScene = true;
        if (MonoSingleton<MenuSystem>.hasInstance) {
            MenuSystem menus = MonoSingleton<MenuSystem>.instance;
            swapScene = menus.IsEmpty() || !(menus.Peek() is PvPChallengesMenu);
        }

        OpenChallengeMenu(showChallengeId: challengeId, swapScene: swapScene, refresh: true);
    }

    /// <summary>
    /// When the challenge has a previous round, it fetches that round's results and shows them.
    /// Otherwise it moves straight on through TransitionToNextState. Retry calls this method again.
    /// </summary>
    public void ChallengeResults(Challenge challenge) {
        var popups = MonoSingleton<PopupSystem>.instance;

        currentState = State.ChallengeResults;
        currentChallenge = challenge;

        if (string.IsNullOrEmpty(challenge.previousChallengeId) == false) {
            sharedSendToServerPopup.Show(() => ChallengeResults(challenge), () => {
                TransitionBack();
            });
            sharedSendToServerPopup.SetText("Loading results...");
            challengeManager.GetChallengeResults(
                challenge.previousChallengeId,
                delegate(ChallengeResults results) {
                    sharedSendToServerPopup.Hide();
                    var me = PublicProfile.GetMe();
                    var opponent = currentChallenge.opponent.ToProfile();
                    var popup = popups.CreatePopup<PVPResultsPopup>("PVPResultsPopup");
                    // The popup's actions are: continue to the next state, watch the replay, or
                    // close. Close clears the challenge and sets the state to the menu without
                    // running BootupState.
                    popup.Setup(results, me, opponent, TransitionToNextState, () => WatchReplay(results, me, opponent), () => {
                        ClearChallengeState();
                        currentState = State.ChallengeMenu;
                    });
                    popups.Push(popup);
                },
                delegate(ResponseStatus status, string msg) {
                    sharedSendToServerPopup.SetFailure();
                });
        } else {
            TransitionToNextState();
        }
    }

    /// <summary>
    /// Loads the level, then plays the previous round's replays with the opponent's profile first.
    /// Cancelling the popup does nothing further.
    /// </summary>
    void WatchReplay(ChallengeResults results, Profile me, Profile opponent) {
        var longTrack = ChallengeTrack.Deserialize(results.level);

        sharedSendToServerPopup.Show(() => WatchReplay(results, me, opponent), () => { });
        sharedSendToServerPopup.SetText("Loading replay...");

        pollableRace = GetLevel(
            longTrack.levelId,
            longTrack.pathInTrackZip,
            delegate(Stream stream) {
                pollableRace = null;
                var track = new TrackDescriptor(longTrack.levelId, stream, longTrack.name, longTrack.environment, longTrack.laps);
                var settings = new GameSystemSettings();
                settings.isWatchingReplay = true;
                var profiles = new Profile[] { opponent, me };
                replayDownloader.DisableFailureAlerts();
                replayDownloader.DownloadAndPlayReplays(GameSystem.GameMode.Challenge, track, results.boardId, profiles, settings,
                    () => {
                        sharedSendToServerPopup.Hide();
                    }, () => {
                        sharedSendToServerPopup.SetFailure();
                    });
            },
            delegate(string error) {
                pollableRace = null;
                sharedSendToServerPopup.SetFailure();
            });
    }

    /// <summary>
    /// Claims the challenge's reward and shows it, then updates the player's level from the reward.
    /// rewardId is cleared after a claim, or when the server reports no reward, so it isn't claimed
    /// twice.
    /// </summary>
    public void OpenCollect(Challenge challenge) {
        var popups = MonoSingleton<PopupSystem>.instance;

        currentState = State.Collect;
        currentChallenge = challenge;
        if (currentChallenge.rewardId != null) {
            sharedSendToServerPopup.Show(() => OpenCollect(challenge), () => {
                TransitionBack();
            });
            sharedSendToServerPopup.SetText("Collecting reward...");
            challengeManager.ClaimReward(
                currentChallenge.rewardId,
                delegate(ChallengeManager.Reward reward) {
                    sharedSendToServerPopup.Hide();
                    var popup = popups.CreatePopup<PVPCollect>("PVPCollectPopup");
                    popup.continueAction = () => {
                        popups.Pop();
                        TransitionToNextState();
                    };
                    var myProfile = PublicProfile.GetMe();
                    myProfile.level = reward.newLevel;
                    myProfile.paragon = reward.newParagon;
                    myProfile.levelProgress = reward.newLevelProgress;
                    myProfile.UpdateModificationDateAndSave();
                    popup.Setup(reward);
                    popups.Push(popup);
                    currentChallenge.rewardId = null;
                },
                delegate(string errorMessage, bool missingReward)
                {
                    if (missingReward) {
                        currentChallenge.rewardId = null;
                        sharedSendToServerPopup.Hide();
                        TransitionToNextState();
                    } else {
						sharedSendToServerPopup.SetFailure();
                    }
                });
        } else {
            // With nothing to collect, it falls back to the challenge menu.
            Debug.LogError("Nothing to collect");
            currentState = State.ChallengeMenu;
            BootupState();
        }
    }

    /// <summary>
    /// Outside the menu scenes, it loads the menu scene and then calls itself again with only
    /// onFinished and showChallengeId, so refresh takes its default of false.
    /// </summary>
    void OpenChallengeMenu(Action onFinished = null, bool swapScene = false, string showChallengeId = null, bool refresh = false) {
        if (Scenes.IsCurrentSceneAny(Scenes.menuScene, Scenes.testMenuScene) == false)
            swapScene = true;

        if (swapScene) {
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
            SceneLoader.Load(Scenes.menuScene, delegate {
                OpenChallengeMenu(onFinished, false, showChallengeId);
            });
        } else {
            ClearChallengeState();
            sharedSendToServerPopup.Hide();
            MenuSystem menus = MonoSingleton<MenuSystem>.instance;

            // An open challenges menu is reused by popping to it; otherwise the main menu (if
            // absent) and a new challenges menu are pushed together.
            if (menus.PopUntil<PvPChallengesMenu>()) {
                var challengesMenu = menus.Peek() as PvPChallengesMenu;
                if (showChallengeId != null)
                    challengesMenu.challengeToShow = showChallengeId;

                if (refresh == true)
                    challengesMenu.RefreshChallenges();

            } else {
                var newMenus = new List<Menu>();
                if (menus.PopUntil<MainMenu>() == false)
                    newMenus.Add( menus.CreateMenu<MainMenu>() );

                var challengesMenu = menus.CreateMenu<PvPChallengesMenu>("PvPChallenges");
                challengesMenu.Init(showChallengeId);

                newMenus.Add(challengesMenu);
                menus.Push(newMenus);
            }

            // Each time the menu opens, the level list is refreshed and the badges are cleared.
            RefreshLevels();

            badges.Clear(challengeManager);

            if (onFinished != null)
                onFinished();
        }
    }

    /// <summary>
    /// Drops the current challenge, pending setup, best score and any score still queued or waiting
    /// for retry.
    /// </summary>
    private void ClearChallengeState () {
        currentChallenge = null;
        nextChallengeOpponent = null;
        nextChallengeTrack = null;
        scoreToUpload = null;
        scoreFailedToUpload = null;
        uploadedTimeUsed = 0;
        ClearBestScore();
    }

    void ClearBestScore() {
        bestScore = null;
        bestScoreChallengeId = null;
        bestDistance = 0;
    }

    public long? bestScore {
        get; private set;
    }
    public long bestDistance {
        get; private set;
    }

    /// <summary>
    /// A lower primary score is better. When there is no primary score, a longer distance only
    /// counts while no primary best exists. With best 65000 and new 64000, the result is true. It
    /// needs a current challenge.
    /// </summary>
    public bool IsScoreBetter(long? primaryScore, long raceDistanceScore) {
        if (bestScoreChallengeId != currentChallenge.challengeId) {
            return true;
        } else if (primaryScore != null) {
            return bestScore == null || primaryScore < bestScore;
        } else {
            return bestScore == null && raceDistanceScore > bestDistance;
        }
    }

    public void SendHighscore(string blobFilePath, long? primaryScore, long raceDistanceScore) {
        SendHighscore(currentChallenge.challengeId, blobFilePath, primaryScore, raceDistanceScore, currentChallenge.timeUsed, currentChallenge.timeAdded);
    }

    /// <summary>
    /// Records the score as the best before uploading it. Making the Score reads and deletes the
    /// blob file. A failed earlier score is dropped in favour of this one, and times are saved to
    /// disk.
    /// </summary>
    void SendHighscore(string challengeId, string blobFilePath, long? primaryScore, long raceDistanceScore, float timeUsed, float timeAdded) {
        bestScore = primaryScore;
        bestDistance = raceDistanceScore;
        bestScoreChallengeId = challengeId;

        scoreToUpload = new Score(challengeId, blobFilePath, primaryScore, raceDistanceScore, timeUsed, timeAdded);
        scoreFailedToUpload = null;

        SaveStoredTimes();
    }

    public void CreateChallenge() {
        currentState = State.SelectOpponent;
        BootupState();
    }

    /// <summary>
    /// A completed challenge goes to track choice, and one with time left starts a race. One out of
    /// time sends an empty score from a temporary file and finishes at once. FinishChallenge sets
    /// the state itself and waits for that upload.
    /// </summary>
    public void PlayChallenge(Challenge challenge) {
        currentChallenge = challenge;
        if (challenge.status == Challenge.Status.Completed) {
            currentState = State.SelectTrack;
        } else if (challenge.timeLeft > 0) {
            currentState = State.StartChallenge;
        } else {
            var tmpPath = Paths.CreateTempFile();
            SendHighscore(tmpPath, null, 0);
            FinishChallenge(null);
            return;
        }
        BootupState();
    }

    /// <summary>
    /// Offers three random levels from the cache. With fewer than three cached, it fetches levels,
    /// shows progress and calls itself again once the list has three or more.
    /// </summary>
    void SelectTrack() {
        if (cachedLevels.Count < 3) {
            Action<List<Level>> onSuccess =delegate (List<Level> levels) {
                sharedSendToServerPopup.Hide();
                if (levels.Count >= 3) {
                    SelectTrack();
                } else {
                    Alert.ShowError("Server Error", "Not enough tracks", Alert.Type.Ok, delegate {
                        TransitionBack();
                    });
                }
            };
            Action< ResponseStatus> onFailed = delegate (ResponseStatus status) {
                sharedSendToServerPopup.SetFailure();
            };
            pollableSelectTrack = RefreshLevels(onSuccess, onFailed);
            sharedSendToServerPopup.Show(() => SelectTrack(), () => {
                TransitionBack();
            });
            sharedSendToServerPopup.SetText("Fetching tracks...");
            return;
        }

        ChallengeTrack challengeTrack = null;
        if (currentChallenge != null)
            challengeTrack = ChallengeTrack.Deserialize(currentChallenge.level);

        var selectedLevels = new List<Level>();
        int tries = 0;
        // For the first 99 tries, a pick is rejected if it is a duplicate or the challenge's
        // current track. After that any pick is accepted, so the loop ends even when only two
        // valid levels exist.
        while (selectedLevels.Count < 3) {
            tries++;
            var randomLevel = cachedLevels[UnityEngine.Random.Range(0, cachedLevels.Count)];
            if (tries < 100) {
                if (selectedLevels.Contains(randomLevel))
                    continue;
                if (challengeTrack != null && challengeTrack.levelId == randomLevel.id)
                    continue;
            }
            selectedLevels.Add(randomLevel);
        }

        sharedSendToServerPopup.Hide();
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<PVPTrackSelect>("PVPTrackSelect");
        // The popup can only be closed when a new challenge is being made.
        popup.Init(selectedLevels.ToArray(), canBeClosed: currentChallenge == null);
        popup.onClose = delegate {
            MonoSingleton<PopupSystem>.instance.Pop();
            TransitionBack();
        };

        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    /// <summary>
    /// A chosen opponent means a new challenge is created, and a chosen track means the current one
    /// is continued. A current challenge with neither goes straight to the race.
    /// </summary>
    void StartChallenge() {
        if (nextChallengeOpponent != null) {
            CreateNewChallenge(TransitionToNextState);
        } else if (nextChallengeTrack != null) {
            ContinueChallenge(TransitionToNextState);
        } else if (currentChallenge != null) {
            TransitionToNextState();
        } else {
            Debug.LogError("Bork bork");
            currentState = State.ChallengeMenu;
            OpenChallengeMenu();
        }
    }

    /// <summary>
    /// If the opponent chooser is already in the menu stack, popping to it is enough. Otherwise the
    /// challenge menu opens first and the chooser is pushed on top of it.
    /// </summary>
    void SelectOpponent() {
        bool wasPopped = MonoSingleton<MenuSystem>.instance.PopUntil<PVPChooseOpponent>();
        if (!wasPopped) {
            OpenChallengeMenu(ShowSelectOpponentMenu);
        }
    }

    void ShowSelectOpponentMenu() {
        MenuSystem menus = MonoSingleton<MenuSystem>.instance;
        // Relies on OpenChallengeMenu leaving PvPChallengesMenu on top; the cast throws if another
        // menu is there.
        var previousMenu = (PvPChallengesMenu)menus.Peek();
        var menu = menus.CreateMenu<PVPChooseOpponent>();
        menu.Init(previousMenu, delegate(Challenge.User opponent) {
            sharedSendToServerPopup.Show();
            sharedSendToServerPopup.SetText("Loading...");

            GetChallengesWithOpponent(opponent,
                delegate(List<Challenge> challenges) {
                    // Only the first page of up to 20 shared challenges is checked; any existing
                    // challenge blocks a new one against this opponent.
                    if (challenges.Count < 1) {
                        nextChallengeOpponent = opponent;
                        TransitionToNextState();
                    } else {
                        sharedSendToServerPopup.Hide();
                        Alert.Show("You already have a challenge against this opponent. If you don't see this challenge in your list of active challenges, then it's their turn to play.", Alert.Type.Ok);
                    }
                },
                delegate(string errorMessage) {
                    sharedSendToServerPopup.Hide();
                    Alert.ShowError("Couldn't create a new challenge. Please check your Internet connection.", errorMessage);
                }
            );
        },
        delegate {
            // Random matchmaking uses its own popup, not the shared one.
            var popup = FindingOpponentPopup.Show();
            RandomMatchmaking(popup);
        });
        menus.Push(menu);
    }

    void GetChallengesWithOpponent(Challenge.User opponent, Action<List<Challenge>> onSuccess, Action<string> onFailed) {
        challengeManager.GetChallengesWithOpponent(
            opponent,
            string.Empty,
            20,
            delegate (ChallengePage page) {
                onSuccess(page.challenges);
            },
            delegate(ResponseStatus status, string errorMessage)
            {
                onFailed(errorMessage);
            });
    }

    /// <summary>
    /// Creates an open challenge with the chosen track and the initial time, then moves on to the
    /// race.
    /// </summary>
    void CreateRandomChallenge() {
        sharedSendToServerPopup.Show();
        sharedSendToServerPopup.SetText("Creating challenge...");
        challengeManager.CreateRandomChallenge(
            nextChallengeTrack.Serialize(),
            initialChallengeTime,
            delegate (Challenge challenge)
            {
                UnityEngine.Debug.Log("Created challenge "+challenge.challengeId);
                sharedSendToServerPopup.Hide();
                nextChallengeOpponent = null;
                nextChallengeTrack = null;
                currentChallenge = challenge;
                PublicProfile.GetMe().pvpStats.randomMatchesCreated++;
                PublicProfile.GetMe().UpdateModificationDateAndSave();
                TransitionToNextState();
            }, 
            delegate(ResponseStatus status, string message) {
                sharedSendToServerPopup.SetFailure();
                Debug.LogError(message);
            });
    }

    /// <summary>
    /// Asks the server for a random match using the player's level, bike class and division.
    /// tryAgain repeats at once with a higher retry count. A null result means the player makes
    /// their own challenge through track choice. A failure retries from a count of zero.
    /// </summary>
    void RandomMatchmaking(FindingOpponentPopup popup, int retry = 0)
    {
        popup.SetRetryCount(retry);
        PublicProfile myProfile = PublicProfile.GetMe();
        long level = myProfile.level;
        int bikeClass = myProfile.bikeClass;

        var achievements = MonoSingleton<AchievementSystem>.instance;
        // 11 is used when the achievement variable is absent.
        var jamDivision = achievements.GetVariable<int>("jam_reach_division", 11);
        challengeManager.FindRandomChallenge(
            level,
            bikeClass,
            jamDivision,
            initialChallengeTime,
            
            delegate(Challenge challenge, bool tryAgain)
            {
                if (tryAgain)
                {
                    RandomMatchmaking(popup, retry + 1);
                }

                else if (challenge == null)
                {
                    popup.Hide();
                    currentState = State.SelectTrackRandom;
                    SelectTrack();
                }

                else
                {
                    // The popup shows the match; after two seconds it hides and BootupState runs.
                    // Invoke looks up methods by name, so these method names must not change.
                    popup.SetSuccess(challenge.opponent.ToProfile());
                    activeChallenges.challenges.Add(challenge);
                    currentChallenge = challenge;
                    currentState = State.StartChallenge;
                    popup.Invoke("Hide", 2);
                    Invoke ("BootupState", 2);

                    // Stats.
                    myProfile.pvpStats.randomMatchesAccepted++;
                    myProfile.UpdateModificationDateAndSave();
                }
            },

            delegate(ResponseStatus status, string message)
            {
                popup.SetFailure(() => RandomMatchmaking(popup));
            }
        );
    }

    /// <summary>
    /// Needs the player's profile to have been downloaded; without it, the request is started again
    /// and the flow goes back.
    /// </summary>
    void CreateNewChallenge(Action onChallengeCreated) {
        if (didDownloadMyUser == false) {
            sharedSendToServerPopup.Hide();

            Debug.LogWarning("Can't create challenge before downloading my own user data.");
            Alert.Show("Couldn't start challenge. Please check your Internet connection.", Alert.Type.Ok);
            RefreshMyUserData();
            TransitionBack();
            return;
        }

        sharedSendToServerPopup.Show();
        sharedSendToServerPopup.SetText("Starting challenge...");
        challengeManager.CreateChallenge(
            nextChallengeOpponent,
            nextChallengeTrack.Serialize(),
            initialChallengeTime,
            delegate (Challenge challenge) {
                UnityEngine.Debug.Log("Created challenge "+challenge.challengeId);
                nextChallengeOpponent = null;
                nextChallengeTrack = null;
                currentChallenge = challenge;
                PublicProfile.GetMe().pvpStats.challengesCreated++;
                PublicProfile.GetMe().UpdateModificationDateAndSave();
                if( onChallengeCreated != null ) {
                    onChallengeCreated();
                }
            }, 
            delegate(ResponseStatus status, string error) {
                sharedSendToServerPopup.SetFailure();
                // The failure callbacks are set directly on the popup, because the Show call above
                // had none.
                sharedSendToServerPopup.onTryAgain = () => { CreateNewChallenge(onChallengeCreated); };
                sharedSendToServerPopup.onCancel = () => { TransitionBack(); };
            });
    }

    /// <summary>
    /// Starts the next round of the current challenge on the chosen track, then calls
    /// onChallengeCreated.
    /// </summary>
    void ContinueChallenge(Action onChallengeCreated) {
        sharedSendToServerPopup.Show(() => ContinueChallenge(onChallengeCreated), () => {
            TransitionBack();
        });
        sharedSendToServerPopup.SetText("Starting challenge...");
        challengeManager.ContinueChallenge(
            currentChallenge,
            nextChallengeTrack.Serialize(),
            initialChallengeTime,
            delegate (Challenge challenge) {
                UnityEngine.Debug.Log("Continue challenge "+challenge.challengeId);
                nextChallengeOpponent = null;
                nextChallengeTrack = null;
                currentChallenge = challenge;
                if( onChallengeCreated != null ) {
                    onChallengeCreated();
                }
            },
            delegate(ResponseStatus status, string error) {
                sharedSendToServerPopup.SetFailure();
            });
    }

    /// <summary>
    /// Debug settings above zero replace the challenge's times before the race. The creator races
    /// alone, and the other player races against a downloaded replay of the opponent.
    /// </summary>
    void Race() {
        if (DebugSettings.instance.pvpTimeAdded > 0)
            currentChallenge.timeAdded = DebugSettings.instance.pvpTimeAdded;

        if (DebugSettings.instance.pvpTimeUsed > 0)
            currentChallenge.timeUsed = DebugSettings.instance.pvpTimeUsed;

        var longTrack = ChallengeTrack.Deserialize(currentChallenge.level);
        var settings = new GameSystemSettings();
        pollableRace = GetLevel(
            longTrack.levelId,
            longTrack.pathInTrackZip,
            delegate(Stream stream) {
                pollableRace = null;
                var track = new TrackDescriptor(longTrack.levelId, stream, longTrack.name, longTrack.environment, longTrack.laps);
                if (currentChallenge.isCreator) {
                    sharedSendToServerPopup.Hide();
                    ClearBestScore();
                    uploadedTimeUsed = 0;
                    GameSystem.StartLevel(GameSystem.GameMode.Challenge, track, settings);
                } else {
                    var opponent = currentChallenge.opponent.ToProfile();

                    sharedSendToServerPopup.Show();
                    sharedSendToServerPopup.SetText("Downloading opponent...");
                    replayDownloader.DisableFailureAlerts();
                    replayDownloader.DownloadAndPlayReplay(track, currentChallenge.boardId, opponent, settings, GameSystem.GameMode.Challenge, false,
                        onSuccess: () => {
                            sharedSendToServerPopup.Hide();
                            ClearBestScore();
                            uploadedTimeUsed = 0;
                        },
                        onFail : () => {
                            sharedSendToServerPopup.SetFailure();
                            sharedSendToServerPopup.onTryAgain = () => { Race(); };
                            sharedSendToServerPopup.onCancel = () => { TransitionBack(); };
                        }
                        );
                }
            },
            delegate(string error) {
                pollableRace = null;
                if (sharedSendToServerPopup.isShowing) {
                    sharedSendToServerPopup.SetFailure();
                    sharedSendToServerPopup.onTryAgain = () => { Race(); };
                    sharedSendToServerPopup.onCancel = () => { TransitionBack(); };
                } else {
                    // No one is listening, go back.
                    TransitionBack();
                }
            });

        // GetLevel returns null when the level came from the archive and the race has already
        // started, so the popup is only shown for a pending download.
        if (pollableRace != null) {
            sharedSendToServerPopup.Show();
            sharedSendToServerPopup.SetText("Downloading track...");
        }
    }

    /// <summary>
    /// Deletes the whole track archive so the level is downloaded again on the next try, then shows
    /// the error over the challenge menu.
    /// </summary>
    public void FailedToStartRace (string levelId, Exception e) {
        Paths.DeleteSafely(trackZipFilePath);
        OpenChallengeMenu(() => {
            Alert.ShowError("Failed to start race. Please try again.", e.ToString());
        });
    }

    public void TrackFinishResult(bool? won, bool didFinishRace) {
        var isCreator = currentChallenge.isCreator;
        if (isCreator && currentChallenge.opponent == null) {
            return;
        }

        var result = won != null ? (won == true ? "won" : "lost") : "draw";
    }

    /// <summary>
    /// An empty taunt skips the popup and continues at once. A null opponent is shown as "Random"
    /// and has no id.
    /// </summary>
    public void ShareTaunt(string taunt, Profile opponent, string trackName, bool? won, string myTime, string timeDiff, Action doAfterShare) {
        if (string.IsNullOrEmpty(taunt)) {
            doAfterShare();
        } else {
            var opponentName = (string)null;
            var opponentFacebookName = (string)null;
            var opponentFacebookId = (string)null;
            if (opponent == null) {
                opponentName = "Random";
                opponentFacebookName = "Random";
            } else {
                opponentName = opponent.GetNameForTwitter();
                opponentFacebookName = opponent.GetNameForFacebook();
                opponentFacebookId = opponent.facebookId;
            }
            var popups = MonoSingleton<PopupSystem>.instance;
            var popup = popups.CreatePopup<PVPShareTauntPopup>("PVPShareTauntPopup");
            popup.Init(taunt, opponentName, opponentFacebookName, opponentFacebookId, trackName, won, myTime, timeDiff, doAfterShare);
            popups.Push(popup);
        }
    }

    /// <summary>
    /// Works in two phases. While a score is still uploading, it only shows the popup, and its
    /// closeAction calls this method again once nothing is pending. Then it sends the finish
    /// request, updates stats and moves on.
    /// </summary>
    public void FinishChallenge(string tauntMessage) {
        currentState = State.FinishChallenge;
        MonoSingleton<TurboNet>.instance.useLowResources = false;

        if (hasScoreToUpload) {
            Debug.Log("Wait for challenge score to upload...");
            finishChallengeScoreUploadFailed = false;
            sharedSendToServerPopup.Show(
                retryAction: () => {
                    finishChallengeScoreUploadFailed = false;
                    // MinValue makes LateUpdate's retry check pass at once, so pressing retry
                    // uploads the failed score on the next frame.
                    lastReuploadTime = DateTime.MinValue;
                },
                onCancel: () => {
                    TransitionBack();
                },
                closeAction: () => {
                    if (!sharedSendToServerPopup.isFailure) {
                        // closeAction switches the popup to failure when the upload failed, and
                        // finishes once no score is pending.
                        if (finishChallengeScoreUploadFailed) {
                            sharedSendToServerPopup.SetFailure();
                        } else if (!hasScoreToUpload) {
                            Debug.Log("Challenge score uploaded");
                            FinishChallenge(tauntMessage);
                        }
                    }
                }
                );

            sharedSendToServerPopup.SetText("Sending score...");
            return;
        }

        Debug.Log("Finishing challenge...");

        sharedSendToServerPopup.Show(
            retryAction: () => {
                FinishChallenge(tauntMessage);
            },
            onCancel: () => {
                TransitionBack();
            }
        );
        sharedSendToServerPopup.SetText("Sending score...");
        // Set so that LateUpdate doesn't start score or time uploads while the finish request is
        // pending.
        isUploading = true;

        // Stats.
        var myProfile = PublicProfile.GetMe();
        var bikeClass = myProfile.bikeClass;
        var achievements = MonoSingleton<AchievementSystem>.instance;
        var jamDivision = achievements.GetVariable<int>("jam_reach_division", 11);

        challengeManager.FinishChallenge(
            currentChallenge.challengeId,
            tauntMessage,
            bikeClass,
            jamDivision,
            delegate(FinishChallengeResult result) {
                var achievementSystem = MonoSingleton<AchievementSystem>.instance;

                MarkLevelAsSeen(ChallengeTrack.Deserialize(currentChallenge.level).levelId);

                // Checked before status is set to Completed below; the other order would never
                // count an accepted invite.
                if (currentChallenge.status == Challenge.Status.Invited) {
                    // Stats.
                    myProfile.pvpStats.challengesAccepted++;
                    myProfile.UpdateModificationDateAndSave();
                }

                isUploading = false;
                Debug.Log("Finishing challenge successful");
                currentChallenge.rewardId = result.rewardId;
                currentChallenge.status = Challenge.Status.Completed;
                currentChallenge.Poke();
                // A challenge the server reports as deleted doesn't count as a played match.
                if (!result.deleted) {
                    int pvpMatchesPlayed = achievementSystem.GetVariable<int>("pvp_matches_played", 0);
                    achievementSystem.SetVariable("pvp_matches_played", pvpMatchesPlayed + 1);
                    achievementSystem.SaveIfDirty();
                }
                TransitionToNextState();
            },
            delegate(ResponseStatus status, string errorMessage)
            {
                isUploading = false;
                sharedSendToServerPopup.SetFailure();
            });

    }

    public bool IsChallengeHidden(string challengeId) {
        return hiddenChallengeIds.Contains(challengeId);
    }

    public void HideChallenge(string challengeId) {
        // The file is only rewritten when the set actually changed.
        if (hiddenChallengeIds.Add(challengeId)) {
            SaveHidden();
        }
    }

    public void UnhideChallenge(string challengeId) {
        if (hiddenChallengeIds.Remove(challengeId)) {
            SaveHidden();
        }
    }

    /// <summary>
    /// After the server confirms, the challenge is removed from all four local lists at once,
    /// without waiting for a refresh. Cancel does nothing.
    /// </summary>
    public void DeleteChallenge(string challengeId, Action onSuccess) {
        sharedSendToServerPopup.Show(() => DeleteChallenge(challengeId, onSuccess), () => { });
        sharedSendToServerPopup.SetText("Deleting...");
        challengeManager.DeleteChallenge(
            challengeId,
            delegate {
                sharedSendToServerPopup.Hide();
                completedChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
                inviteChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
                activeChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
                waitingChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
                onSuccess();
            },
            delegate(ResponseStatus status, string msg) {
                Debug.LogError(msg);
                sharedSendToServerPopup.SetFailure();
            }
        );
    }

    /// <summary>
    /// The local Poke and the unhide happen whatever the server answers.
    /// </summary>
    public void PokeChallenge(Challenge challenge) {
        challenge.Poke();
        challengeManager.PokeChallenge(
            challenge.challengeId,
            delegate {
                UnityEngine.Debug.Log("Poke successful");
            },
            delegate(ResponseStatus status, string message) {
                Debug.LogError("Failed to poke: " + message);
            });
        UnhideChallenge(challenge.challengeId);
    }

    /// <summary>
    /// The same request closure serves as the first attempt and as the popup's retry action.
    /// </summary>
    public void AwardXPBoost(float multiplier, Action<ChallengeManager.PurchaseReward> onSuccess, Action onCancel = null) {
        Action<string, ResponseStatus> onFailure = delegate(string errorMessage, ResponseStatus status)
        {
            Debug.LogError("Failed to upload xp boost: " + errorMessage);
            sharedSendToServerPopup.SetFailure();
        };
        Action serverRequest = delegate {
            challengeManager.AwardXPBoost(
                multiplier,
                delegate(ChallengeManager.PurchaseReward reward) {
                    sharedSendToServerPopup.Hide();
                    onSuccess(reward);
                },
                delegate(ResponseStatus status, string message) {
                    onFailure(message, status);
                });
        };
        sharedSendToServerPopup.Show(() => serverRequest(),
            () => { if (onCancel != null) onCancel(); }); // onCancel
        sharedSendToServerPopup.SetText("Sending information...");
        serverRequest();
    }

    /// <summary>
    /// Works like AwardXPBoost, but sends the purchase request with the multiplier.
    /// </summary>
    public void PurchaseXPBoost(PurchaseRequest request, bool isFree, float multiplier, Action<ChallengeManager.PurchaseReward> onSuccess, Action onCancel = null) {
        Action<string, ResponseStatus> onFailure = delegate(string errorMessage, ResponseStatus status)
        {
            Debug.LogError("Failed to upload xp boost: " + errorMessage);
            sharedSendToServerPopup.SetFailure();
        };
        Action serverRequest = delegate {
            challengeManager.PurchaseXPBoost(
                request,
                multiplier,
                delegate(ChallengeManager.PurchaseReward reward) {
                    sharedSendToServerPopup.Hide();
                    onSuccess(reward);
                },
                delegate(ResponseStatus status, string message) {
                    onFailure(message, status);
                });
        };
        sharedSendToServerPopup.Show(() => serverRequest(), 
            () => { if (onCancel != null) onCancel(); }); // onCancel
        sharedSendToServerPopup.SetText("Sending...");
        serverRequest();
    }

    /// <summary>
    /// Saves times when the app is paused during a challenge, so time played survives if the app is
    /// closed in the background.
    /// </summary>
    public void OnApplicationPause(bool pause) {
        if (pause && currentChallenge != null) {
            SaveStoredTimes();
        }
    }

    /// <summary>
    /// Uploads the queued score with the current challenge's times. The callbacks only change state
    /// if scoreToUpload is still the same object, so a newer score queued in the meantime isn't
    /// cleared.
    /// </summary>
    void LateUpdate_UpdateChallenge() {
        isUploading = true;

        var score = scoreToUpload;
        uploadedTimeUsed = currentChallenge.timeUsed;
        challengeManager.UpdateChallenge(
            score.challengeId, score.primaryScore, score.raceDistanceScore, score.blobFile, currentChallenge.timeUsed, currentChallenge.timeAdded,
            delegate {
                isUploading = false;
                if (score == scoreToUpload)
                {
                    scoreToUpload = null;
                    finishChallengeScoreUploadFailed = false;
                }
            },
            delegate(ResponseStatus status, string errorMessage) {
                isUploading = false;
                if (score == scoreToUpload) {
                    scoreToUpload = null;
                    // The failed score is parked for LateUpdate to retry after the delay.
                    scoreFailedToUpload = score;
					finishChallengeScoreUploadFailed = true;
				}
            });
    }

    /// <summary>
    /// Sends only the time values. uploadedTimeUsed is updated before the result arrives, so a
    /// failed update waits for another 30 seconds of play before it is sent again.
    /// </summary>
    void LateUpdate_UpdateChallengeTime() {
        var timeUsed = currentChallenge.timeUsed;
        var timeAdded = currentChallenge.timeAdded;
        uploadedTimeUsed = timeUsed;

        isUploading = true;

        challengeManager.UpdateChallengeTime(
            currentChallenge.challengeId, timeUsed, timeAdded,
            delegate {
                isUploading = false;
            },
            delegate(ResponseStatus status, string errorMessage) {
                isUploading = false;
            });
    }

    /// <summary>
    /// Does nothing while the install or bailout scene is loaded. After that it polls every pending
    /// request, refreshes badges, and retries, sends and time-updates uploads, in that order.
    /// </summary>
    private void LateUpdate() {
        if (started == false) {
            if (Application.loadedLevelName == Scenes.installAssets || Application.loadedLevelName == Scenes.bailoutScene) {
                return;
            }

            started = true;
        }

        challengeManager.Poll();
        replayDownloader.Poll();
        if (pollableRace != null)
            pollableRace.Poll();

        if (pollableSelectTrack != null)
            pollableSelectTrack.Poll();

        if (didDownloadMyUser == false && myUserClient != null) {
            myUserClient.Poll();
        }

        if (!MonoSingleton<TurboNet>.instance.useLowResources) {
            badges.UpdateIfNeeded(challengeManager);
        }

        if (isUploading)
        {
            return;
        }

        if (!MonoSingleton<TurboNet>.instance.useLowResources && scoreFailedToUpload != null) {
            var retryUploadAfterSec = retryUploadAfterSeconds;
            if (currentState == State.FinishChallenge) {
                if (sharedSendToServerPopup.isShowing) {
                    retryUploadAfterSec = retryUploadFastAfterSeconds;
                }
            }
            // With the ten-second delay, a score that failed at 12:00:00 is queued again on the
            // first frame after 12:00:10.
            if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastReuploadTime, retryUploadAfterSec) == false) {
                lastReuploadTime = DateTime.UtcNow;
                scoreToUpload = scoreFailedToUpload;
                scoreFailedToUpload = null;
            }
        }

        if (scoreToUpload != null) {
            LateUpdate_UpdateChallenge();
        }

        if (MonoSingleton<GameSystem>.hasInstance) {
            var game = MonoSingleton<GameSystem>.instance;
            if (game.gameMode == GameSystem.GameMode.Challenge) {
                var logic = MonoSingleton<LogicSystem>.instance;
                var challenge = currentChallenge;
                var timeUsed = challenge.timeUsed;
                var timeAdded = challenge.timeAdded;
                // Uploads once 30 seconds of play have built up since the last upload, or when
                // time has run out and that final value isn't sent yet. With 60 uploaded and 91
                // used, the gap of 31 sends an update.
                var shouldUpload = timeUsed - uploadedTimeUsed > uploadTimeInterval || (timeUsed == timeAdded && timeUsed != uploadedTimeUsed);
                // Time updates only go out while the race clock is stopped, the level isn't
                // finished and no replay is being watched.
                var hasNoOtherUploadInCategory = logic.isLevelFinished == false && logic.isRaceClockRunning == false && game.settings.isWatchingReplay == false;
                if (shouldUpload && hasNoOtherUploadInCategory) {
                    LateUpdate_UpdateChallengeTime();
                }
            }
        }
    }
}
