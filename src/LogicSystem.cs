// LogicSystem handles all game state, within or outside a level.

using System.Linq;
using UnityEngine;

/// <summary>
/// Singleton driven by FixedUpdate. Each physics step it advances the race clock, countdown, lap
/// display, finish sequence and stunt tracking for the live player bike. When there is no player
/// bike it advances only the clock, countdown and laps for a followed replay bike. ResetSystem
/// fully resets it for a new level, while ReplayRaceReset reruns the clock and keeps the results.
/// </summary>
public class LogicSystem : MonoSingleton<LogicSystem>
{
    // Game state
    public bool isLevelFinished { get; private set;}
    public bool hasCrossedFinishLine { get; private set; }
    /// <summary>
    /// Compared against playerTime on the finish tick: with no value every finish counts as a win,
    /// otherwise playerTime must be at or below it.
    /// </summary>
    public float? winTime { get; set; } // null indicates time was not passed along
    public float? aceTime { get; set; } // null indicates time was not passed along

    // State for a level that is in-progress
    public float raceClock { get; private set; } // starts at 0 before the race, ends at the finish line
    /// <summary>
    /// Set to true only by FinishCountdown and cleared by the reset methods; while it is true, each
    /// tick adds dt to raceClock.
    /// </summary>
    public bool isRaceClockRunning { get; private set; }
    /// <summary>
    /// Advanced by TickWithPlayer on every tick after the finish line is crossed.
    /// </summary>
    public float endClock { get; private set; } // starts after crossing finish, counts until end of replay
    /// <summary>
    /// Stays null until the first finish tick, when it becomes raceClock minus the part of that
    /// frame spent past the line.
    /// </summary>
    public float? playerTime { get; private set; } // find results time as closely as possible

    /// <summary>
    /// Must be assigned before Init runs, because ResetSystem calls its Reset; it is opened on any
    /// tick where raceClock is above zero.
    /// </summary>
    public StartGate startGate;

    /// <summary>
    /// Number of equal angle sectors a full turn is split into for flip detection; with 4, each
    /// sector spans π/2.
    /// </summary>
    const int flipCheckpointsSize = 4;
    /// <summary>
    /// A nocrash timer holding exactly this value means a stunt was just recorded and the timer is
    /// waiting for the bike to leave the air before it counts.
    /// </summary>
    const int nocrashTimerStart = 0; // use 0 instead of null; IE, 0 is valid, i.e., the frame when the bike leaves the ground
    /// <summary>
    /// A pending stunt is committed to the totals once its nocrash timer reaches this many seconds.
    /// </summary>
    const float nocrashTimerSuccess = 2f; // for example 2 seconds of being in the air and not crashing
    const float timeBeforeResults = 1f; // Wait before showing results; should be time for flag man to start waving
    /// <summary>
    /// Both are compared with waitBeforeDisplayingResultsTimer, which counts from the finish tick;
    /// timeBeforeReplay is also added to playerTime to decide when a replayed race restarts.
    /// </summary>
    const float timeBeforeReplay = 4.5f; // Wait after crossing finish line and showing results, before replay
    /// <summary>
    /// Zero until the finish tick; the first tick that sees it at zero does the one-time finish
    /// work and then increases it.
    /// </summary>
    float waitBeforeDisplayingResultsTimer = 0f;
    /// <summary>
    /// Highest lap reached while the race clock runs; it never decreases, so the replay HUD
    /// announces each lap once.
    /// </summary>
    int lastLapState = 1;

    /// <summary>
    /// Returns 0 before the start and raceClock while the clock runs; once the clock has stopped
    /// after running it adds endClock, e.g. raceClock 30 and endClock 2 give 32.
    /// </summary>
    public float replayTime {
        get {
            if( isRaceClockRunning ) {
                return raceClock;
            } else if( raceClock > 0 ) {
                return raceClock + endClock;
            } else {
                return 0;
            }
        }
    }

    // For keeping track of interpolatedTimeToRemove()
    private float xPosPreviousFrame;
    /// <summary>
    /// Part of the finish frame that fell after the finish line, found with xPosPreviousFrame (the
    /// rider x from the prior tick) and removed from raceClock to give playerTime.
    /// </summary>
    private float interpolatedTimeToRemove;

