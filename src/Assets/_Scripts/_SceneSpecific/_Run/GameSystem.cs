/*
 * Runs one race scene from start to finish. The static StartLevel builds the opponents, shows an
 * ad, loads the game scene and then calls LoadLevel on that scene's GameSystem. LoadLevel builds
 * the track, parallax, player bike, replay opponents, camera and hidden result menus, and only
 * then sets isLevelLoaded and enables the component. Once loaded, FixedUpdate steps input, auto
 * throttle, physics, replay recording and replay playback, and Update handles pausing, idle auto
 * pause, rockets and graphics. The isPaused setter is the shared gate for muting, screen sleep and
 * the pause menu. CrossedFinishLine, FinishRace and ShowEndRaceMenus close the recording, submit
 * the score and push results, while RestartLevel and ReplayRace reuse the loaded objects without
 * reloading the scene.
 */
#define TURBO_DEBUG

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Segmentio.Model;
using Drasania.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Other code reaches this class through MonoSingleton&lt;GameSystem&gt;.instance, but StartLevel
/// finds the game scene's copy with FindObjectOfType once the scene has loaded.
/// </summary>
public class GameSystem : MonoSingleton<GameSystem> {

    public static GameSystem getinstance;

    /// <summary>
    /// The values start at 1, so a zero-valued GameMode matches no member and takes the default
    /// branch of StartLevel's switch, which starts the race without an ad.
    /// </summary>
    public enum GameMode { Career = 1, ReplayAttack = 2, Jam = 3, Challenge = 4 }
    
    public ReplayBike replayBikePrefab;
    public BikeCamera bikeCamera;

    /// <summary>
    /// Holds the player bike and every replay bike. LoadLevel sorts it by world z and gives out
    /// start numbers from that order. A bike added later, such as the challenge ghost, needs the
    /// start numbers assigned again, which LoadGhost does.
    /// </summary>
    public List<Bike> allBikes = new List<Bike>();
    /// <summary>
    /// Keeps replay bikes in load order. Index 0 is treated as the main opponent by FindTimeToBeat,
    /// ShowChallengeEndRace and BikeResetInReplay. ShowRaceResults pairs index i with opponents[i],
    /// which holds because LoadReplays removes the opponents that have no replay.
    /// </summary>
    public List<ReplayBike> replayBikes = new List<ReplayBike>();

    /// <summary>
    /// Holds the descriptor's environment as it was before LoadLevel replaced it. OnDestroy writes
    /// it back, so the shared TrackDescriptor does not keep the substitute environment after the
    /// race scene is gone.
    /// </summary>
    private string originalEnvironment = null;
    /// <summary>
    /// Holds the go button state from the previous FixedUpdate, so the current step can tell that
    /// go was just released.
    /// </summary>
    private bool isAutoThrottlePressed = false;
    /// <summary>
    /// Counts seconds of idling, added up in Update. Once it passes 10 the game pauses itself.
    /// Every real pause change, every ResetLevel, and any throttle, rocket or speed of at least 5
    /// sets it back to zero.
    /// </summary>
    private float timeSinceLastButtonPress = 0;
    
    /// <summary>
    /// Holds the best challenge time across restarts in this scene. It stays null until
    /// ShowChallengeEndRace first runs.
    /// </summary>
    private float? bestPlayerTime = null;

    /// <summary>
    /// World x at which ResetLevel places the player bike; GetBikeStartPos reads the y from the
    /// track height at this x.
    /// </summary>
    public float bikeStartX;
    public float volume;
    
    [SerializeField]
    private PlayerBike bikePrefab;
    [SerializeField]
    private ParallaxLayer parallaxPrefab;
    [SerializeField]
    private TrackLayer trackLayerPrefab;
    
    public HUD hud;

    /// <summary>
    /// Result menus built ahead of time by PreloadRaceResults and kept inactive. Each field is set
    /// to null once its menu is handed to the menu system, and ShowEndRaceMenus destroys whatever
    /// was not used.
    /// </summary>
    private TrackLeaderboard preloadedTrackLeaderboard;
    private RaceResultVS preloadedRaceResultVS;
    private AcedCongrats preloadedAcedCongrats;
    private UnlockedDivision preloadedUnlockedDivision;
    private PVPEndRace preloadedPVPEndRace;
    /// <summary>
    /// Challenge replay of the player's own better run, drawn translucent. LoadGhost only fills it
    /// when the current challenge reports isCreator.
    /// </summary>
    private ReplayBike ghostBike;

    #region Properties

    /// <summary>
    /// Stays null when watching a replay or recording a movie, because LoadLevel creates a player
    /// bike only in the other cases. This is why so many members check it first.
    /// </summary>
    public PlayerBike playerBike { get; private set; }
    
    public TrackDescriptor currentTrackDescriptor { get; private set; }

    public int restartsThisRace { get; private set; }
    public bool isTutorialTrack { get; private set; }
    public bool isShowingTutorialMove { get; private set; }

    /// <summary>
    /// Is false until settings are assigned in LoadLevel, so queries made during Init don't fail.
    /// </summary>
    public bool isWatchingReplay 
    { get { return settings != null && settings.isWatchingReplay; } }
    public bool hasRestarted { get; private set; }
    public bool isLevelLoaded { get; private set; }
    public GameSystemSettings settings { get; private set; }
    public OpponentDetails[] opponents { get; private set; }

    /// <summary>
    /// Furthest x reached in the race times 1000, truncated to a long. For example, a maxX of
    /// 123.4567 gives 123456. Challenge code passes it as the distance part of a score.
    /// </summary>
    private long raceDistanceScore
    { get { return (long)(MonoSingleton<LogicSystem>.instance.maxX * 1000); } } 
    
    public bool isAutoThrottleEnabled { get; private set; }
    
    public OpponentDetails opponent
    { get { return opponents.Length == 0 ? null : opponents[0]; } }

    public bool didPlayerWin { get; private set; }

    private bool m_isPaused = false;
    /// <summary>
    /// Shared pause gate used by controls, Escape, focus loss, idle timeout and challenge restarts.
    /// </summary>
    public bool isPaused
    {
        get { return m_isPaused; }
        set
        {
            MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
            PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
            
            // Unpausing when not paused does nothing, so Init and ResetLevel can assign false
            // without side effects.
            if (!value && !m_isPaused) return;
            // A second pause request while already paused goes ahead only when no menu or popup is
            // showing, so an open pause menu is not pushed again.
            if (m_isPaused && value)
            {
                if (menuSystem.IsActive() || popupSystem.IsActive())
                    return;
            }

            // Every real change resets the idle counter, so auto pause counts a fresh 10 seconds
            // after the game resumes.
            timeSinceLastButtonPress = 0;
                    
            m_isPaused = value;

            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = value;

            // While paused the device may sleep as the system allows; while racing the screen is
            // kept on.
            UnityEngine.Screen.sleepTimeout = value ? SleepTimeout.SystemSetting : SleepTimeout.NeverSleep;

            if (value)
            {
                Debug.Log("Pause.");
                // Auto throttle is turned off so the bike does not drive on by itself when the
                // game resumes; FixedUpdate can latch it on again.
                DisableAutoThrottle();
                
                // Load pause menu
                if (isWatchingReplay)
                    RaceResults.ExitToMenu();
                else if (gameMode == GameMode.Challenge)
                {
                    // The challenge pause menu is created only when nothing else is on screen. It
                    // gets the first replay's finish time, or null when there is no replay.
                    if (menuSystem.IsEmpty () && popupSystem.IsEmpty ())
                    {
                        PVPPauseMenu pauseMenu = menuSystem.CreateMenu<PVPPauseMenu> ();
                        pauseMenu.Setup (replayBikes.Any () ? (float?)replayBikes.First ().replay.opponentFinishTime : null);
                        menuSystem.Push (pauseMenu);
                    }
                }
                else
                    menuSystem.Push("Pause");
                
                // PauseMenuDisappeared unsubscribes itself, so the HUD that is hidden below comes
                // back the first time the menu stack empties after this pause.
                menuSystem.onBecomeEmptyDelegate += PauseMenuDisappeared;
                
                controls.Reset();
                ShowHUD(false);
            }
            else
            {
                Debug.Log ("Unpause.");
            }
        }
    }

    /// <summary>
    /// Uses the same m_isPaused and the same checks as isPaused. Outside replay and challenge it
    /// pushes no menu, and it never hides the HUD.
    /// </summary>
    public bool TutorialisPaused
    {
        get { return m_isPaused; }
        set
        {
            MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
            PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
            
            if (!value && !m_isPaused) return;
            if (m_isPaused && value)
            {
                if (menuSystem.IsActive() || popupSystem.IsActive())
                    return;
            }
            
            timeSinceLastButtonPress = 0;
            
            m_isPaused = value;
            
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = value;
            
            UnityEngine.Screen.sleepTimeout = value ? SleepTimeout.SystemSetting : SleepTimeout.NeverSleep;
            
            if (value)
            {
                Debug.Log("Pause.");
                DisableAutoThrottle();
                
                // Load pause menu
                if (isWatchingReplay)
                    RaceResults.ExitToMenu();
                else if (gameMode == GameMode.Challenge)
                {
                    if (menuSystem.IsEmpty () && popupSystem.IsEmpty ())
                    {
                        PVPPauseMenu pauseMenu = menuSystem.CreateMenu<PVPPauseMenu> ();
                        pauseMenu.Setup (replayBikes.Any () ? (float?)replayBikes.First ().replay.opponentFinishTime : null);
                        menuSystem.Push (pauseMenu);
                    }
                }
                
                // The handler is subscribed even when no menu was pushed, so ShowHUD(true) runs on
                // the next emptying of the menu stack.
                menuSystem.onBecomeEmptyDelegate += PauseMenuDisappeared;
                
                controls.Reset();
            }
            else
            {
                Debug.Log ("Unpause.");
            }
        }
    }

    #endregion

    /// <summary>
    /// Clears both flags. Clearing isAutoThrottlePressed matters because FixedUpdate turns auto
    /// throttle on when go was held on the previous step and is released now.
    /// </summary>
    public void DisableAutoThrottle () {
        isAutoThrottleEnabled = false;
        isAutoThrottlePressed = false;
    }

    /// <summary>
    /// Runs from the menu system's onBecomeEmptyDelegate and removes one subscription of itself, so
    /// the HUD restore does not repeat on later emptyings.
    /// </summary>
    void PauseMenuDisappeared() {
        ShowHUD(true);
        MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= PauseMenuDisappeared;
    }

