/*
 * Fetches one or several replay archives by board and user id through a polled network client,
 * unpacks the zip entry named "blob" from each into a MemoryStream, and starts a level with one
 * OpponentDetails per usable replay. The owner must call Poll repeatedly while a download runs,
 * because the shared client field is the only thing that drives it. Clearing that field on cancel
 * or on completion stops the polling. When a single download fails, the code falls back to a cache
 * file, then to the player's own local score or a solo race, and uses the alert strings to ask the
 * user. The multi-replay path instead falls back to the jam cache, and only in Jam mode.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// Given profile and board identifiers, downloads the specified replay, creates
/// an OpponentDetails, and starts the game level. It can be consulted for its
/// replay downloading machinery without loading a level.
/// </summary>
public class ReplayDownloader : Pollable {
    /// <summary>
    /// Set while a download is pending. It is cleared when the response is handled or when the
    /// activity popup is cancelled. Poll forwards to it only while it is non-null.
    /// </summary>
    Client client;

    #region localized strings
    // <summary>
    // Text that appears in an alert if you click to watch a replay that can't
    // be downloaded. Each game variant should post this text in GameSystem.cs.
    // </summary>
    public string alertWatchReplayFailed =
        "Couldn't download replay.\n"
            + "Please make sure you have an Internet connection.";
    // <summary>
    // Text that appears in an alert if you want to play against yourself, but
    // your replay can't be downloaded or found locally.
    // </summary>
    public string alertPlayAgainstMyself =
        "Couldn't download opponent.\n"
            + "Would you like to race against your own best time?";
    // <summary>
    // Text that appears in an alert if you want to play against a specific
    // opponent, but this opponent's replay can't be downloaded or found locally.
    // </summary>
    public string alertPlayWithoutOpponent =
        "Couldn't download opponent.\n"
            + "Would you like to race solo?";
    // <summary>
    // Text that appears in an alert if you want to play against a specific
    // opponent, but this opponent's replay can't be downloaded or found locally.
    // </summary>
    public string alertCantPlayWithoutOpponent =
        "Couldn't download opponent.\n"
            + "Please make sure you have an Internet connection.";
    #endregion

    public ReplayDownloader()
    {
    }

    /// <summary>
    /// Clear localized error and failure strings.
    /// </summary>
    public void DisableFailureAlerts()
    {
        // With every alert cleared, Failure calls its failure delegate directly. SuccessWithErrors
        // likewise starts the fallback level (own best time or solo) without asking.
        this.alertCantPlayWithoutOpponent = null;
        this.alertPlayAgainstMyself = null;
        this.alertPlayWithoutOpponent = null;
        this.alertWatchReplayFailed = null;
    }

    /// <summary>
    /// Downloads multiple replays, creates OpponentDetails array, and starts
    /// the game level.
    /// </summary>
    public void DownloadAndPlayReplays(GameSystem.GameMode gameMode,
        TrackDescriptor track, string boardId, Profile[] profiles,
        GameSystemSettings settings, Action onSuccess=null,
        Action onFailure=null, bool showActivityPopup=true)
    {
        // The popup's cancel handler only drops the client. After that, Poll no longer reaches it,
        // and no callback passed in here is invoked by this class.
        if (showActivityPopup)
        {
            ActivityPopup.Show(
                settings.isWatchingReplay
                    ? "Downloading replays..."
                    : "Downloading opponents..."
            ,
                delegate (ActivityPopup popup) {
                    this.client = null;
                }
            );
        }

        this.client = TurboNet.instance.InstantiateClient();
        // Keyed by userId. Each answered profile gets exactly one entry, which is null when
        // nothing usable was obtained. The number of entries is how completion is detected.
        Dictionary<string, MemoryStream> streams = new Dictionary<string, MemoryStream>();

        // NOTE: We can't do a batch download, because rendered frames are not
        // included in the replay. We'd need one API call per replay to request
        // rendered frames - this should only be implemented if it's needed, as
        // such requests might be costly for the server.

        foreach (var profile in profiles)
        {
            UnityEngine.Debug.Log("Requesting blob for: " + profile.userId);
            // Both callbacks share streams. Whichever response arrives last triggers
            // MultipleReplaysHandle, once the dictionary holds an entry per profile.
            client.RequestBlob(boardId, profile.userId, (byte[] bytes) => {
                UnityEngine.Debug.Log("Download replay was successful");

                MemoryStream memoryStream = null;
                try
                {
                    // Peeks at the first byte: a '{' means the server answered with JSON text
                    // instead of a zip archive. An empty array throws here and is caught below,
                    // which leaves the profile to the cache or null fallbacks.
                    string maybeJson = Encoding.UTF8.GetString(bytes, 0, 1);
                    if (maybeJson == "{")
                    {
                        UnityEngine.Debug.LogWarning("Invalid downloaded replay:\n" + Encoding.UTF8.GetString(bytes));
                    }
                    else
                    {
                        using (var stream = new MemoryStream(bytes))
                        {
                            memoryStream = ReadReplayFromStream(stream);
                        }

                        // Only archives that unpacked are written to the jam cache path. A later
                        // fallback therefore reads a copy that unpacked once.
                        if (memoryStream != null)
                        {
                            // save replay!
                            File.WriteAllBytes(TurboNet.instance.jamManager.GetCachedReplayPath(boardId, profile.userId), bytes);
                        }

                        // Stored even when unpacking returned null. The profile then counts as
                        // answered, and the cache lookup below is skipped for it.
                        streams[profile.userId] = memoryStream;
                    }
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError(exception);
                }

                // The previously cached replay for this board and user is read back only in Jam
                // mode, and only when this response left no entry.
                if (!streams.ContainsKey(profile.userId) &&
                    (gameMode == GameSystem.GameMode.Jam) &&
                    File.Exists(TurboNet.instance.jamManager.GetCachedReplayPath(boardId, profile.userId)))
                {
                    byte[] replayBytes = File.ReadAllBytes(TurboNet.instance.jamManager.GetCachedReplayPath(boardId, profile.userId));

                    using (var stream = new MemoryStream(replayBytes))
                    {
                        memoryStream = ReadReplayFromStream(stream);
                    }

                    streams[profile.userId] = memoryStream;
                }

                // Guarantees one entry per response, so the completion count advances even when
                // every source failed.
                if (!streams.ContainsKey(profile.userId))
                {
                    streams[profile.userId] = null;
                }

                GC.Collect();

                // Example: with three profiles, two successful downloads and one failure, the
                // third response (whichever it is) brings Count to 3 and starts the handling. With
                // an empty profiles array no request is made, and this never runs.
                if (streams.Count >= profiles.Length)
                {
                    this.MultipleReplaysHandle(gameMode, track, settings, profiles, streams, onSuccess, onFailure, showActivityPopup);
                }
            }, (string errorMessage) => {
                UnityEngine.Debug.LogWarning("Replay download failed due to: " + errorMessage);

                // Network failures skip the jam cache and count as a missing replay.
                streams[profile.userId] = null;

                if (streams.Count >= profiles.Length)
                {
                    this.MultipleReplaysHandle(gameMode, track, settings, profiles, streams, onSuccess, onFailure, showActivityPopup);
                }
            });
        }
    }

    private void MultipleReplaysHandle(GameSystem.GameMode gameMode, TrackDescriptor track, GameSystemSettings settings, Profile[] profiles,
        Dictionary<string, MemoryStream> streams, Action onSuccess, Action onFailure, bool showActivityPopup)
    {
        // Dropping the client ends polling. The popup is popped only when showActivityPopup is
        // set, because only then was it shown.
        this.client = null;
        if (showActivityPopup)
        {
            MonoSingleton<PopupSystem>.instance.Pop();
        }

        var opponentList = new List<OpponentDetails>();
        // Profiles are walked in their given order. The opponent array therefore keeps the
        // caller's order, minus the profiles that have no replay.
        foreach (var profile in profiles)
        {
            MemoryStream downloadedWatchedStream = streams[profile.userId];
            if (downloadedWatchedStream == null)
            {
                continue;
            }
            opponentList.Add(new OpponentDetails(profile, downloadedWatchedStream));
        }

        // The whole load fails only when no replay at all is usable; a partial set still starts
        // the level.
        if (opponentList.Count == 0)
        {
            Failure(this.alertCantPlayWithoutOpponent, onFailure);
            return;
        }

        if (onSuccess != null)
        {
            onSuccess();
        }

        GameSystem.StartLevel(gameMode, track, settings, opponentList.ToArray());
    }

    /// <summary>
    /// Downloads    the specified replay, creates OpponentDetails, and starts
    /// the game level.
    /// </summary>
    public void DownloadAndPlayReplay(TrackDescriptor track, string boardId,
        Profile profile, GameSystemSettings settings,
        GameSystem.GameMode gameMode, bool fallbackOnLocalScore=false,
        string cacheFilepath=null,
        Action onSuccess=null, Action onCancel=null, Action onFail=null,
        bool showActivityPopup=true)
    {
        User user = TurboNet.instance.user;
        // Compares against the signed-in user; with nobody signed in this is false.
        settings.isPlayingAgainstMyself = user != null && user.userId == profile.userId;

        // An empty id means there is no remote opponent. The download is skipped and no cache file
        // is passed, which leaves only the local-score fallback.
        if (String.IsNullOrEmpty(profile.userId))
        {
            UnityEngine.Debug.Log("Download replay got null opponent. Trying to play against my own best time instead.");
            settings.isPlayingAgainstMyself = true;
            PlayAgainstLocalFile(gameMode, track, boardId, profile, settings, fallbackOnLocalScore, null, onSuccess, onCancel, onFail);
            return;
        }

        if (showActivityPopup)
        {
            ActivityPopup.Show(
                settings.isWatchingReplay
                    ? "Downloading replay..."
                    : "Downloading opponent..."
            ,
                delegate (ActivityPopup popup) {
                    // Cancelling drops the client so Poll stops reaching it, then reports
                    // onCancel.
                    this.client = null;
                    if (onCancel != null)
                    {
                        onCancel();
                    }
                }
            );
        }

        this.client = TurboNet.instance.InstantiateClient();
        client.RequestBlob(boardId, profile.userId, (byte[] bytes) => {
            UnityEngine.Debug.Log("Download replay was successful");

            // The client and popup are released first. Any alert shown by the fallbacks below
            // therefore appears after the activity popup is gone.
            client = null;
            if (showActivityPopup)
            {
                PopupSystem.instance.Pop();
            }

            MemoryStream memoryStream = null;
            bool missingBlob = false;
            try
            {
                // A leading '{' marks a JSON error reply. Its missingBlob flag, when present and
                // true, later forces the local-score fallback even if the caller did not request
                // it. If that reply fails to parse, the error is ignored and the flag stays false.
                bool mightBeJsonError = Encoding.UTF8.GetString(bytes, 0, 1) == "{";
                if (mightBeJsonError)
                {
                    string responseStr = Encoding.UTF8.GetString(bytes);
                    UnityEngine.Debug.LogWarning("Invalid downloaded replay:\n" + responseStr);
                    try {
                        var responseJson = JSON.DeserializeString(responseStr);
                        missingBlob = responseJson.GetValue<bool>("missingBlob", false);
                    } catch {
                    }
                }
                else
                {
                    // The raw archive bytes are cached before unpacking, through AtomicFileWriter,
                    // after the folder is created. A write failure is logged and does not stop
                    // playback.
                    if (cacheFilepath != null)
                    {
                        try {
                            string directory = Path.GetDirectoryName(cacheFilepath);
                            Directory.CreateDirectory(directory);
                            using (var cachedFile = AtomicFileWriter.Open(cacheFilepath))
                            {
                                cachedFile.Write(bytes, 0, bytes.Length);
                            }

                        } catch(Exception exception) {
                            UnityEngine.Debug.LogException(exception);
                        }
                    }

                    // DebugSaveReplay carries a Conditional attribute. This call is compiled away
                    // unless TURBO_DEBUG is defined, whatever the setting says.
                    if (DebugSettings.instance.saveWatchedReplays)
                    {
                        DebugSaveReplay(boardId, profile, bytes);
                    }

                    using (var stream = new MemoryStream(bytes))
                    {
                        memoryStream = ReadReplayFromStream(stream);
                    }
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError(exception);
            }

            GC.Collect();

            // Null here covers a JSON reply, an archive that did not unpack, or an exception; all
            // of these go to the local fallbacks.
            if (memoryStream == null)
            {
                PlayAgainstLocalFile(gameMode, track, boardId, profile, settings,
                    fallbackOnLocalScore || missingBlob, cacheFilepath,
                    onSuccess, onCancel, onFail);
                return;
            }

            if (onSuccess != null)
            {
                onSuccess();
            }

            GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails(profile, memoryStream));
        }, (string errorMessage) => {
            UnityEngine.Debug.Log("Replay download failed due to: " + errorMessage);

            client = null;
            if (showActivityPopup)
            {
                PopupSystem.instance.Pop();
            }

            // Unlike the success path, a failed request never sets missingBlob. Only the caller's
            // fallbackOnLocalScore decides whether the player's own best time may be used.
            PlayAgainstLocalFile(gameMode, track, boardId, profile, settings,
                fallbackOnLocalScore, cacheFilepath,
                onSuccess, onCancel, onFail);
        });
    }

    /// <summary>
    /// Decision order: a readable cache file plays against the given profile. Otherwise, when
    /// watching, only the user's own local score may stand in, and that needs both
    /// isPlayingAgainstMyself and fallbackOnLocalScore. When racing with fallback allowed, the user
    /// is offered their own best time if its blob file exists, or else a solo race. With no
    /// fallback allowed, it fails with an alert.
    /// </summary>
    public void PlayAgainstLocalFile(GameSystem.GameMode gameMode,
        TrackDescriptor track, string boardId, Profile profile,
        GameSystemSettings settings, bool fallbackOnLocalScore,
        string cacheFilepath,
        Action onSuccess, Action onCancel, Action onFail)
    {
        // This can only play back a replay, but not if this is multiplayer.
        // For multiplayer, profile is just a random competitor; but that
        // doesn't mean we can't play against our own replay - see next clause!

        MemoryStream cacheMemoryStream = null;
        if (cacheFilepath != null)
        {
            try {
                // A missing file gives null without an exception. Read errors are logged and also
                // leave null.
                cacheMemoryStream = ReadReaplyFromFile(cacheFilepath);
            } catch (Exception exception) {
                UnityEngine.Debug.LogException(exception);
            }
        }

        if (cacheMemoryStream == null)
        {
            // Fall back to the local score
            if (settings.isWatchingReplay)
            {
                if (settings.isPlayingAgainstMyself && fallbackOnLocalScore)
                {
                    // The score is used only when it names a blob file that still exists on disk.
                    var localScore = TurboNet.instance.GetLocalScores().FindScore(boardId);
                    if (localScore != null && localScore.blobFilePath != null && File.Exists(localScore.blobFilePath))
                    {
                        if (onSuccess != null)
                        {
                            onSuccess();
                        }
                        // NOTE: Must pass correct profile!
                        GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails(PublicProfile.GetMe().ToProfile(), localScore.blobFilePath));
                        return;
                    }
                }

                Failure(this.alertWatchReplayFailed, onFail);
            }
            else if (fallbackOnLocalScore)
            {
                var localScore = TurboNet.instance.GetLocalScores().FindScore(boardId);
                if (localScore != null && localScore.blobFilePath != null && File.Exists(localScore.blobFilePath))
                {
                    // The flag is set before the alert, so it stays set even if the user declines.
                    settings.isPlayingAgainstMyself = true;
                    SuccessWithErrors(this.alertPlayAgainstMyself, onSuccess, onCancel,
                        () => { GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails(PublicProfile.GetMe().ToProfile(), localScore.blobFilePath)); });
                    return;
                }

                // Starts the level without any OpponentDetails.
                SuccessWithErrors(this.alertPlayWithoutOpponent, onSuccess, onCancel,
                    () => { GameSystem.StartLevel(gameMode, track, settings); });
            }
            else
            {
                Failure(this.alertCantPlayWithoutOpponent, onFail);
            }
            return;
        }

        if (cacheMemoryStream != null)
        {
            if (onSuccess != null)
            {
                onSuccess();
            }

            GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails(profile, cacheMemoryStream));
        }
    }

    /// <summary>
    /// On both branches startLevel runs after onSuccess. On a declined alert only onCancel runs, so
    /// the caller gets at most one of the two.
    /// </summary>
    private void SuccessWithErrors(string errorText,
        Action onSuccess, Action onCancel, Action startLevel)
    {
        // If there's no alert, just start the level.
        if (String.IsNullOrEmpty(errorText))
        {
            if (onSuccess != null)
            {
                onSuccess();
            }
            startLevel();
        }
        // Present an alert. Start the level if s/he answers "yes."
        else
        {
            Alert.Show(errorText
            , Alert.Type.YesNo
            ,
                delegate (MessagePopup popup, string action) {
                    // Only this exact action string starts the level; any other action goes to
                    // onCancel.
                    if (action == "是")
                    {
                        if (onSuccess != null)
                        {
                            onSuccess();
                        }
                        startLevel();
                    }
                    else if (onCancel != null)
                    {
                        onCancel();
                    }
                }
            );
        }
    }

    // Handles either present the failure error message or executes the
    // failure delegate.
    private void Failure(string errorText, Action onFail)
    {
        // If there's no alert, just fail.
        if (String.IsNullOrEmpty(errorText))
        {
            if (onFail != null)
            {
                onFail();
            }
        }
        // Present a required "OK" message. Fail when s/he says "OK."
        else
        {
            // onFail runs only after the user dismisses the alert, so the caller's failure
            // handling waits on that tap.
            Alert.Show(errorText, Alert.Type.Ok, delegate(MessagePopup popup, string action) {
                if (onFail != null)
                {
                    onFail();
                }
            });
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for an archive that did not unpack, but logs only
    /// the second case.
    /// </summary>
    private static MemoryStream ReadReaplyFromFile(string filepath)
    {
        if (!File.Exists(filepath))
        {
            return null;
        }

        using (var file = File.OpenRead(filepath))
        {
            MemoryStream memoryStream = ReadReplayFromStream(file);
            if (memoryStream == null)
            {
                UnityEngine.Debug.LogWarning("Failed to read replay " + filepath + ".");
            }
            return memoryStream;
        }
    }

    /// <summary>
    /// Replays are zip archives holding an entry named "blob". Its reported size presizes the
    /// buffer, and a size of zero or less counts as no replay.
    /// </summary>
    private static MemoryStream ReadReplayFromStream(Stream fileStream)
    {
        int blobSize = (int)ZipUtil.GetFileSize("blob", fileStream, true);
        if (blobSize <= 0)
        {
            UnityEngine.Debug.LogWarning("Invalid replay blob size " + blobSize + ".");
            return null;
        }

        var memoryStream = new MemoryStream(blobSize);

        // Rewound before unpacking, since the size query may have moved the position. This means
        // the stream must be seekable.
        fileStream.Seek(0, SeekOrigin.Begin);
        if (!ZipUtil.UnpackFile("blob", fileStream, memoryStream, false))
        {
            UnityEngine.Debug.LogWarning("Failed to unpack replay blob.");
            memoryStream.Close();
            return null;
        }

        return memoryStream;
    }

    /// <summary>
    /// The owner must call this regularly while a download is pending. It does nothing once client
    /// is cleared.
    /// </summary>
    public void Poll()
    {
        if (this.client != null)
        {
            this.client.Poll();
        }
    }

    /// <summary>
    /// Writes the untouched downloaded archive to the desktop as "&lt;profile name&gt;-&lt;board
    /// id&gt;.replay" with invalid characters removed, replacing any file of that name.
    /// </summary>
    [Conditional("TURBO_DEBUG")]
    void DebugSaveReplay(string boardId, Profile profile, byte[] bytes)
    {
        string userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string filename = Paths.RemoveInvalidCharacters(profile.name + "-" + boardId);
        string filepath = Path.Combine(userDesktop, filename + ".replay");
        using(var file = new FileStream(filepath, FileMode.Create, FileAccess.Write))
        {
            file.Write(bytes, 0, bytes.Length);
        }
    }
}