    /// <summary>
    /// Furthest bike x reached without crashing, capped at the finish line position; it never
    /// decreases within a level.
    /// </summary>
    public float maxX { get; private set; }

    // For exciting results screen stats
    private float wheelyTimer;
    private float stoppieTimer;
    /// <summary>
    /// Best wheely and stoppie durations in seconds, raised only when a pending one survives its
    /// nocrash wait.
    /// </summary>
    private float m_maxWheely;
    private float m_maxStoppie;

    /// <summary>
    /// Committed flip totals and best consecutive runs; they change only when a pending flip's
    /// nocrash timer succeeds and are passed to GameAchievements.DidStunts.
    /// </summary>
    private int totalBackflips;
    private int maxConsecutiveBackflips;
    private int totalFrontflips;
    private int maxConsecutiveFrontflips;

    public float maxWheely { get { return m_maxWheely; } }
    public float maxStoppie { get { return m_maxStoppie; } }
    public int maxFrontflip { get { return maxConsecutiveFrontflips; } }

    // For Achievement exciting stunts- needs crash timer
    private float? nocrashWheelyTimer;
    /// <summary>
    /// Null means no pending stunt of that kind; 0 means one was just recorded and is waiting for
    /// the ground; a positive value counts seconds toward nocrashTimerSuccess. A crash sets all
    /// four back to null.
    /// </summary>
    private float? nocrashStoppieTimer;
    private float? nocrashBackflipTimer;
    private float? nocrashFrontflipTimer;

    /// <summary>
    /// Upper angle bound of each sector, filled in Init as π/2, π, 3π/2 and 2π.
    /// </summary>
    private float[] flipCheckpoints = new float[flipCheckpointsSize];
    private float lastGroundPos;
    /// <summary>
    /// consecutive* count flips within the current airborne run, while the pending* fields below
    /// hold stunts awaiting their nocrash wait and are dropped on a crash.
    /// </summary>
    private int consecutiveBackflips;
    private int consecutiveFrontflips;
    private int timePerFlip;
    /// <summary>
    /// Last sector reached in a backflip sequence. It starts at -1 so that sector 0 is the first
    /// step; the frontflip checkpoint starts at flipCheckpointsSize so that sector 3 is its first
    /// step.
    /// </summary>
    private int backflipCheckpoint;
    private int frontflipCheckpoint;

    private int pendingBackflips;
    private int pendingConsecutiveBackflips;
    private int pendingFrontflips;
    private int pendingConsecutiveFrontflips;
    private float pendingWheelyDuration;
    private float pendingStoppieDuration;

    // Rockets
    public bool usedRocket;
    /// <summary>
    /// Reset by ResetSystem; nothing else in this class changes them.
    /// </summary>
    public int rocketsUsed;
    /// <summary>
    /// Read from Purchases on every access rather than stored.
    /// </summary>
    public long availableRockets {
        get {
            return MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();
        }
    }

    // Usability
    public bool canUseRocket {
        get {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            bool notChallengeMode = gameSystem.gameMode != GameSystem.GameMode.Challenge;
            PlayerBike playerBike = gameSystem.playerBike;
            if (playerBike != null && playerBike.bikeNode != null && notChallengeMode) {
                return gameSystem.currentTrackDescriptor.allowRockets && availableRockets > 0 && playerBike.bikeNode.rocketEnabled == false;
            }
            return false;
        }
    }

    /// <summary>
    /// Real-time seconds that must pass after Restart before IsAllowedToRestart passes on the
    /// cooldown alone.
    /// </summary>
    const float secsBetweenRestarts = 10;
    /// <summary>
    /// Seconds left before the start may happen; TickCountdown lowers it to zero and then holds it
    /// there.
    /// </summary>
    float countdownTime; 
    public bool finishedCountdown { get; private set; }
    /// <summary>
    /// Real-time timestamp set by Restart; the initial 0 allows an immediate restart.
    /// </summary>
    float nextAllowedRestart = 0;
    bool hasShownRaceResults = false;
    /// <summary>
    /// Set when the post-finish replay begins; from then on the finish sequence only loops the
    /// replay.
    /// </summary>
    bool isReplayingRace = false;