    public void ShowHUD(bool show) {
        hud.ShowHUD(show);
    }
    
    #region Unity Startup & Deconstruction

    /// <summary>
    /// Pauses on backgrounding only in the middle of a live race: no menu or popup, not a replay,
    /// no scene loading, race clock running, finish line not crossed. A resume (pause false) is
    /// ignored here, so the player leaves the pause menu themselves.
    /// </summary>
    void OnApplicationPause(bool pause) {
        if (pause && MonoSingleton<MenuSystem>.instance.IsEmpty() && MonoSingleton<PopupSystem>.instance.IsEmpty() && !isWatchingReplay && !SceneLoader.isLoading && MonoSingleton<LogicSystem>.instance.isRaceClockRunning && !MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine) {
            isPaused = true;
        }
    }
    
    /// <summary>
    /// Losing focus counts as an application pause. Regaining focus passes false, which
    /// OnApplicationPause ignores.
    /// </summary>
    void OnApplicationFocus(bool focus) {
        OnApplicationPause(!focus);
    }
    
    /// <summary>
    /// Singleton setup. The component is left disabled, so Update and FixedUpdate do not run until
    /// LoadLevel sets enabled after the level is built.
    /// </summary>
    protected override void Init() {
        enabled = false;
        
        gameMode = GameMode.Career;

        restartsThisRace = 0;
        isTutorialTrack = false;
		isShowingTutorialMove = false;
        isLevelLoaded = false;

        playedUserIds = null;
        isEasyMode = false;

        // Since m_isPaused is still false, this call returns at the setter's first check and has
        // no sound, screen or menu side effects.
        isPaused = false;
        
        // Controls are built against the HUD and must exist before any pause, because the pause
        // setter and FixedUpdate both use controls.
        controls = new Controls (hud);

        timeSinceLastButtonPress = 0;
        // Race volume starts at 1 with sound enabled in Config and at 0 without it.
        volume = Config.instance.enableSound ? 1 : 0;

        MonoSingleton<MenuSystem>.instance.gameObject.SetActive(false);
    }

    /// <summary>
    /// The index follows allBikes order, which LoadLevel sorts by z; an index past the end throws.
    /// </summary>
    public Bike GetBike(int index) {
        return allBikes[index];
    }
    
    public ReplayBike GetReplayBike(int index) {
        return replayBikes[index];
    }
    
    /// <summary>
    /// Resetting a bike here only cancels auto throttle, so the bike does not drive off from its
    /// reset position.
    /// </summary>
    public void ResetBike(Bike bike) {
        DisableAutoThrottle();
    }
    
    /// <summary>
    /// Fixed-step loop. It polls controls, updates auto throttle, handles pause and restart
    /// buttons, then steps the player physics and recording and finally moves the replays and the
    /// camera.
    /// </summary>
    void FixedUpdate() {
        if (!isLevelLoaded)
            return;

        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

        controls.Update();
        DisableHUDButtonsForExternalControls ();
        
        // Auto throttle latches on. It turns on in the step where go is released after being held,
        // or whenever powerup is held, and stays on until DisableAutoThrottle. For example, if go
        // is held on steps 1 to 3 and released on step 4, step 4 sees isAutoThrottlePressed true
        // and go false, so auto throttle turns on.
        isAutoThrottleEnabled = isAutoThrottleEnabled || (isAutoThrottlePressed && !controls.state.go) || controls.state.powerup;
        // Saves this step's go state so the next step can detect the release.
        isAutoThrottlePressed = controls.state.go;
        
        // Allow pausing, or restarting while paused with a toy connected
        if (MonoSingleton<PopupSystem>.instance.IsEmpty() && MonoSingleton<MenuSystem>.instance.IsEmpty()) {
            // A pause from the controls also saves the private profile and skips the rest of this
            // physics step.
            if (controls.state.pause) {
                isPaused = true;

                MonoSingleton<PrivateProfile>.instance.Save();
                return;
            } else if (controls.state.restart) {
                isPaused = false;
                
                if (logicSystem.IsAllowedToRestart()) {
                    RestartLevel();
                    return;
                }
            }
        }
        
        // While paused, physics, recording and replays stand still; the camera is still updated
        // when DynamicPerspective reports support.
        if (isPaused) {
            if(MonoSingleton<DynamicPerspective>.instance.isSupported) {
                bikeCamera.UpdateCamera();
            }
            return;
        }

        var replays = replayBikes;
        
        // The recorder and every replay bike use the same LogicSystem replay time, which keeps
        // them in step with each other.
        var replayTime = logicSystem.replayTime;

        // Player input, physics and recording stop once the level is finished, and are skipped
        // entirely when there is no player bike.
        if (playerBike != null && !logicSystem.isLevelFinished) {
            if (Config.instance.useAutoThrottle) {
                // Auto throttle overrides the throttle input until the finish line is crossed.
                if (isAutoThrottleEnabled && !logicSystem.hasCrossedFinishLine) {
                    
                    // The auto throttle should not be able to rev the bike when it has crashed
                    if (playerBike.hasCrashed) {
                        controls.state.throttle = false;
                    } else {
                        // Holding brake or idle stops auto throttle from revving; otherwise it
                        // keeps the throttle on.
                        controls.state.throttle = !controls.state.brake && !controls.state.idle;
                    }
                    
                }
            }
            
            Vector2 lean = controls.state.digitalLean;
            
            // Physics uses the digital lean from the controls and the throttle and brake values
            // that Update copied onto the bike.
            MadSkillsPhysics.UpdatePhysics (lean, playerBike.isThrottling, playerBike.braking);
            
            // Frames are saved only while the recorder's file is open. LoadLevel opens it, and
            // FinishRace or SendChallengeDNF close it. Each frame carries the replay time and the
            // fixed time step.
            if (playerBike.replayRecorder != null && playerBike.replayRecorder.isWriteFileOpen) {
                playerBike.replayRecorder.SaveFrame(replayTime, Time.fixedDeltaTime);
            }
            
            playerBike.soundController.Update(playerBike.isThrottling);
        }
        
        // Every replay is advanced to replayTime before any replay loads its frame, so the second
        // pass runs with all replays already at the same time.
        for (int i = 0; i < replays.Count; ++i) {
            ReplayBike replayBike = replays[i];
            
            replayBike.UpdateReplay(replayTime);
        }
        for (int i = 0; i < replays.Count; ++i) {
            ReplayBike replayBike = replays[i];

            replayBike.LoadFrame(replayTime);
        }
        
        // The camera updates last, after the player and the replay bikes have moved this step.
        bikeCamera.UpdateCamera ();
    }

    /// <summary>
    /// Undoes scene-wide changes when the race scene goes away. It restores the descriptor's
    /// environment and time scale 1, deletes the recorder's file, saves purchases, stops FPS stats
    /// and turns off TurboNet low-resource mode.
    /// </summary>
    protected override void OnDestroy () {
        base.OnDestroy();

        if (currentTrackDescriptor != null) {
            currentTrackDescriptor.environment = originalEnvironment;
        }
    
        Time.timeScale = 1;
    
        // Only the recorder's own file is deleted. Copies made by saveAllReplays and zipped upload
        // files live at other paths.
        if ((playerBike != null) && (playerBike.replayRecorder != null) && (playerBike.replayRecorder.filepath != null)) {
            playerBike.replayRecorder.DeleteFile();
        }
    
        if (Purchases.hasInstance)
        {
            Purchases.instance.SaveIfDirty();
        }
    
        // fpsRecorder creates its FpsStats on first access, so it is never null at this point.
        fpsRecorder.StopRecording (currentTrackDescriptor);
        
        if(TurboNet.hasInstance)
        	TurboNet.instance.useLowResources = false;
    }

    private FpsStats m_fpsRecorder;
    /// <summary>
    /// Created lazily, so the start and stop calls in LoadLevel, RestartLevel, CrossedFinishLine
    /// and OnDestroy all share one instance.
    /// </summary>
    private FpsStats fpsRecorder {
        get {
            return m_fpsRecorder ?? (m_fpsRecorder = new FpsStats ());
        }
    }

    private void PrintGameInfo() {}
  