    /// <summary>
    /// ResetSystem runs first, so startGate must already be assigned.
    /// </summary>
    protected override void Init()
    {
        this.ResetSystem();

        //The constant pi divided by 2 is a threshold for the angle at which point a flip is initiated.
        for (int i = 0; i < flipCheckpointsSize; i++)
        {
            // Gives (i+1)·π/2, so the bounds are π/2, π, 3π/2 and 2π.
            flipCheckpoints[i] = ((i+1) * 2)*Mathf.PI / flipCheckpointsSize;
        }
    }

    /// <summary>
    /// Lap last announced by TickWithPlayer; lap 1 is never announced.
    /// </summary>
    int lastLap;
    private void FixedUpdate()
    {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        if (gameSystem.isPaused) {
            return;
        }

        if( gameSystem.isLevelLoaded == false ) {
            return;
        }

        // Inside FixedUpdate, Unity's Time.deltaTime returns the fixed timestep.
        float dt = Time.deltaTime;

        // With no player bike the camera follows a replay bike, so only the clock, countdown and
        // laps advance.
        if (gameSystem.playerBike == null) {
            // Prepare finish sequence, and update replay info
            this.TickWithReplay(dt);

        } else {
            this.TickWithPlayer(dt);
        }
    }

    /// <summary>
    /// The countdown is only a minimum wait. After it runs out, replays and movie recording start
    /// at once, while live play starts on the first throttle or powerup press. Nothing happens once
    /// finishedCountdown is set.
    /// </summary>
    void TickCountdown(float dt) {
        if (finishedCountdown == false) {
            countdownTime -= dt;
            if (countdownTime <= 0) {
                countdownTime = 0;

                GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
                if (gameSystem.isWatchingReplay || gameSystem.isReplayingRace || DebugSettings.instance.recordMovie) {
                    FinishCountdown(true);

                } else if (gameSystem.controls.state.throttle || gameSystem.controls.state.powerup) {
                    FinishCountdown(false);
                }
            }
        }
    }

    /// <summary>
    /// Marks the countdown done, notifies GameSystem, starts the race clock and, if the camera is
    /// zoomed, zooms it out over 2 seconds.
    /// </summary>
    public void FinishCountdown(bool isReplay) {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

        finishedCountdown = true;
        gameSystem.OnFinishCountdown(isReplay);
        isRaceClockRunning = true;

        BikeCamera bikeCamera = gameSystem.bikeCamera;
        if (bikeCamera.zoomTo != 0) {
            bikeCamera.ZoomOutOver(2);
        }
    }

    /// <summary>
    /// Allowed when the cooldown since Restart has passed, the clock is past 0.5 s, or the finish
    /// was crossed. Example: Restart at real time 100 gives nextAllowedRestart 110, so at 105 with
    /// raceClock 0.2 and no finish it returns false. In Challenge mode it is also refused between
    /// crossing the finish and isLevelFinished.
    /// </summary>
    public bool IsAllowedToRestart() {
        bool restartOK = nextAllowedRestart < Time.realtimeSinceStartup || raceClock > 0.5f || hasCrossedFinishLine;

        if (MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.Challenge) {
            restartOK &= (!hasCrossedFinishLine || isLevelFinished);
        }

        return restartOK;
    }

    /// <summary>
    /// Only records the time for the cooldown; it resets no race state.
    /// </summary>
    public void Restart() {
        nextAllowedRestart = Time.realtimeSinceStartup + secsBetweenRestarts;
    }

    /// <summary>
    /// Rewinds the clocks, countdown and gate for another run of the replayed race, keeping the
    /// finish flags, playerTime, isReplayingRace and stunt stats.
    /// </summary>
    public void ReplayRaceReset() {
        raceClock = 0;
        isRaceClockRunning = false;
        endClock = 0;
        ResetCountdown();
        finishedCountdown = false;
        startGate.Reset();
    }

    /// <summary>
    /// Full reset for a new attempt: finish flags, rockets, clocks, maxX, all stunt data, countdown
    /// and gate.
    /// </summary>
    public void ResetSystem()
    {
        isLevelFinished = false;
        hasCrossedFinishLine = false;
        hasShownRaceResults = false;
        isReplayingRace = false;
        usedRocket = false;
        rocketsUsed = 0;
        waitBeforeDisplayingResultsTimer = 0;
        raceClock = 0;
        isRaceClockRunning = false;
        endClock = 0;
        playerTime = null;
        lastLapState = 1; // start on the first lap, not at the start line

        maxX = 0;

        ResetStuntVariables();

        ResetCountdown();
        finishedCountdown = false;
        startGate.Reset();
    }

    /// <summary>
    /// Movie recording, watching a replay, or no GameSystem instance give a 1.2 s countdown; live
    /// play gives 0.6 s.
    /// </summary>
    void ResetCountdown() {
        bool isLive = MonoSingleton<GameSystem>.hasInstance && !MonoSingleton<GameSystem>.instance.isWatchingReplay;

        countdownTime = DebugSettings.instance.recordMovie || !isLive ? 1.2f : 0.6f;
    }

    private void ResetStuntVariables()
    {
        ResetPendingStuntVariables();

        m_maxWheely = 0;
        m_maxStoppie = 0;

        totalBackflips = 0;
        totalFrontflips = 0;
        maxConsecutiveBackflips = 0;
        maxConsecutiveFrontflips = 0;
    }

    /// <summary>
    /// Drops every stunt not yet committed, so stunts ended by a crash never count; committed
    /// totals and bests are kept.
    /// </summary>
    private void ResetPendingStuntVariables() {
        backflipCheckpoint = -1;
        frontflipCheckpoint = flipCheckpointsSize;

        wheelyTimer = 0;
        stoppieTimer = 0;
        nocrashWheelyTimer = null;
        nocrashStoppieTimer = null;
        nocrashBackflipTimer = null;
        nocrashFrontflipTimer = null;

        pendingBackflips = 0;
        pendingFrontflips = 0;

        pendingConsecutiveBackflips = 0;
        pendingConsecutiveFrontflips = 0;
        pendingWheelyDuration = 0;
        pendingStoppieDuration = 0;

        consecutiveBackflips = 0;
        consecutiveFrontflips = 0;
    }