    /// <summary>
    /// Per-frame loop. It handles Escape and the paused state, and otherwise copies controls onto
    /// the bike, runs idle auto pause and rocket use, and updates graphics.
    /// </summary>
    void Update() {
        if (!isLevelLoaded)
            return;

        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

        PrintGameInfo();

        // Escape pauses only when no scene is loading and no menu or popup is active. On Android,
        // Unity maps the back key to Escape.
        if (Input.GetKeyUp(KeyCode.Escape) && !SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsActive() && !MonoSingleton<PopupSystem>.instance.IsActive ()) {
            isPaused = true;
            return;
        }

        // While paused, controls are still polled here because FixedUpdate returns early, and
        // button input is the way back into the race.
        if (isPaused) {
            controls.Update ();
			DisableHUDButtonsForExternalControls ();

            bool doUnpause;
            // When auto throttle is configured, only auto throttle, pause or restart can resume
            // the game; otherwise any button can.
            if (Config.instance.useAutoThrottle) {
                doUnpause = isAutoThrottleEnabled || controls.state.pause || controls.state.restart;
            } else {
                doUnpause = controls.state.IsAnyButtonPressed();
            }
            
            // A replay viewer is unpaused as soon as no menu or popup is open, whichever buttons
            // are pressed.
            if (doUnpause || isWatchingReplay) {
                if (!MonoSingleton<MenuSystem>.instance.IsActive() && !MonoSingleton<PopupSystem>.instance.IsActive()) {
                    isPaused = false;
                    // If the resuming button is pause itself, the game pauses again straight away,
                    // which pushes a fresh pause menu and saves the profile. Restart is followed
                    // only when LogicSystem allows it.
                    if (controls.state.pause) {
                        isPaused = true; // meh..
                        MonoSingleton<PrivateProfile>.instance.Save();
                    } else if (controls.state.restart && logicSystem.IsAllowedToRestart()) {
                        RestartLevel();
                    }
                }
            }
            return;
        }

        // FPS stats are fed only while running, with the real frame time and the current time
        // scale.
        fpsRecorder.Update (Time.deltaTime, Time.timeScale);

        if (playerBike != null) {
            // Controls drive the bike only after the countdown and while the bike has not crashed;
            // otherwise the else branch clears the inputs.
            if (logicSystem.finishedCountdown && !playerBike.hasCrashed) {
                playerBike.throttling = controls.state.throttle;
                playerBike.braking = controls.state.brake;
                playerBike.lean = controls.state.lean;
                
                // Auto-pause if not pushing buttons
                if (!logicSystem.isLevelFinished) {
                    // Idling counts only when neither throttle nor rocket is active and the
                    // rider's speed is below 5 (squared speed under 25). For example, coasting at
                    // 3 with no throttle for just over 10 seconds pauses the game, while reaching
                    // speed 5 resets the count.
                    if (!controls.state.throttle && !playerBike.bikeNode.rocketEnabled) {
                        if (playerBike.riderVelocity.sqrMagnitude < 25.0f) {
                            timeSinceLastButtonPress += Time.deltaTime;
                        } else {
                            timeSinceLastButtonPress = 0;
                        }
                    } else {
                        timeSinceLastButtonPress = 0;
                    }
                    
                    // Time until auto pause
                    if (timeSinceLastButtonPress > 10.0f) {
                        isPaused = true; // Auto pause
                    }
                }
                
                // Rocket press
                if (controls.state.powerup && logicSystem.canUseRocket && Purchases.instance.UseRocket()) {
                    playerBike.UseRocket();
                    logicSystem.usedRocket = true;
                    logicSystem.rocketsUsed++;
                    playerBike.bikeNode.rocketEnabled = true;
                    hud.UpdateRocketCount();
                }
            } else {
                playerBike.throttling = false;
                playerBike.braking = false;
                playerBike.lean.Set(0, 0);
            }
        }
        
        // The track layer's view size follows the camera every frame.
        trackLayer.SetCameraViewSize(bikeCamera.camera);

        if (playerBike != null) {
            // Graphics update after the inputs are applied, first for the player and then for each
            // replay bike.
            playerBike.UpdateGraphics();
        }
        
        for (int i = 0; i < replayBikes.Count; ++i) {
            ReplayBike replayBike = replayBikes[i];
            replayBike.UpdateGraphics ();
        }

        // A flag set outside this class fires one free rocket. It lowers the "addfreerockets"
        // PlayerPrefs count by one and clears the flag so this happens once per setting.
        if (RecvAndroidMessage.canuserockets)
        {
            playerBike.UseRocket();
            PlayerPrefs.SetInt("addfreerockets", PlayerPrefs.GetInt("addfreerockets") - 1);
            RecvAndroidMessage.canuserockets = false;
        }
    }

    /// <summary>
    /// Throttle being on while the on-screen throttle is not held means the input came from
    /// somewhere else. In that case the on-screen race buttons are hidden and auto throttle is
    /// turned off.
    /// </summary>
    void DisableHUDButtonsForExternalControls () {
        if (controls.state.throttle && !hud.touchController.throttle) {
            if (hud.isShowingRaceButtons) {
                hud.ShowRaceButtons (false);
            }
            
            if (isAutoThrottleEnabled) {
                DisableAutoThrottle();
            }
        }
    }

    [Conditional("UNITY_EDITOR")]
    void UpdateEditorSaveBikeState () {
        
    }
    
    #endregion
    
    #region Configure

    public int replayBikeCount {
        get { return replayBikes.Count; }
    }

    /// <summary>
    /// Reads settings, so it is only valid after LoadLevel or StartLevel has supplied them.
    /// </summary>
    public bool isPlayingAgainstMyself
    { get { return settings.isPlayingAgainstMyself; } }
    
    public MutableDictionary environmentInfo { get; private set; }

    /// <summary>
    /// Passed to TurboNet.AddScore; SendHighScore clears it for every mode except ReplayAttack.
    /// </summary>
    public IList<string> playedUserIds { get; private set; }

    public bool isEasyMode { get; private set; }

    /// <summary>
    /// Init sets this to Career, and StartLevel's scene-load callback assigns the requested mode
    /// just before LoadLevel.
    /// </summary>
    public GameMode gameMode { get; set; }

    /// <summary>
    /// Set by LoadReplays in Career. It is true when the track is already completed, which makes
    /// the ace replay the opponent.
    /// </summary>
    public bool isRacingAce { get; private set; }

    public RaceLeaderboard raceLeaderboard { get; private set; }

    /// <summary>
    /// Career races one default opponent whose replay LoadReplays takes from the track data. Every
    /// other mode starts with no opponents and marks the race as played against yourself.
    /// Afterwards the track filename is passed to RecvAndroidMessage.
    /// </summary>
    public static void StartLevel(GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings) {
        OpponentDetails[] opponents = null;
        if (gameMode == GameMode.Career) {
            opponents = new OpponentDetails[] { new OpponentDetails(CreateDefaultOpponent()) };
        } else {
            opponents = new OpponentDetails[0];
            settings.isPlayingAgainstMyself = true;
        }
        StartLevel(gameMode, trackDesc, settings, opponents);

		Debug.Log("___________________ 获取地图name信息");

        // LoadLevel compares this name with "track2" and "track3" to decide the temporary bike
        // class swap.
        RecvAndroidMessage.trackname = trackDesc.filename;

        RecvAndroidMessage.levelacount(trackDesc.filename);
    }

    /// <summary>
    /// Disables any running GameSystem, stashes the menu stack when called from a menu scene, and
    /// rewinds the opponents. It then prunes cached jam events and shows a mode-specific ad whose
    /// completion loads the game scene and calls LoadLevel there.
    /// </summary>
    public static void StartLevel(GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents) {
        if (MonoSingleton<GameSystem>.hasInstance) {
            MonoSingleton<GameSystem>.instance.enabled = false;
        }
        
        if (Scenes.IsCurrentSceneAny(Scenes.menuScene, Scenes.testMenuScene)) {
            MonoSingleton<MenuSystem>.instance.Stash();
        }

        foreach (OpponentDetails opponent in opponents) {
            opponent.Rewind();
        }

        // Loading text is the track name, then a new line, then the lap count with a suffix.
        string loadingText = string.Format("{0}\n{1} {2}", trackDesc.name, trackDesc.laps, trackDesc.laps == 1 ? "圈" : "圈");

        TrackStartLevel(gameMode, trackDesc, settings);

        if (gameMode == GameMode.Jam) {
            MonoSingleton<TurboNet>.instance.jamEventManager.ClearOldCachedEvents(null);
        }

        /////////////////////
        // load level
        var evnt = settings.evnt;
        // The second jam prune keeps only the current event's id when that event exists; with no
        // event, keepEvents stays null as in the first call.
        if (gameMode == GameMode.Jam) {
            string[] keepEvents = null;
            if (evnt != null && evnt.exists) keepEvents = new[] {evnt.id};
            MonoSingleton<TurboNet>.instance.jamEventManager.ClearOldCachedEvents(keepEvents);
        }

        var sceneLoaderArguments = new SceneLoader.Arguments {
            loadingText = loadingText,
            gameMode = gameMode,
            evnt = evnt,
        };

        // Wraps the scene load so it can be given to an ad as its completion callback or run
        // directly. The new GameSystem is found after the load rather than captured here.
        System.Action startAction = () => {
            SceneLoader.Load(Scenes.gameScene, () => {
                var gs = ((GameSystem)FindObjectOfType(typeof(GameSystem)));
                gs.gameMode = gameMode;
                gs.LoadLevel(trackDesc, settings, opponents);
            }, () => {}, sceneLoaderArguments);
        };

        // Every defined mode shows an ad under a mode-specific placement name before starting;
        // only an undefined value starts at once.
        switch (gameMode) {
            case GameMode.Career:
            case GameMode.ReplayAttack:
                AdManager.instance.ShowAd("Start Race Career", startAction);
                break;
            case GameMode.Jam:
                AdManager.instance.ShowAd("Start Race Jam", startAction);
                break;
            case GameMode.Challenge:
                AdManager.instance.ShowAd("Start Race Versus", startAction);
                break;
            default:
                startAction();
                break;
        }
    }

    /// <summary>
    /// Records the last played mode and track with GameAnalytics before the level loads.
    /// </summary>
    private static void TrackStartLevel(GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings) {
        string levelName = trackDesc.ToTrackNumberName();
		GameAnalytics.SetLastPlayedTrack(gameMode, trackDesc);
		
        if (settings.isWatchingReplay) {
            if (gameMode == GameMode.ReplayAttack) {
            } else if (gameMode == GameMode.Jam) {
            } else if (gameMode == GameMode.Challenge) {
            }
        } else {
            if (gameMode == GameMode.Career) {
            } else if (gameMode == GameMode.ReplayAttack) {
            } else if (gameMode == GameMode.Jam) {
            } else if (gameMode == GameMode.Challenge) {
            }
        }             
    }

    /// <summary>
    /// Returns the unpacked "blob" entry of a zipped replay as a MemoryStream. It returns null when
    /// the path is null or missing, when the entry size is zero or less (stream stays null), or
    /// when unpacking fails. The file is closed by the using block either way.
    /// </summary>
    public static MemoryStream ReadReplayBlobFile(string replayFile) {
        if (replayFile == null || !File.Exists(replayFile)) return null;

        MemoryStream stream = null;
        using (FileStream fileStream = File.OpenRead(replayFile)) {
            // The entry size reported by ZipUtil sets the starting capacity of the memory stream.
            int contentSize = (int)ZipUtil.GetFileSize("blob", fileStream, true);
            if (contentSize > 0) {
                stream = new MemoryStream(contentSize);
                // Rewinds the file so unpacking starts from the beginning, wherever the size query
                // left the position.
                fileStream.Seek(0, SeekOrigin.Begin);
                if (!ZipUtil.UnpackFile("blob", fileStream, stream)) {
                    // On failure the partly filled stream is closed and null is returned, so
                    // callers get either a complete blob or nothing.
                    stream.Close();
                    return null;
                }
            }
        }
        return stream;
    }
    
    /// <summary>
    /// Career's only opponent profile; it has a fixed name and no other fields set here.
    /// </summary>
    public static Profile CreateDefaultOpponent() {
        return new Profile() {name = "Bruiser"};
    }
    
    public TrackLayer trackLayer { get; private set; }
    private TrackMesh m_track;
    /// <summary>
    /// Assigning a non-null mesh also adds it to MadSkillsPhysics; null is stored without any
    /// physics call.
    /// </summary>
    public TrackMesh track {
        get {
            return m_track;
        }
        set {
            m_track = value;
            if(value != null) {
                MadSkillsPhysics.AddTrack(value);
            }
        }
    }