    /// <summary>
    /// Order matters here. The clock advances before the finish check so that playerTime includes
    /// this frame, and xPosPreviousFrame is updated only after the finish interpolation has read
    /// it.
    /// </summary>
    void TickWithPlayer(float dt) {
        DebugSettings debug = DebugSettings.instance;
        TurboNet network = MonoSingleton<TurboNet>.instance;

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        PlayerBike player = gameSystem.playerBike;
        TrackMesh track = gameSystem.track;

        // Started the race yet?
        if (isRaceClockRunning) {
            raceClock += dt;
        }

        if(raceClock > 0) {
            startGate.Open();
        }

        // Find out if the player is racing on the new track surface yet
        int newLastLap = track.GetLapNumberFromPosition(player.riderPos.x);
        // lastLap persists across ticks, so a lap is announced only on the tick it changes.
        if (newLastLap != lastLap) {
            lastLap = newLastLap;
            if (newLastLap != 1) {
                gameSystem.hud.ShowLap(newLastLap, gameSystem.currentTrackDescriptor.laps);
            }
        }

        TickCountdown(dt);

        // winAfterTime and loseAfterTime can be set in a region just prior to the end of the race
        // that we never want to run in the release build.  We can remove these lines of code once that region
        // is located and fixed in source.
        if (debug.winAfterTime > 0 && raceClock >= debug.winAfterTime && network.game != "madskillsmotocross2-release") {
            newLastLap = track.numLaps;
            hasCrossedFinishLine = true;
        } else if (debug.loseAfterTime > 0 && raceClock >= debug.loseAfterTime && network.game != "madskillsmotocross2-release") {
            newLastLap = track.numLaps;
            hasCrossedFinishLine = true;
            raceClock = 99999;
        }

        // Raised only while the clock runs, and never lowered.
        if (isRaceClockRunning && lastLapState < newLastLap) {
            lastLapState = newLastLap;
        }

        // Check if player has crossed finish line on this frame, and save off a guess for the appropriate time on the clock
        // Ultimately we want the clock time on the bike as it crosses the finish line

        if (player.riderPos.x > track.finishLinePosition && hasCrossedFinishLine == false && player.hasCrashed == false) {
            hasCrossedFinishLine = true;

            float distanceTravelledThisFrame = player.riderPos.x - xPosPreviousFrame;
            float distanceBeyondFinishLine = track.finishLinePosition - xPosPreviousFrame;
            // Example: previous x 98, current x 102, finish at 99 and dt 0.02 give 4 travelled and
            // 1 before the line. So 0.25 of the frame was before the line, 0.75 after it, and
            // 0.015 s is removed.
            float portionOfFrameToRemove = distanceBeyondFinishLine / distanceTravelledThisFrame;
            float portionOfFrameToUse = 1.0f - portionOfFrameToRemove;

            interpolatedTimeToRemove = dt * portionOfFrameToUse;
        }

        // Need a maxX for calculating offtrack, this shouldn't be affected by race logic though so it can be included here
        if (player.hasCrashed == false) {
            // Using maxX as the lower bound keeps it from decreasing, and the upper bound caps it
            // at the finish. For example, maxX 50 with the bike at 45 stays 50, and a bike at 105
            // with the finish at 100 gives 100.
            maxX = Mathf.Clamp(player.bikePos.x, maxX, track.finishLinePosition);
        }

        if (hasCrossedFinishLine) {
            // Runs on the first finish tick only, since the timer is increased just below. It
            // stops the bike, commits pending stunts, fixes playerTime and reports a win or a
            // loss.
            if (waitBeforeDisplayingResultsTimer == 0) {
                gameSystem.CutEngineAndBreak();
                AwardPendingAchievementOnFinish();
                playerTime = raceClock - interpolatedTimeToRemove;

                bool isWin = !winTime.HasValue || playerTime <= winTime;
                gameSystem.CrossedFinishLine(isWin);
                GameAchievements.CrossedFinishLine(isWin, playerTime.Value);
            }

            // Show results after a brief second for flag-guy to wave
            waitBeforeDisplayingResultsTimer += dt;

            // Once the replay loop has begun only this branch runs, restarting the replay whenever
            // raceClock passes playerTime plus timeBeforeReplay.
            if (isReplayingRace) {
                float? timeToNextRaceReplay = playerTime + timeBeforeReplay;
                if (timeToNextRaceReplay.HasValue && raceClock > timeToNextRaceReplay.Value) {
                    gameSystem.ReplayRace();
                }

            } else if (timeBeforeResults <= waitBeforeDisplayingResultsTimer && !hasShownRaceResults) {
                // The results menu opens once, one second after the finish.
                hasShownRaceResults = true;
                gameSystem.ShowEndRaceMenus();

            } else if (timeBeforeReplay <= waitBeforeDisplayingResultsTimer) {
                // At 4.5 s the level is marked finished and the replay loop begins; because
                // isReplayingRace is now set, this branch runs only once.
                isReplayingRace = true;
                isLevelFinished = true;
                gameSystem.FinishRace();
                gameSystem.ReplayRace(); // sets up the bike replayer to run on subsequent frames
            }

            endClock += dt;

        } else if (isRaceClockRunning && MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.Challenge) {
            // In Challenge mode the time used is reported on each tick while racing and before the
            // finish.
            MonoSingleton<ChallengeController>.instance.UpdateTimeUsed(dt);
        }

        xPosPreviousFrame = player.riderPos.x;

        // A crash loses every pending stunt, and stunt checks stop once the level is finished.
        if (player.hasCrashed) {
            ResetPendingStuntVariables();
        } else if (isLevelFinished == false) {
            CheckStoppie(player, dt);
            CheckWheely(player, dt);

            // get bike's rotation from 0 to 2PI
            float bike_z_angle = player.bikeRotation;
            bike_z_angle = normalizeAngle(bike_z_angle);

            CheckBackFlip(dt, bike_z_angle);
            CheckFrontFlip(dt, bike_z_angle);

            PendingChangeTimers(dt, player.isAirborne);
        }
    }

    /// <summary>
    /// Maps any angle into 0 to 2π using fractions of a turn. Example: -π/2 is -0.25 turn, which
    /// becomes 0.25, stays 0.25 after Floor, then 1 - 0.25 = 0.75, giving 3π/2.
    /// </summary>
    private float normalizeAngle(float a) {
        a /= 2 * Mathf.PI;
        if(a < 0) {
            a = -a;
            a -= Mathf.Floor(a);
            a = 1 - a;
        } else {
            a -= Mathf.Floor(a);
        }
        return a * 2 * Mathf.PI;
    }

    /// <summary>
    /// Advances all four nocrash timers, then commits each pending stunt whose timer reached
    /// nocrashTimerSuccess and clears it; DidStunts is called once if anything was committed.
    /// </summary>
    void PendingChangeTimers(float dt, bool bikeIsAirborne) {
        IncrementTimerIfNeeded(dt, ref nocrashWheelyTimer, bikeIsAirborne);
        IncrementTimerIfNeeded(dt, ref nocrashStoppieTimer, bikeIsAirborne);
        IncrementTimerIfNeeded(dt, ref nocrashBackflipTimer, bikeIsAirborne);
        IncrementTimerIfNeeded(dt, ref nocrashFrontflipTimer, bikeIsAirborne);

        bool awardedAchievement = false;

        // Pending timers use null instead of 0 to indicate they shouldn't count- the player crashed, grounded, etc.
        // Successfully completing a stunt is indicated by not starting a new stunt before a set duration
        if (nocrashWheelyTimer.HasValue && nocrashWheelyTimer.Value >= nocrashTimerSuccess) {
            // OnMaxWheelyChanged records a pending duration only when it is above m_maxWheely, so
            // this assignment can only raise the best.
            m_maxWheely = pendingWheelyDuration;
            pendingWheelyDuration = 0;
            nocrashWheelyTimer = null;
            awardedAchievement = true;
        }

        if (nocrashStoppieTimer.HasValue && nocrashStoppieTimer.Value >= nocrashTimerSuccess) {
            m_maxStoppie = pendingStoppieDuration;
            pendingStoppieDuration = 0;
            nocrashStoppieTimer = null;
            awardedAchievement = true;
        }

        if (nocrashBackflipTimer.HasValue && nocrashBackflipTimer.Value >= nocrashTimerSuccess) {
            // Totals add up, while the consecutive best is kept as a maximum.
            totalBackflips += pendingBackflips;
            if (pendingConsecutiveBackflips > maxConsecutiveBackflips) {
                maxConsecutiveBackflips = pendingConsecutiveBackflips;
            }

            pendingBackflips = 0;
            consecutiveBackflips = 0;
            pendingConsecutiveBackflips = 0;
            nocrashBackflipTimer = null;
            awardedAchievement = true;
        }

        if (nocrashFrontflipTimer.HasValue && nocrashFrontflipTimer.Value >= nocrashTimerSuccess) {
            totalFrontflips += pendingFrontflips;
            if (pendingConsecutiveFrontflips > maxConsecutiveFrontflips) {
                maxConsecutiveFrontflips = pendingConsecutiveFrontflips;
            }

            pendingFrontflips = 0;
            consecutiveFrontflips = 0;
            pendingConsecutiveFrontflips = 0;
            nocrashFrontflipTimer = null;
            awardedAchievement = true;
        }

        if (awardedAchievement) {
            GameAchievements.DidStunts(totalBackflips, maxConsecutiveBackflips, totalFrontflips, maxConsecutiveFrontflips, m_maxStoppie, m_maxWheely);
        }
    }