    /// <summary>
    /// Created once in Init; its state is read and changed by both update loops and by
    /// CutEngineAndBreak.
    /// </summary>
    public Controls controls { get; private set; }

    private ParallaxLayer parallax;
    
    /// <summary>
    /// Replay of the player's own run, created by ReplayRace. While it is non-null, isReplayingRace
    /// is true, and RestartLevel removes it.
    /// </summary>
    private ReplayBike replayPlayerBike;
    
    /// <summary>
    /// Finish time of the first replay bike, or null when there is none; LoadLevel passes it to
    /// LogicSystem.winTime.
    /// </summary>
    private float? timeToBeat;
    /// <summary>
    /// Builds the whole race from scratch: environment, track, player, replays, camera, sounds and
    /// recorder. It then resets the race and enables the component. Any exception drops the player
    /// back to the menu scene with a report.
    /// </summary>
    public void LoadLevel(TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents) {
		Debug.Log (" LoadLevel  _______________ ");
        // The first time track2 (and, below, track3) is loaded without the "buybike#5" flag, the
        // current bike class is saved under "trackbikeclass" and the player is switched to bike
        // class and skin id 4. A per-track "showtrackNover" flag stops this from happening again.
        if(RecvAndroidMessage.trackname == "track2" && PlayerPrefs.GetInt("showtrack2over") != 1 && PlayerPrefs.GetInt("buybike#5") != 1)
        {
            PlayerPrefs.SetInt("showtrack2over", 1);

            PublicProfile me = PublicProfile.GetMe();
            PlayerPrefs.SetInt("trackbikeclass", me.bikeClass);
            me.playerSkin.bikeId = 4;
            me.bikeClass = 4;
            me.UpdateModificationDateAndSave();
        }
        if (RecvAndroidMessage.trackname == "track3" && PlayerPrefs.GetInt("showtrack3over") != 1 && PlayerPrefs.GetInt("buybike#5") != 1)
        {
            PlayerPrefs.SetInt("showtrack3over", 1);

            PublicProfile me = PublicProfile.GetMe();
            PlayerPrefs.SetInt("trackbikeclass", me.bikeClass);
            me.playerSkin.bikeId = 4;
            me.bikeClass = 4;
            me.UpdateModificationDateAndSave();
        }
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        // Stored before the try because isPlayingAgainstMyself, isWatchingReplay and LoadReplays
        // all read these fields.
        this.settings = settings;
        this.opponents = opponents;
        
        try {
            var debug = DebugSettings.instance;
            var divisions = Divisions.instance;
            var logic = MonoSingleton<LogicSystem>.instance;
            var gameSoundManager = MonoSingleton<GameSoundManager>.instance;

            MonoSingleton<AdManager>.instance.numStartedRaces++;

            // In a self race the first opponent is shown as "Yourself".
            if (isPlayingAgainstMyself && opponents.Any()) {
                opponents.First().name = "Yourself";
            }

            // The descriptor's environment is overwritten for this race and the original is kept
            // for OnDestroy. Desert falls back to mountain when desert resources aren't loaded,
            // and any debug environment other than empty or "default" overrides both.
            originalEnvironment = trackDesc.environment;
            var environmentName = trackDesc.environment;
            if (environmentName == "desert" && !GameResources.isDesertLoaded) {
                environmentName = "mountain";
            }
            if (!string.IsNullOrEmpty(debug.environment) && debug.environment != "default") {
                environmentName = debug.environment;
            }
            trackDesc.environment = environmentName;

            // Any failure to read the environment JSON is replaced by an exception naming the
            // environment, which the outer catch reports and shows.
            try {
                environmentInfo = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + environmentName + ".json");
            } catch {
                throw new System.Exception(
                    "Can't find environment \"" + environmentName + "\""
                );
            }

            // Mountain and desert environments select billboard sponsors; every other environment
            // selects the default context.
            var sponsorContext = SponsorSelector.Context.Default;
            if (environmentName == "mountain" || environmentName == "desert") {
                sponsorContext = SponsorSelector.Context.Billboards;
            }
            SponsorSelector.SelectSponsor(sponsorContext);
            
            currentTrackDescriptor = trackDesc;
            divisions.currentDivision = trackDesc.division;

            // --- Create track & environment ---
            trackLayer = Instantiate(trackLayerPrefab) as TrackLayer;
            trackLayer.name = "Track Layer";
            // The hash of the track name is passed to CreateTrack together with the mode and the
            // event.
            int trackHash = trackDesc.name.GetHashCode();
			
            m_track = trackLayer.CreateTrack(environmentInfo, trackDesc, this.gameMode, trackHash, settings.evnt);  

            parallax = Instantiate(parallaxPrefab) as ParallaxLayer;

            Material shadowMaterial = null;
            // No player bike is created when recording a movie or watching a replay, so
            // shadowMaterial stays null and replays keep their own shadow material.
            if (debug.recordMovie) {
            } else if (!isWatchingReplay) {
                PublicProfile me = PublicProfile.GetMe();

                // On any track other than track2 and track3, a player still on class 4 without
                // "buybike#5" gets back the class saved in "trackbikeclass". If that key was never
                // written, PlayerPrefs.GetInt returns 0.
                if(RecvAndroidMessage.trackname != "track2" &&  RecvAndroidMessage.trackname != "track3" && PlayerPrefs.GetInt("buybike#5") != 1 && me.bikeClass == 4)
                {
                    me.playerSkin.bikeId = PlayerPrefs.GetInt("trackbikeclass");
                    me.bikeClass = PlayerPrefs.GetInt("trackbikeclass");
                    me.UpdateModificationDateAndSave();
                }

                playerBike = (PlayerBike) Instantiate(bikePrefab);
                playerBike.name = bikePrefab.name;

                int bikeClass = me.bikeClass;
                // A non-negative debug bike class overrides the profile's class for this race
                // only, without saving it.
                if (debug.bikeClass >= 0) {
                    bikeClass = debug.bikeClass;
                }

                playerBike.Setup(track, environmentInfo, bikeClass);
                playerBike.voice = me.voice;

                MadSkillsPhysics.AddBike (playerBike);
                allBikes.Add(playerBike as Bike);
                
                // The bike shadow's material is reused by the rider shadow and later by every
                // replay bike's shadows.
                shadowMaterial = playerBike.bikeShadow.renderer.sharedMaterial;
                
                playerBike.riderShadow.renderer.sharedMaterial = shadowMaterial;
                
                // Start the recording
                playerBike.bikeTransform.localPosition = new Vector3 (0, 0, GetMaxBikeZBounds ());

                // The recorder is created now but its file opens only after race sounds are set
                // up, so frames are saved only from that point on.
                playerBike.replayRecorder = new ReplayRecorder(playerBike);
            }

            // Replays load after the player bike so they can share its shadow material. Opponents
            // whose replay fails to load are removed in LoadReplays.
            LoadReplays(trackDesc, environmentInfo, shadowMaterial);
    
            // Has to follow LoadReplays, because it reads replayBikes[0].
            FindTimeToBeat();
            
            // -- Camera ---
            bikeCamera.Setup(track, environmentInfo);
            trackLayer.SetCameraViewSize(bikeCamera.camera);
    
            parallax.Setup(environmentInfo, bikeCamera, track);

            logic.winTime = timeToBeat;
            raceLeaderboard = new RaceLeaderboard(currentTrackDescriptor.boardId.id);

            var replayRecorder = playerBike == null ? null : playerBike.replayRecorder;
            gameSoundManager.SetupRaceSounds(environmentInfo, replayRecorder);
            // Opens the recording keyed by the track's filename and version; from here on,
            // FixedUpdate saves frames into it.
            if (replayRecorder != null) {
                replayRecorder.OpenFileForWriting(currentTrackDescriptor.filename, currentTrackDescriptor.version);
            }

            // Reset all parts of the level
            ResetLevel();
            // ResetLevel is shared with RestartLevel; hasRestarted is cleared here and set only by
            // RestartLevel.
            hasRestarted = false;

            // The engine voice comes from whichever bike ResetLevel told the camera to follow,
            // which is a replay bike when there is no player.
            gameSoundManager.bikeSound.SetVoice(bikeCamera.bikeToFollow.voice);
            
            // The opponent arrow gets the player bike, which can be null, and the number of replay
            // bikes.
            hud.CreateOpponentArrow(playerBike, replayBikes.Count);
    
            // Result menus are built now and kept inactive, so finishing the race does not stall
            // while they are created.
            PreloadRaceResults(trackDesc);
            
            // A challenge with a bonus multiplier above 1 opens with a mega showdown menu, unless
            // the player is watching a replay.
            if (gameMode == GameMode.Challenge && ChallengeController.instance.currentChallenge.bonusMultiplier > 1f && !isWatchingReplay)
            {
                PVPMegaShowdown megaShowdown = menuSystem.CreateMenu<PVPMegaShowdown> ();
                megaShowdown.Setup (true);
                menuSystem.Push (megaShowdown);
            }

            // isLevelLoaded and enabled are set only after everything above has succeeded.
            // Together they let Update and FixedUpdate start working on the built level.
            isLevelLoaded = true;

            enabled = true;

            hud.LevelLoaded();
            GameAchievements.NewLevel();

            IncreaseAttempts();
            TrackStart(false);
            
            fpsRecorder.StartRecording ();

            // Preload user info prefab for less hiccups on track complete
            GameObject buddyPrefab = GameResources.LoadPrefab("TrackUserInfo") as GameObject;
            buddyPrefab.SetActive(false);
            
            // Sorts bikes by ascending z, and start numbers count down over that order. For
            // example, three bikes at z -25, -22 and -10 get numbers 2, 1 and 0.
            allBikes.Sort(delegate(Bike x, Bike y) {
                return x.transform.position.z.CompareTo (y.transform.position.z);
            });
            
            for (int i = 0; i < allBikes.Count; ++i) {
                allBikes[i].SetPlayerStartNumber(allBikes.Count - i - 1);
            }
            logic.startGate.Setup(track, allBikes);

            ShowHUD(true);
            gameSoundManager.muteRaceSounds = false;

            GameResources.FreeMemoryForGameplay();
        } catch (System.Exception e) {
            Debug.LogException (e);
            BugReportUtil.SendReport ("LoadLevel", string.Format(
                    "Something went wrong when loading {0} level {1}.",
                    gameMode,
                    track != null ? track.name : trackDesc.name
                ), e.ToString ()
            );

            SceneLoader.Load(Scenes.menuScene, () => {
                if (gameMode == GameMode.Challenge) {
                    ChallengeController.instance.FailedToStartRace (trackDesc.levelId, e);
                } else {
                    menuSystem.StashPop ();
                    Alert.Show("Unable to load track", e.Message, Alert.Type.Ok);
                }
            });
        }
    }

    /// <summary>
    /// Shown only for challenges with time left. Minutes are total minutes, so hours fold into
    /// them: a timeLeft of 3725 gives "62 minutes and 5 seconds", and 300 gives "5 minutes".
    /// </summary>
    void ShowGameModeHelpTextIfNeeded() {
        if (gameMode == GameMode.Challenge && ChallengeController.instance.currentChallenge.timeLeft > 0) {
            System.TimeSpan t = System.TimeSpan.FromSeconds (ChallengeController.instance.currentChallenge.timeLeft);
            int minutes = (int)t.TotalMinutes;
            int seconds = t.Seconds;
            System.Text.StringBuilder timeBuilder = new System.Text.StringBuilder ();
            if (minutes > 0) {
                timeBuilder.Append (minutes);
                timeBuilder.Append (" minutes");
            }
            if (seconds > 0) {
                if (minutes > 0) {
                    timeBuilder.Append (" and ");
                }
                timeBuilder.Append (seconds);
                timeBuilder.Append (" seconds");
            }
            string time = timeBuilder.ToString ();
            
            string description = string.Empty;
            // With a real opponent the text asks the player to beat their time; in a self race it
            // explains that the opponent will get the same time afterwards.
            if (opponents.Length > 0 && !isPlayingAgainstMyself) {
                description = string.Format ("You have {0} to beat your opponent's time.", time);
            } else {
                description = string.Format ("You have {0} to set the best lap time you can. Afterwards your opponent will then have {0} to try to beat you.", time);
            }

            Alert.Show (string.Format("You have {0} ", time), description, Alert.Type.Ok);
        }
    }
    
    /// <summary>
    /// Builds one replay bike per opponent and removes the opponents whose replay can't be loaded,
    /// so opponents and replayBikes stay index-aligned. It then spreads the replay bikes along z.
    /// overrideSkin is null for every load here.
    /// </summary>
    private void LoadReplays(TrackDescriptor trackDesc, MutableDictionary environmentInfo, Material shadowMaterial) {
        BikeSkin overrideSkin = null;

        for (int i = 0; i < opponents.Length; ++i) {
            OpponentDetails opp = opponents[i];
            ReplayBike replayBike = null;

            if (DebugSettings.instance.recordMovie) {
                replayBike = LoadMovieOpponentReplay(overrideSkin);
            } else if (gameMode == GameMode.Career) {
                // In Career, a completed track races the ace replay (filename plus "_ace") and
                // takes aceTime from it. An uncompleted track only reads the ace finish time for
                // LogicSystem and races the regular replay.
                isRacingAce = trackDesc.completed;
                if (isRacingAce) {
                    replayBike = ReplayBike.LoadFromZipFile(
                        trackDesc.dataPath,
                        trackDesc.filename+"_ace",
                        overrideSkin
                    );
                    
                    if (replayBike != null) {
                        LogicSystem.instance.aceTime = replayBike.replay.opponentFinishTime;
                    }
                }
                else
                {
                    LogicSystem.instance.aceTime = ReplayBike.LoadFinishTimeFromZipFile(
                            trackDesc.dataPath,
                            trackDesc.filename+"_ace"
                    );
                }

                // The regular replay is used both for uncompleted tracks and when the ace file
                // fails to load; only a loaded ace renames the opponent to "Ace".
                if (replayBike == null) {
                    replayBike = ReplayBike.LoadFromZipFile(
                        trackDesc.dataPath,
                        trackDesc.filename,
                        overrideSkin
                    );
                }
                else
                {
                    opp.name = "Ace";
                }
            } else if (gameMode == GameMode.ReplayAttack || gameMode == GameMode.Jam || gameMode == GameMode.Challenge) {
                // Replay Attack, Jam and Challenge take the opponent's replay from its stream; an
                // opponent without a stream gets no bike and is removed below.
                if (opp.stream != null)
                {
                    replayBike = ReplayBike.LoadFromStream(opp.stream, overrideSkin);
                }
                else
                {
                    Debug.Log("No replay.");
                }
            } else {
                Debug.LogError ("REPLAY LOADING IS NOT IMPLEMENTED FOR THIS GAME MODE.");
            }

            // After removing index i, stepping i back makes the loop look at index i again, where
            // the next opponent now sits. For example, with opponents [A, B] and A failing, A is
            // removed at i = 0, i becomes -1, then 0 again, and B is loaded.
            if (replayBike == null) {
                List<OpponentDetails> opponentsList = new List<OpponentDetails> (opponents);
                opponentsList.RemoveAt(i);
                opponents = opponentsList.ToArray ();
                --i;
            } else {
                replayBike.Setup(track, environmentInfo);
                replayBikes.Add(replayBike);
                allBikes.Add(replayBike);
                
                // Shadows share the player's material only when a player bike exists.
                if(shadowMaterial != null) {
                    replayBike.bikeShadow.renderer.sharedMaterial = shadowMaterial;
                    replayBike.riderShadow.renderer.sharedMaterial = shadowMaterial;    
                }
            }
        }

        // While racing, bikes are placed at min + i/count of the span, so none reaches the max
        // bound, where the player bike sits. With 2 opponents (min -8, max -25) that gives z -8
        // and -16.5. When watching, the bikes spread over the full span using count - 1, and a
        // single bike is centred, at -16 for -10..-22.
        float minBikeZBounds = GetMinBikeZBounds();
        float maxBikeZBounds = GetMaxBikeZBounds();
        for(int i = 0;i < replayBikes.Count;i++) {
            ReplayBike replayBike = replayBikes[i];
            Vector3 bikePostion = replayBike.transform.localPosition;
            if (!isWatchingReplay) {
                replayBike.transform.localPosition = new Vector3 (
                   bikePostion.x,
                   bikePostion.y,
                   minBikeZBounds + ((float)(i) / replayBikes.Count) * (maxBikeZBounds - minBikeZBounds));
            } else {
                if (replayBikes.Count > 1) {
                     replayBike.transform.localPosition = new Vector3 (
                        bikePostion.x,
                        bikePostion.y,
                        minBikeZBounds + ((float)(i) / (replayBikes.Count - 1)) * (maxBikeZBounds - minBikeZBounds));
                } else {
                     replayBike.transform.localPosition = new Vector3 (
                        bikePostion.x,
                        bikePostion.y,
                        minBikeZBounds + ((maxBikeZBounds - minBikeZBounds) / 2));
                }
            }
        }
    }

    /// <summary>
    /// Based on opponents.Length after pruning: more than one opponent uses the z range -8 to -25,
    /// otherwise -10 to -22. The player bike and the replay of the player use the max bound.
    /// </summary>
    public float GetMinBikeZBounds ()
    { return opponents.Length > 1 ? -8f : -10f; }

    public float GetMaxBikeZBounds ()
    { return opponents.Length > 1 ? -25f : -22f; }

    private ReplayBike LoadMovieOpponentReplay(BikeSkin overrideSkin) {
        return null;
    }

    [Conditional("UNITY_EDITOR")]
    void LoadMoviePlayerReplay() {
    }
    
    /// <summary>
    /// Every mode ends up with the same result: the first replay's finish time, or null when there
    /// are no replays.
    /// </summary>
    private void FindTimeToBeat() {
        ReplayBike replayTarget = replayBikes.Count > 0 ? replayBikes[0] : null;
        if (gameMode == GameMode.Career) {
            timeToBeat = replayTarget ? (float?)replayTarget.replay.opponentFinishTime : null;
            return;
        } else if (replayTarget) {
            timeToBeat = (float?)replayTarget.replay.opponentFinishTime;
        } else {
            timeToBeat = null;
        }
    }

    /// <summary>
    /// Puts every part of the race back at the start, and is shared by LoadLevel and RestartLevel.
    /// Without a player bike, replayBikes must contain at least one bike.
    /// </summary>
    private void ResetLevel() {
        didPlayerWin = false;

        DisableAutoThrottle();

        // Without a player bike, the camera follows the replay with the fastest valid finish time
        // and falls back to the first replay. For example, times of invalid, 52.1 and 48.7 pick
        // the third bike.
        if (playerBike != null) {
            bikeCamera.FollowBike (playerBike);
        } else {
            ReplayBike replayTestBike = replayBikes[0];
            float testBikeFinishTime = float.MaxValue;
            for (int i = 0; i < replayBikes.Count; ++i) {
                float finishTime = replayBikes[i].replay.opponentFinishTime;
                if (RaceTimeUtil.IsValid(finishTime) && finishTime < testBikeFinishTime) {
                    testBikeFinishTime = finishTime;
                    replayTestBike = replayBikes[i];
                }
            }
            bikeCamera.FollowBike (replayTestBike);
        }
        
        for (int i = 0; i < replayBikes.Count; ++i) {
            replayBikes[i].RestartFromBeginning ();
        }

        // The challenge ghost is set back to half transparency, which ReplayRace may have set to
        // fully transparent.
        if (gameMode == GameMode.Challenge && ghostBike != null) {
            ghostBike.SetColor (new Color (1f, 1f, 1f, 0.5f));
        }

        if (playerBike != null) {
            if (playerBike.replayRecorder != null) {
                playerBike.replayRecorder.Restart ();
            }

            // The player is placed at bikeStartX on the track surface, and its control state is
            // cleared so no input carries over.
            Vector3 bikePos = GetBikeStartPos ();
            MadSkillsPhysics.ResetBike (playerBike, bikePos.x, bikePos.y, true);
            
            controls.state.Clear ();
        }
        
        MonoSingleton<LogicSystem>.instance.ResetSystem ();
        timeSinceLastButtonPress = 0;
        
        MonoSingleton<GameSoundManager>.instance.ResetSounds ();
        
        for (int i = 0; i < allBikes.Count; ++i) {
            allBikes[i].dust.Clear();
        }
        
        // Unpauses through the setter, which does nothing when the game is already running.
        isPaused = false;
        // Passes 600 seconds as the refresh age for the race leaderboard.
        raceLeaderboard.RefreshLeaderboardIfNeeded(10 * 60); //10 minutes = 10 * 60 seconds
		
      // Low-resource mode stays on during the race; FinishRace and OnDestroy turn it off.
      MonoSingleton<TurboNet>.instance.useLowResources = true;
    }

    private Vector3 GetBikeStartPos () {
        return new Vector3 (bikeStartX, track.GetInterpolatedHeightAt (bikeStartX), 0);
    }

    #endregion

    #region Query information during level

    /// <summary>
    /// Keeps the player's replay as an opponent. It takes the z of the first other replay bike,
    /// which is then removed and destroyed, and replayPlayerBike is cleared so RestartLevel no
    /// longer removes it. Needs replayPlayerBike set and at least one other replay bike.
    /// </summary>
    public void UseRecordedAsReplay () {
        int replayToUseIndex = replayBikes.FindIndex (bike => bike != replayPlayerBike);
        ReplayBike toRemove = replayBikes[replayToUseIndex];
        
        Vector3 pos = replayPlayerBike.transform.localPosition;
        pos.z = toRemove.transform.localPosition.z;
        replayPlayerBike.transform.localPosition = pos;
        
        RemoveReplayBike (toRemove);
        replayPlayerBike = null;
    }

    /// <summary>
    /// A first load reports "Loaded Race" and then calls itself once with true, so a load also
    /// reports "Restarted Race".
    /// </summary>
    private void TrackStart (bool isRestart) {
        string eventName = isRestart ? "Restarted Race" : "Loaded Race";
        Track(eventName);

        if (!isRestart) {
            TrackStart(true);
        }
    }

    /// <summary>
    /// Builds the event properties. Challenges use the track id; other modes use the board id and a
    /// mode of "REPLAY_WATCH", prefixed with "JAM_" in jam, when watching. "won" is added only when
    /// a value is given.
    /// </summary>
    private void Track(string eventName, bool? won = null) {
        Properties props;
        if (gameMode == GameMode.Challenge) {
            props = new Properties {
                { "level", currentTrackDescriptor.name },
                { "mode", gameMode.ToString() },
                { "track", currentTrackDescriptor.levelId },
                { "sponsor", SponsorSelector.currentSponsor.ToString() }
            };
        } else {
            props = new Properties {
                { "level", currentTrackDescriptor.name },
                { "mode", isWatchingReplay ? (gameMode == GameMode.Jam ? "JAM_" : string.Empty) + "REPLAY_WATCH" : gameMode.ToString () },
                { "board", currentTrackDescriptor.boardId.id },
                { "sponsor", SponsorSelector.currentSponsor.ToString() }
            };
        }
        
        if (won.HasValue) {
            props.Put ("won", won);
        }
    }

    /// <summary>
    /// Counts an attempt on the current track; jam also raises the total jam attempts and marks
    /// them for sync.
    /// </summary>
    private void IncreaseAttempts () {
        MonoSingleton<PrivateProfile>.instance.attempts.IncreaseAttempts(currentTrackDescriptor);
        
        if (gameMode == GameMode.Jam) {
            ++MonoSingleton<PrivateProfile>.instance.totalJamAttempts;
            MonoSingleton<TurboNet>.instance.jamManager.SetAttemptsDirty();
        }
    }
    
    /// <summary>
    /// Challenge only. When a score with no time but the current distance beats the stored one, it
    /// closes the recording, optionally loads it as a ghost and submits it with a null time.
    /// </summary>
    public void SendChallengeDNF (bool shouldLoadGhost = true) {
        if (gameMode != GameMode.Challenge) return;
        
        if (ChallengeController.instance.IsScoreBetter(null, raceDistanceScore)) {
            ReplayRecorder replayRecorder = playerBike.replayRecorder;
            if (replayRecorder != null && replayRecorder.isWriteFileOpen) {
                replayRecorder.CloseAllFiles();
            }
            if (shouldLoadGhost) {
                LoadGhost(replayRecorder.filepath);
            }
            SendHighScore(null);
        }
    }
    
    /// <summary>
    /// Only the challenge creator gets a ghost, and any previous ghost is removed first. The new
    /// ghost goes at the min z bound, half transparent, and start numbers are assigned again in the
    /// current allBikes order without sorting.
    /// </summary>
    private void LoadGhost (string ghostFile) {
        if (!ChallengeController.instance.currentChallenge.isCreator) return;
        
        if (ghostBike != null) {
            RemoveReplayBike (ghostBike);
        }
        
        if (ghostFile != null && File.Exists(ghostFile)) {
            ghostBike = ReplayBike.LoadFromFile(ghostFile, playerBike.playerBikeNode);
        }
        if (ghostBike != null) {
            Vector3 p = ghostBike.transform.localPosition;
            ghostBike.transform.localPosition = new Vector3 (p.x, p.y, GetMinBikeZBounds ());
            ghostBike.Setup (track, environmentInfo, 0, new Color (1f, 1f, 1f, 0.5f));
            replayBikes.Add (ghostBike);
            allBikes.Add (ghostBike);
            for (int i = 0; i < allBikes.Count; ++i) {
                allBikes[i].SetPlayerStartNumber(allBikes.Count - i - 1);
            }
        } else {
            Debug.LogWarning ("Failed to load ghostBike!");
        }
    }
    
    /// <summary>
    /// Restarts in place. It blocks challenges that have run out of time, counts a challenge
    /// restart as a DNF, resets the race, restores the player's visibility, and counts an attempt
    /// only for runs that went far enough.
    /// </summary>
    public void RestartLevel () {
        float distanceTraveled = 0;
        if (gameMode == GameMode.Challenge) {
            Drasania.Net.Challenge currentChallenge = ChallengeController.instance.currentChallenge;
            // A challenge with no time left cannot restart. It shows a mega showdown (bonus above
            // 1) or a one-clock popup instead, and pauses the game.
            if (currentChallenge.timeLeft <= 0 && !isWatchingReplay) {
                if (currentChallenge.bonusMultiplier > 1f) {
                    PVPMegaShowdown megaShowdown = MonoSingleton<MenuSystem>.instance.CreateMenu<PVPMegaShowdown> ();
                    megaShowdown.Setup (false);
                    MonoSingleton<MenuSystem>.instance.Push(megaShowdown);
                } else {
                    PVPUseOneClockPopup useOneClockPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PVPUseOneClockPopup>("PVPUseOneClockPopup");
                    useOneClockPopup.onPop = () => {
                        hud.ShowHUD(true);
                    };
                    MonoSingleton<PopupSystem>.instance.Push(useOneClockPopup);
                }
                isPaused = true;
                return;
            }
        }
        
        // Calculate distance traveled in case they forgot to save before restarting
        if (playerBike != null) {
            // Read before ResetLevel, which moves the bike back to the start.
            distanceTraveled = playerBike.riderPos.x;
        }
        
        Purchases.instance.SaveIfDirty();
        
        // A live challenge restart goes through SendChallengeDNF first, which may submit a
        // distance-only score and load a ghost.
        if (gameMode == GameMode.Challenge && !isWatchingReplay) {
            SendChallengeDNF();
        }
        
        hud.RestartLevel();
        
        hud.ShowHUD(true);
        
        ResetLevel();
        
        bikeCamera.RestartFromBeginning ();
        
        if (playerBike != null) {
            bikeCamera.FollowBike (playerBike);
            
            // The debug hideBikes setting applies to the bike and both shadows; the bike shadow is
            // also hidden while EasterEggManager.useAracuanBike is true.
            bool show = !DebugSettings.instance.hideBikes;
            playerBike.gameObject.SetActive(show);
            playerBike.bikeShadow.gameObject.SetActive(show && !EasterEggManager.useAracuanBike);
            playerBike.riderShadow.gameObject.SetActive(show);
        }
        
        // Any replay of the previous run is thrown away on restart unless UseRecordedAsReplay kept
        // it.
        if (replayPlayerBike != null) {
            RemoveReplayBike(replayPlayerBike);
            replayPlayerBike = null;
        }
        
        UnityEngine.Screen.sleepTimeout = SleepTimeout.NeverSleep;
        controls.status = Controls.Status.Enabled;

        hasRestarted = true;
        
        //Track stat: only count it as an attempt if the distance traveled is large enough
        GameAchievements.Restarted(distanceTraveled);
        // Only runs that got past x = 60 count as an attempt and a restart event; for example, a
        // crash at x = 45 followed by a restart adds neither.
        if (distanceTraveled > 60) {
            IncreaseAttempts();
            TrackStart(true);
        }
        
        fpsRecorder.StartRecording ();

        MonoSingleton<LogicSystem>.instance.Restart ();

        System.GC.Collect ();
        MonoSingleton<GameSoundManager>.instance.muteRaceSounds = false;

        MonoSingleton<AdManager>.instance.ShowAd("Restart Race");
        
        PrintLoadedTextures ();
    }
    
    /// <summary>
    /// TURBO_DEBUG is defined at the top of this file, so calls to this method are compiled in; it
    /// still prints only when the debug setting is on.
    /// </summary>
    [Conditional("TURBO_DEBUG")]
    private void PrintLoadedTextures () {
        if (DebugSettings.instance.printLoadedTextures) {
            var textures = Resources.FindObjectsOfTypeAll (typeof(Texture));
            Debug.LogWarning (textures.Length + " textures loaded:\n");
            int namedTextures = 0;
            for(int i = 0; i != textures.Length; ++i) {
                Texture t = textures[i] as Texture;
                if (!string.IsNullOrEmpty(t.name)) {
                    Debug.LogWarning (t.name + "\n");
                    ++namedTextures;
                }
            }
            Debug.LogWarning(namedTextures + " textures with names\n");
        }
    }

    #endregion

    #region Race Manipulation

    /// <summary>
    /// Shadows are destroyed separately from the bike's game object, after the bike is taken out of
    /// both lists.
    /// </summary>
    private void RemoveReplayBike(ReplayBike replayBike) {
        replayBikes.Remove(replayBike);
        allBikes.Remove (replayBike);
        Destroy(replayBike.bikeShadow.gameObject);
        Destroy (replayBike.riderShadow.gameObject);
        Destroy (replayBike.gameObject);
    }

    /// <summary>
    /// Switches controls to restart-only and lets the screen sleep. It then saves the profile,
    /// reports the finish, stops FPS stats and tells physics the player has finished.
    /// </summary>
    public void CrossedFinishLine(bool won) {
        UnityEngine.Screen.sleepTimeout = SleepTimeout.SystemSetting;
        controls.status = Controls.Status.OnlyRestart;
        
        MonoSingleton<PrivateProfile>.instance.Save();
        
        Track("Finished Race", won);
        
        fpsRecorder.StopRecording (currentTrackDescriptor);
        // Disable upwards force from gravity.
        MadSkillsPhysics.CrossedFinishLine (playerBike);
    }

    /// <summary>
    /// Overrides the control state to no lean, no throttle and full brake, so the next fixed steps
    /// slow the bike.
    /// </summary>
    public void CutEngineAndBreak () {
        controls.state.lean = Vector2.zero;
        controls.state.throttle = false;
        controls.state.brake = true;
    }

    /// <summary>
    /// Closes the recording before its file is read, loads a challenge ghost when the time beats
    /// the stored score, and submits the score. It then opens the preloaded leaderboard for Career
    /// and Replay Attack.
    /// </summary>
    public void FinishRace () {
        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
        
        if (playerBike != null) {
            ReplayRecorder replayRecorder = playerBike.replayRecorder;
            if (replayRecorder != null && replayRecorder.isWriteFileOpen) {
                replayRecorder.CloseAllFiles();
            }
            
            if (gameMode == GameMode.Challenge && ChallengeController.instance.IsScoreBetter(RaceTimeUtil.TimeToScore(logicSystem.playerTime), raceDistanceScore)) {
                LoadGhost(replayRecorder.filepath);
            }
        
            SendHighScore(logicSystem.playerTime);
        
            if (DebugSettings.instance.saveAllReplays) {
                Directory.CreateDirectory(Paths.UserReplaysPath);
                // Milliseconds, padded to six digits in the file name; a finish of 52.25 s gives
                // 052250.
                int millis = (int)(replayRecorder.finishTime * 1000);
                string time = System.DateTime.Now.ToString ("yyyy-MM-dd_HH-mm-ss");
                var filename = string.Format ("{0}_{1}_{2:000000}.replay", currentTrackDescriptor.filename, time, millis);
                var filepath = Path.Combine (Paths.UserReplaysPath, filename);
                File.Copy (replayRecorder.filepath, filepath);
            }
        }

        TurboNet.instance.useLowResources = false;
        
        // Rockets used passes true, otherwise null. When authentication is not intact, the
        // leaderboard shows login and is opened with 4.
        if (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
            bool? useRockets = null;
            if (logicSystem.usedRocket) {
                useRockets = true;
            }
            if (TurboNet.instance.IsAuthenticationIntact()) {
                preloadedTrackLeaderboard.OpenPreviousLeaderboard(useRockets);
            } else {
                preloadedTrackLeaderboard.ShowLogin(true, false);
                preloadedTrackLeaderboard.OpenLeaderboard(4, useRockets);
            }
            
            preloadedTrackLeaderboard = null;
        }

        TrackFinishRace ();

        if (gameMode != GameMode.Challenge) {
            GameAnalytics.UpdateWinLoseStreak(didPlayerWin);
        }
    }

    private void TrackFinishRace () {
       
    }

    /// <summary>
    /// Checks the time, converts it to a score, zips the replay and sends it to the jam, challenge
    /// or leaderboard service for the current mode. Any exception is logged and shown in an alert.
    /// </summary>
    private void SendHighScore (float? playerTime) {
        // Check for cheating or bug
        TrackDescriptor trackDescriptor = currentTrackDescriptor;
        
        // Times under 8 s, or under 4 s with a rocket, are dropped unless a debug win or lose
        // timer is set. For example, 6.5 s with a rocket is sent and without one is dropped.
        float minTime = 8.0f;
        
        // Rockets make shorter times possible
        if (MonoSingleton<LogicSystem>.instance.usedRocket) {
            minTime /= 2f;
        }
        
        if (playerTime != null
            && playerTime.Value < minTime
            && DebugSettings.instance.winAfterTime <= 0
            && DebugSettings.instance.loseAfterTime <= 0)
        {
            return;
        }
        
        // Times over 1800 s are not sent.
        if (playerTime.HasValue && playerTime.Value > 1800f) {
            return;
        }
        
        long? score = RaceTimeUtil.TimeToScore (playerTime);
        // Non-challenge modes stop when there is no score; challenges go on, because a null time
        // still carries the distance score.
        if (score == null && gameMode != GameMode.Challenge) {
            Debug.LogError ("Score not valid, aborting upload.");
            return;
        }
        
        // A challenge result is sent only when ChallengeController rates it better by time and
        // distance.
        if (gameMode == GameMode.Challenge && !ChallengeController.instance.IsScoreBetter(score, raceDistanceScore)) {
            return;
        }
        
        if (gameMode != GameMode.ReplayAttack) {
            playedUserIds = null;
        }

        BoardId board = trackDescriptor.boardId;

        // Rocket runs go to the descriptor's rocket board instead of the normal board.
        if (MonoSingleton<LogicSystem>.instance.usedRocket) {
            board = trackDescriptor.boardId.rocketId;
        }
        
        try {
            TurboNet turboNet = TurboNet.instance;
            
            // The raw recording is packed as a "blob" entry into a temp file, the same layout
            // ReadReplayBlobFile unpacks.
            string replayFilePath = playerBike.replayRecorder.filepath;
            string zippedReplayFilePath = Paths.CreateTempFile();
            using (var zippedFile = File.OpenWrite(zippedReplayFilePath)) {
                using (var replayFile = File.Open(replayFilePath, FileMode.Open)) {
                    ZipUtil.PackFile("blob", replayFile, zippedFile);
                }
            }
            
            if (gameMode == GameMode.Jam) {
                turboNet.jamManager.SendHighscore(trackDescriptor, zippedReplayFilePath, score.Value);
                PrivateProfile.instance.UpdateLastPlayedJamRound(turboNet.jamManager.jamRound);
            } else if (gameMode == GameMode.Challenge) {
                ChallengeController.instance.SendHighscore(zippedReplayFilePath, score, raceDistanceScore);
            } else {
                Nation nation = null;
                Region region = null;
                var customProperties = new Dictionary <string, string>();
                // Nation and region, and the matching custom properties, are filled only for an
                // authenticated user; otherwise both stay null for the board lists.
                if (turboNet.IsAuthenticated()) {
                    PublicProfile me = PublicProfile.GetMe();
                    nation = me.nation;
                    region = me.region;
                    TurboNet.SetNationProperties(customProperties, nation, region);
                }
                List<string> boardIds = board.GetBoardIdList(nation, region);
                List<string> boardNames = board.GetBoardNameList(trackDescriptor.name, nation, region);
                turboNet.AddScore(boardIds, boardNames, zippedReplayFilePath, score.Value, null, playedUserIds, customProperties);
            }
        } catch (System.Exception e) {
            Debug.LogException (e);
            Alert.Show (e);
        }
    }

    /// <summary>
    /// The camera reacts to a reset only for the first replay bike, and only while watching a
    /// replay.
    /// </summary>
    public void BikeResetInReplay (ReplayBike replayBike) {
        if (isWatchingReplay && replayBike == replayBikes[0]) {
            bikeCamera.BikeReset (0.75f);
        }
    }

    /// <summary>
    /// Saves the finish time on the recorder, hides the HUD, and shows results for the mode. It
    /// then destroys the preloaded menus that were not used and subscribes a handler that preloads
    /// results again and shows the HUD when the menu stack empties.
    /// </summary>
    public void ShowEndRaceMenus () {
        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
        
        if (!isWatchingReplay && playerBike.replayRecorder != null && logicSystem.hasCrossedFinishLine) {
            playerBike.replayRecorder.finishTime = logicSystem.playerTime.Value;
        }
        
        ShowHUD(false);
        switch (gameMode) {
            case GameMode.Career:
            case GameMode.ReplayAttack:
            case GameMode.Jam:
                ShowRaceResults ();
                break;
            case GameMode.Challenge:
                ShowChallengeEndRace ();
                break;
            default:
                throw new System.NotImplementedException ();
        }
        
        // Menus already handed over were set to null, so only unused ones are destroyed here.
        ReleasePreloadedMenu (ref preloadedAcedCongrats);
        ReleasePreloadedMenu (ref preloadedUnlockedDivision);
        ReleasePreloadedMenu (ref preloadedRaceResultVS);
        ReleasePreloadedMenu (ref preloadedPVPEndRace);

        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        // Preload race results if back is pressed
        menuSystem.onBecomeEmptyDelegate += () => {
            PreloadRaceResults(currentTrackDescriptor);
            ShowHUD(true);
        };
    }

    /// <summary>
    /// Challenge results use the first replay's header finish time. An invalid opponent time is
    /// dropped and counts as a win.
    /// </summary>
    public void ShowChallengeEndRace () {
        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        Challenge challenge = ChallengeController.instance.currentChallenge;
        float? playerTime = logicSystem.playerTime;
        float? aceTime = replayBikes.Count > 0 ? (float?)replayBikes[0].replay.header.finishTime : null;

        if (RaceTimeUtil.IsValid(aceTime)) {
            didPlayerWin = playerTime.HasValue && aceTime.HasValue && playerTime.Value < aceTime.Value;
        } else {
            aceTime = null;
            didPlayerWin = true;
        }

        Profile me = PublicProfile.GetMe().ToProfile();
        Profile opponent = null;
        if (challenge.opponent != null) {
            opponent = challenge.opponent.ToProfile();
        }
        
        bool isFirstTime = !bestPlayerTime.HasValue;
        // For example, a first finish of 50 s sets the best to 50 and passes null as best. A later
        // 47 s makes the best 47 and passes it.
        if (isFirstTime || (bestPlayerTime.HasValue && playerTime.HasValue && bestPlayerTime.Value > playerTime.Value)) {
            bestPlayerTime = playerTime;
        }

        preloadedPVPEndRace.Init (currentTrackDescriptor.name, me, playerTime, isFirstTime ? null : bestPlayerTime, didPlayerWin, challenge.isCreator, opponent, aceTime);
        menuSystem.Push (preloadedPVPEndRace);
        preloadedPVPEndRace = null;
    }

    /// <summary>
    /// Creates the result menus each mode will need and keeps them inactive until the race ends.
    /// </summary>
    private void PreloadRaceResults (TrackDescriptor track) {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		
        if (gameMode == GameMode.Career) {
            preloadedUnlockedDivision = menuSystem.CreateMenu<UnlockedDivision> ();
            preloadedUnlockedDivision.gameObject.SetActive (false);
            preloadedAcedCongrats = menuSystem.CreateMenu<AcedCongrats>();
            preloadedAcedCongrats.gameObject.SetActive (false);
        }
        
        if (gameMode != GameMode.Challenge) {
            preloadedRaceResultVS = menuSystem.CreateMenu<RaceResultVS>();
            preloadedRaceResultVS.gameObject.SetActive (false);
        }
        
        if (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
            preloadedTrackLeaderboard = menuSystem.CreateMenu<TrackLeaderboard>("TrackLeaderboard", false);
            preloadedTrackLeaderboard.Init(track, true, true, null);
            preloadedTrackLeaderboard.gameObject.SetActive(false);
        }
        
        if (gameMode == GameMode.Challenge) {
            preloadedPVPEndRace = menuSystem.CreateMenu<PVPEndRace> ();
            preloadedPVPEndRace.gameObject.SetActive (false);
        }
    }

    /// <summary>
    /// Works out whether the player won, fills the results menu, adds Career unlock and ace menus,
    /// and pushes them all at once.
    /// </summary>
    public void ShowRaceResults () {

        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        controls.status = Controls.Status.Disabled;

        // Determine player place
        float? playerTime = logicSystem.playerTime;
		  
        // When the camera follows a replay, that replay's finish time is used as the player time.
        if (bikeCamera.bikeToFollow.isReplay) {
            // They are watching a replay (so it might not be the player)
            ReplayBike replay = (ReplayBike)bikeCamera.bikeToFollow;
            playerTime = replay.replay.opponentFinishTime;
        }

        // Winning means beating at least one replay's finish time, so with no replays didPlayerWin
        // is false.
        didPlayerWin = replayBikes.Any(b => playerTime.HasValue && playerTime.Value < b.replay.opponentFinishTime);
        
        if(didPlayerWin)
        {
            FreeRocketManager.TryGetDailyWinRocket();
        }
        
        List<Menu> menusToPush = new List<Menu>();
        if (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
            menusToPush.Add(preloadedTrackLeaderboard);
        }
        
        Purchases.instance.SaveIfDirty();
        
        // With more than one opponent, all times are sorted ascending and the player's row is
        // found by matching names; if names repeat, the last match is used.
        if (opponents.Length > 1) {
            // race against multiple opponents

            List<RaceResultVS.Score> data = new List<RaceResultVS.Score>(opponents.Length + 1);
            data.Add (new RaceResultVS.Score {name = PublicProfile.GetMe().name, time = playerTime, profile = PublicProfile.GetMe()});

            for(int i = 0;i<opponents.Length;i++) {
                OpponentDetails opp = opponents[i];
                float replayTime = replayBikes[i].replay.opponentFinishTime;
                data.Add (new RaceResultVS.Score {name = opp.name, time = replayTime, profile = opp.profile});
            }

            data.Sort((a, b) => a.time.Value.CompareTo(b.time.Value));

            int myPlayerIndex = 0;
            for (int i = 0; i < data.Count; ++i) {
                if (data[i].name == PublicProfile.GetMe().name) {
                    myPlayerIndex = i;
                }
            }

            preloadedRaceResultVS.Init(data.ToArray(), myPlayerIndex);
        } else {
            // regular race
            
            string opponentName = opponents.Any() ? opponents.First().name : null;
            float? opponentTime = replayBikes.Any() ? (float?)replayBikes.First().replay.opponentFinishTime : null;

            preloadedRaceResultVS.Init(
                "本尊",
                RaceTimeUtil.FormatTime(playerTime, "N/A"),
                opponentName,
                RaceTimeUtil.FormatTime(opponentTime, "N/A"),
                isPlayingAgainstMyself,
                didPlayerWin);
        }
        
        menusToPush.Add(preloadedRaceResultVS);
        preloadedRaceResultVS = null;
        
        if (gameMode == GameMode.Career && !isWatchingReplay) {
            Divisions divisions = Divisions.instance;
            PrivateProfile privateProfile = PrivateProfile.instance;
            // Counts as an ace only when strictly faster than the loaded ace time.
            bool isFinishTimeAce = logicSystem.aceTime.HasValue && playerTime.HasValue && logicSystem.aceTime.Value > playerTime.Value;
            Divisions.Unlocks unlockReturn = divisions.CheckDivisionUnlocked(currentTrackDescriptor, didPlayerWin, isFinishTimeAce, true, isRacingAce);

            GameAchievements.CareerTrackFinished(didPlayerWin);
            
            // NOTE: isWatchingReplay is no longer the correct way to determine if the player is watching a replay.
            // It used to be, but the gameMode replay attack always has isWatchingReplay property on GameSystemSettings set to false which
            // is a little on the misleading side.  We should consider changing that so this check can once again be used as intended,
            // I did add a check to make sure it is reaching this code in GameMode career but nothing in ReplayAttack for clarity.
            if (didPlayerWin && !privateProfile.gameCompleted && Divisions.instance.IsGameWon()) {
                // GameOver is queued once, because gameCompleted is set as soon as it is added.
                GameOver gameOVer = menuSystem.CreateMenu<GameOver>();
                menusToPush.Add(gameOVer);
                privateProfile.gameCompleted = true;
            }

            GoldenFrameUnlock.CheckAchievement(isFinishTimeAce);
            
            if (unlockReturn.unlockedDivision) {
                menusToPush.Add(preloadedUnlockedDivision);
                preloadedUnlockedDivision = null;
            }

            if (unlockReturn.unlockedAce) {
                AcedCongrats menu = preloadedAcedCongrats;
                menu.trackName = currentTrackDescriptor.name;
                menusToPush.Add(menu);
                preloadedAcedCongrats = null;
            }
        }

        if (DebugSettings.instance.unlockNextBike) {
            DebugSettings.instance.UnlockNextBike();
        }


        // A negative id means no newly unlocked bike to announce.
        int newBikeClassId = GameAchievements.CheckShowBikeUnlocked();
        if (newBikeClassId >= 0) {
            UnlockedBike prompt = menuSystem.CreateMenu<UnlockedBike>();
            prompt.Initialize(newBikeClassId);
            menusToPush.Add(prompt);
        }
        
        // Menus are pushed together, in the order queued: leaderboard, results, then any game
        // over, division, ace and bike unlock menus.
        menuSystem.Push(menusToPush.ToArray());
        
        if (didPlayerWin) {
            MonoSingleton<GameSoundManager>.instance.PlayRaceWon();
        } else {
            MonoSingleton<GameSoundManager>.instance.PlayRaceLost();
        }
    }
    
    /// <summary>
    /// After using rockets with none left, there is a one-in-five chance of the refill popup. After
    /// a loss without rockets, there is a one-in-twenty chance of the purchase prompt. Random.Range
    /// excludes its upper int bound.
    /// </summary>
    private void BuyMoreRocketsPopup() {
        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
        
        // Pitch buying rockets
        if (logicSystem.usedRocket && logicSystem.availableRockets == 0 && UnityEngine.Random.Range(0, 5) == 0) {
            BuyRocketsPopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
            popup.Init(true, "refill");
            MonoSingleton<PopupSystem>.instance.Push(popup);
        } else if (!logicSystem.usedRocket && !didPlayerWin) {
            if (UnityEngine.Random.Range(0, 20) == 0) {
                Alert.Show("Having a Hard Time?", "Feel free to use rockets if the track is too hard. Would you like to purchase a couple of rockets now?", Alert.Type.YesNo, BuyRocketsPopup.DoYouWannaBuyRocketsPopupDelegate);
            }
        }
    }

    /// <summary>
    /// Takes the field by ref so the caller's field is set to null as well as the menu object being
    /// destroyed.
    /// </summary>
    private void ReleasePreloadedMenu<T> (ref T menuToRelease) where T : Menu {
        if(menuToRelease != null) {
            Destroy (menuToRelease.gameObject);
        }
        menuToRelease = null;
    }

    /// <summary>
    /// Hides the player bike and plays its recorded run as a replay bike at the max z bound,
    /// rewinding every replay and the camera. A challenge creator's ghost becomes fully
    /// transparent.
    /// </summary>
    public void ReplayRace () {
        if (gameMode == GameMode.Challenge && ChallengeController.instance.currentChallenge.isCreator && ghostBike != null) {
            ghostBike.SetColor (new Color (1f, 1f, 1f, 0f));
        }
        
        
        if (playerBike != null && playerBike.replayRecorder != null) {
            //Disable player bike
            playerBike.gameObject.SetActive(false);
            playerBike.bikeShadow.gameObject.SetActive(false);
            playerBike.riderShadow.gameObject.SetActive(false);

            if (replayPlayerBike == null) {
                // Loaded only on the first call; it returns with nothing playing when the file is
                // missing or fails to load.
                if (playerBike.replayRecorder.filepath != null && File.Exists(playerBike.replayRecorder.filepath)) {
                    replayPlayerBike = ReplayBike.LoadFromFile(playerBike.replayRecorder.filepath, playerBike.playerBikeNode);
                }
                
                if (replayPlayerBike == null) {
                    return;
                }
                
                replayPlayerBike.transform.localPosition = new Vector3 (0, 0, GetMaxBikeZBounds());
                replayPlayerBike.Setup(track, environmentInfo, 1);
                replayBikes.Add (replayPlayerBike);
                allBikes.Add(replayPlayerBike);
                replayPlayerBike.SetPlayerStartNumber(playerBike.playerStartNumber);
                // The recording file is deleted after loading, and later calls reuse
                // replayPlayerBike without it.
                playerBike.replayRecorder.DeleteFile();
            }
            
            MonoSingleton<LogicSystem>.instance.ReplayRaceReset();
            for (int i = 0; i < replayBikes.Count; ++i) {
                replayBikes[i].RestartFromBeginning ();
            }
            bikeCamera.FollowBike (replayPlayerBike);
            bikeCamera.RestartFromBeginning ();
        }
    }

    /// <summary>
    /// True from ReplayRace until RestartLevel or UseRecordedAsReplay clears replayPlayerBike.
    /// </summary>
    public bool isReplayingRace
    { get { return replayPlayerBike != null; } }
    
    #endregion

    public void OnFinishCountdown(bool isReplay) {

    }
}