    /// <summary>
    /// A null timer is left alone, a timer at exactly zero waits until the bike is not airborne,
    /// and a positive timer keeps counting either way. Example: a flip ends in the air at 0,
    /// landing moves it to dt, and about 2 s later the stunt is committed.
    /// </summary>
    void IncrementTimerIfNeeded(float dt, ref float? timer, bool bikeIsAirborne) {
        if (timer.HasValue) {
            if (timer.Value == nocrashTimerStart && !bikeIsAirborne) {
                timer += dt;
            } else if (timer.Value > nocrashTimerStart) {
                timer += dt;
            }
        }
    }

    /// <summary>
    /// Forces every non-null timer to nocrashTimerSuccess and commits at once with dt 0, so stunts
    /// still waiting at the finish count.
    /// </summary>
    void AwardPendingAchievementOnFinish() {
        // Acknowledge any pending backflip, frontflip, stoppie, or wheely as done without crashing
        // Do this so that achievement listeners are updated in time for the stunt offer on the result screen
        if (nocrashBackflipTimer.HasValue && nocrashBackflipTimer.Value >= nocrashTimerStart) {
            nocrashBackflipTimer = nocrashTimerSuccess;
        }

        if (nocrashFrontflipTimer.HasValue && nocrashFrontflipTimer.Value >= nocrashTimerStart) {
            nocrashFrontflipTimer = nocrashTimerSuccess;
        }

        if (nocrashStoppieTimer.HasValue && nocrashStoppieTimer.Value >= nocrashTimerStart) {
            nocrashStoppieTimer = nocrashTimerSuccess;
        }

        if (nocrashWheelyTimer.HasValue && nocrashWheelyTimer.Value >= nocrashTimerStart) {
            nocrashWheelyTimer = nocrashTimerSuccess;
        }

        PendingChangeTimers(0, false);
    }

    /// <summary>
    /// The exit check runs before the clock advances. It leaves the level 3 s after the replay's
    /// opponentFinishTime, only once, and skips the exit call while a scene is loading.
    /// </summary>
    void TickWithReplay(float dt)
    {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        TrackMesh track = gameSystem.track;
        ReplayBike bike = (ReplayBike)gameSystem.bikeCamera.bikeToFollow;
        Replay replay = bike.replay;
        float x = replay.riderPos.x;

        TickCountdown(dt);

        // Started the race yet?
        if (raceClock > 0) {
            startGate.Open();
        }

        // If the replay has finished, exit to menu
        if (isLevelFinished == false && raceClock > replay.opponentFinishTime + 3.0f) {
            isLevelFinished = true;

            if (SceneLoader.isLoading == false) {
                RaceResults.ExitToMenu();
            }
            return;
        }

        if (isRaceClockRunning) {
            raceClock += dt;
        }

        // Detect if this bike has progressed to the next lap
        int newLastLap = track.GetLapNumberFromPosition(x);
        if (isRaceClockRunning && lastLapState < newLastLap) {
            gameSystem.hud.ShowLap(newLastLap, gameSystem.currentTrackDescriptor.laps);
            lastLapState = newLastLap;
        }
    }

    #region Stunt Tracker
    /// <summary>
    /// A stoppie is the front wheel in the air under 0.2 s with the rear over 0.2 s. The timer
    /// resets only when the rear wheel touches, so other frames keep it, and the HUD shows it after
    /// 1 s.
    /// </summary>
    void CheckStoppie(PlayerBike bike, float dt) {
        if (!isRaceClockRunning) {
            return;
        }
        if (bike.frontWheel.inAirForTime < 0.2 && bike.rearWheel.inAirForTime > 0.2) {
            this.stoppieTimer += dt;
            if (this.stoppieTimer > 1) {
                MonoSingleton<GameSystem>.instance.hud.ShowStoppie(this.stoppieTimer);
            }
        } else if (bike.isRearWheelInContact) {
            this.stoppieTimer = 0;
        }

        this.OnMaxStoppieChanged(this.stoppieTimer);
    }

    /// <summary>
    /// Mirrors CheckStoppie with the wheels swapped and no HUD call.
    /// </summary>
    void CheckWheely(PlayerBike bike, float dt) {
        if (!isRaceClockRunning) {
            return;
        }
        if (bike.rearWheel.inAirForTime < 0.2 && bike.frontWheel.inAirForTime > 0.2) {
            this.wheelyTimer += dt;
        } else if (bike.isFrontWheelInContact) {
            this.wheelyTimer = 0;
        }

        this.OnMaxWheelyChanged(this.wheelyTimer);
    }

    /// <summary>
    /// Returns the sector index: below π/2 gives 0, below π gives 1, below 3π/2 gives 2, and
    /// otherwise 3.
    /// </summary>
    int FindFlipCheckpoint(float angle) {
        for (int i = 0; i < flipCheckpointsSize-1; i++) {
            if (angle < flipCheckpoints[i]) {
                return i;
            }
        }
        return flipCheckpointsSize-1;
    }

    /// <summary>
    /// Counts a backflip when the angle steps one sector at a time through 0, 1 and 2 into 3. A
    /// single step back moves the checkpoint back, and a wrap from 0 to 3 restarts it at -1.
    /// </summary>
    void CheckBackFlip(float dt, float angle) {
        int angleCheckpoint = FindFlipCheckpoint(angle);

        if (Mathf.Abs(angleCheckpoint - backflipCheckpoint) == 1) {
            if (angleCheckpoint == flipCheckpointsSize-1) {
                backflipCheckpoint = -1;
                pendingBackflips++;

                // A positive timer means the bike has touched ground since the last flip, so the
                // consecutive run restarts.
                if (nocrashBackflipTimer.HasValue && nocrashBackflipTimer.Value > 0) {
                    consecutiveBackflips = 0;
                }

                consecutiveBackflips++;

                if (this.consecutiveBackflips > this.pendingConsecutiveBackflips)
                    this.pendingConsecutiveBackflips = this.consecutiveBackflips;

                nocrashBackflipTimer = 0;                   //Initialize backflip stopping timer

            } else {
                backflipCheckpoint = angleCheckpoint;
            }
        } else if (angleCheckpoint == flipCheckpointsSize-1 && backflipCheckpoint == 0) {
            this.backflipCheckpoint = -1;
        }
    }

    /// <summary>
    /// Same as CheckBackFlip in the opposite direction: sectors 3, 2 and 1 then 0, starting from
    /// flipCheckpointsSize, with a wrap from 3 to 0 restarting it.
    /// </summary>
    void CheckFrontFlip(float dt, float angle) {
        int angleCheckpoint = FindFlipCheckpoint(angle);

        if (Mathf.Abs(angleCheckpoint - frontflipCheckpoint) == 1) {
            if (angleCheckpoint == 0) {
                frontflipCheckpoint = flipCheckpointsSize;
                pendingFrontflips++;

                if (nocrashFrontflipTimer.HasValue && nocrashFrontflipTimer.Value > 0) {
                    consecutiveFrontflips = 0;
                }

                consecutiveFrontflips++;

                if (consecutiveFrontflips > pendingConsecutiveFrontflips)
                    pendingConsecutiveFrontflips = consecutiveFrontflips;

                nocrashFrontflipTimer = 0;                  //Initialize frontflip stopping timer
                
            } else {
                frontflipCheckpoint = angleCheckpoint;
            }
        } else if (angleCheckpoint == 0 && frontflipCheckpoint == flipCheckpointsSize-1) {
            frontflipCheckpoint = flipCheckpointsSize;
        }
    }

    /// <summary>
    /// While a new best is still growing, the nocrash timer is reset to 0 each tick, so the 2 s
    /// wait counts from when it stopped growing.
    /// </summary>
    void OnMaxWheelyChanged(float value) {
        if (value > this.pendingWheelyDuration && value > this.m_maxWheely) {
            this.pendingWheelyDuration = value;
            this.nocrashWheelyTimer = 0;
        }
    }

    void OnMaxStoppieChanged(float value) {
        if (value > this.pendingStoppieDuration && value > this.m_maxStoppie) {
            this.pendingStoppieDuration = value;
            this.nocrashStoppieTimer = 0;
        }
    }
    #endregion Stunt Tracker
}
