/*
 * Drives a menu screen that shows five leaderboards (world, division, national, regional, friend)
 * for one track or for a combined jam board, either from the menus or after a race. Init clones a
 * single panel template into five panels and picks their type. It also places the visible filter
 * toggles and opens the last used board. ShowLeaderboard asks the network leaderboard manager for
 * a cached board, fills the panel at once with whatever is cached, and keeps the pending request
 * in leaderboardUpdater. LateUpdate polls that request, along with the login flow and downloaders,
 * every frame; their callbacks refill panels and clear leaderboardUpdater. Playing or watching an
 * entry turns the clicked button's arguments into a profile and starts a replay download, first
 * downloading a jam track that has no file.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Drasania.Net;
using LeaderboardItem = Drasania.Net.Leaderboard.LeaderboardItem;
using LocalScores = Drasania.Net.LocalScores;
using AuthenticatedClient = Drasania.Net.AuthenticatedClient;
using Cached = Drasania.Net.Cached<Drasania.Net.Leaderboard>;

/// <summary>
/// Fields marked RestoreFromStash are read back by StashRestore to rebuild the screen with the same
/// board and play settings.
/// </summary>
public class TrackLeaderboard : Menu
{
    /// <summary>
    /// Indices into leaderboards, updatedLeaderboards and leftToggleButtons; all three arrays are
    /// built in this order, so the values must stay 0 to 4 in this sequence.
    /// </summary>
    public static class LeaderboardIndex
    {
        public const int World    = 0;
        public const int Division = 1;
        public const int National = 2;
        public const int Regional = 3;
        public const int Friend   = 4;
    }
    
    /// <summary>
    /// Static, so the choice outlives this screen instance; it is written only in StartTrack, so a
    /// new screen reopens with the filter used for the last race started from a leaderboard.
    /// </summary>
    private static Boolean lastUsedRocketFilter = false;
    /// <summary>
    /// Static, so the next screen can reopen the same board; set on every ShowLeaderboard, and -1
    /// means nothing chosen yet, which GetLastUsedLeaderboard maps to a default board.
    /// </summary>
    private static Int32 lastUsedLeaderboardIndexFilter = -1;
    
    [SerializeField] private UILabel                 trackLabel                 = null;
    [SerializeField] private UILabel                 filterLabel                = null;
    /// <summary>
    /// Cloned five times in Init, then destroyed and set to null, so the cloning block can run only
    /// once per instance.
    /// </summary>
    [SerializeField] private LeaderboardPanel        leaderboardPanelTemplate   = null;
    [SerializeField] private GameObject              connectPanel               = null;
    [SerializeField] private BackgroundActivityIndicator activityIndicator          = null;
    [SerializeField] private GameObject              tabs                       = null;
    [SerializeField] private UIToggle                worldToggle                = null;
    [SerializeField] private UIToggle                divisionToggle             = null;
    [SerializeField] private UIToggle                nationalToggle             = null;
    [SerializeField] private UIToggle                regionalToggle             = null;
    [SerializeField] private UIToggle                friendsToggle              = null;
    [SerializeField] private UIToggle                rocketToggle               = null;
    [SerializeField] private MenuButton              exitToMenuButton           = null;
    [SerializeField] private MenuButton              restartButton              = null;
    [SerializeField] private MenuButton              refreshButton              = null;
    [SerializeField] private MenuButton              continueButton             = null;
    [SerializeField] private UILabel                 lblDivisionNumber          = null;
    
    /// <summary>
    /// Mirrors connectPanel.activeSelf, copied in Init; ShowConnectPanel flips it at once, even
    /// when an animated hide deactivates the object only later.
    /// </summary>
    private Boolean                                  isShowingConnectPanel      = false;
    /// <summary>
    /// Mirrors tabs.activeSelf in the same way that isShowingConnectPanel mirrors the connect
    /// panel.
    /// </summary>
    private Boolean                                  isShowingTabs              = false;
    // 0 - World, 1 - Division, 2 - National, 3 - Regional, 4 - Friends
    private Int32                                    currentLeaderboardIndex    = -1;
    /// <summary>
    /// Five panels indexed by LeaderboardIndex; only the panel at currentLeaderboardIndex is
    /// active.
    /// </summary>
    private LeaderboardPanel[]                       leaderboards               = null;
    /// <summary>
    /// True once a first page has arrived for that index; false makes the next ShowLeaderboard for
    /// that index fetch again.
    /// </summary>
    private Boolean[]                                updatedLeaderboards        = null;
    /// <summary>
    /// Alias of leaderboards[LeaderboardIndex.Friend], used by the friend-specific callbacks.
    /// </summary>
    private LeaderboardPanel                         friendLeaderboardPanel     = null;
    
    /// <summary>
    /// Null means a combined board set up by InitCombined; StashRestore branches on this.
    /// </summary>
    [RestoreFromStash] private TrackDescriptor       track                      = null;
    [RestoreFromStash] private BoardId               boardId                    = null;
    [RestoreFromStash] private String                boardName                  = null;
    /// <summary>
    /// Non-null only while a jam track download runs; LateUpdate polls it, and cancelling the
    /// download popup sets it to null, which stops the polling.
    /// </summary>
    private TrackDownloader                          trackDownloader            = null;
    private ReplayDownloader                         replayDownloader           = new ReplayDownloader();
    /// <summary>
    /// The single request being polled for the current board; while it is non-null, load-more
    /// requests are ignored, and ShowLeaderboard drops it by setting it to null.
    /// </summary>
    private Pollable                                 leaderboardUpdater         = null;
    // Request pollables
    private TurboNetLoginFlow                        login                      = null;
    /// <summary>
    /// Seconds to hold off polling leaderboardUpdater; OnClickRetryConnection sets it to 1 and
    /// LateUpdate counts it down to 0.
    /// </summary>
    private Single                                   delayLeaderboardUpdate     = 0;
    /// <summary>
    /// Set in Start; toggle handlers and OnToggleRockets do not fetch until it is true, so toggle
    /// values set during Init do not start requests.
    /// </summary>
    private Boolean                                  started                    = false;
    
    /// <summary>
    /// Selects boardId.rocketId instead of boardId in GetSelectedBoardId.
    /// </summary>
    [RestoreFromStash] private Boolean               useRockets                 = false;
    [RestoreFromStash] private Boolean               isJam                      = false;
    [RestoreFromStash] private Boolean               enablePlay                 = false;
    /// <summary>
    /// Jam event used for the menu background in OnEnter and passed into game settings when playing
    /// or watching.
    /// </summary>
    [RestoreFromStash] private CachedJamEvent        cachedEvent                = null;
    
    // Race results members
    Boolean isRaceResults;
    /// <summary>
    /// divisionNumber and divisionName are set only when isJam is true and a user exists; they feed
    /// the division board id and the filter label.
    /// </summary>
    Int32   divisionNumber;
    String  divisionName;
    /// <summary>
    /// Base font size read in Awake, so each Init can shrink the label relative to it rather than
    /// to an already reduced size.
    /// </summary>
    Int32   lblDivisionNumberFontSize;
    
    /// <summary>
    /// Built in Init in LeaderboardIndex order, so an index selects the matching toggle.
    /// </summary>
    UIToggle[] leftToggleButtons = null;
    
    AuthenticatedClient deleteClient = null;

#region Initialization
    /// <summary>
    /// When the screen runs outside the game scene before Startup has run, it initializes itself
    /// with the first track of the current division.
    /// </summary>
    void Awake()
    {
        if (Application.loadedLevelName != Scenes.gameScene && Startup.started == false)
        {
            TrackDescriptor track = Divisions.instance.currentDivision.tracks[0];
            Init(track, false, enablePlay: true, cachedEvent: null);
        }
        
        lblDivisionNumberFontSize = lblDivisionNumber.fontSize;
    }

    /// <summary>
    /// Rebuilds the screen from the stashed fields; a null track means a combined board, and race
    /// results are forced off, so the race-result buttons stay hidden after a restore.
    /// </summary>
    public override void StashRestore()
    {
        if (this.track == null)
        {
            InitCombined(boardId, boardName);
        }
        else
        {
            Boolean isRaceResults = false;
            Init(track, isRaceResults, enablePlay, cachedEvent);
        }
    }
    
    /// <summary>
    /// Clearing track is what makes Init pick the JamCombined panel type and makes StashRestore
    /// take the combined path again.
    /// </summary>
    public void InitCombined(BoardId boardId, String boardName, Boolean isJam = true)
    {
        this.track = null;
        this.boardId = boardId;
        this.boardName = boardName;
        Init(isJam: isJam, isRaceResults: false, enablePlay: true, cachedEvent: null);
    }

    /// <summary>
    /// Board id, board name and the jam flag all come from the track.
    /// </summary>
    public void Init(TrackDescriptor track, Boolean isRaceResults, Boolean enablePlay = true, CachedJamEvent cachedEvent = null)
    {
        this.track = track;
        boardId = track.boardId;
        boardName = track.name;
        Init(isJam: track.isJamTrack, isRaceResults: isRaceResults, enablePlay: enablePlay, cachedEvent: cachedEvent);
    }
    
    /// <summary>
    /// Shared setup: it stores the settings, builds the five panels, sets the division label, shows
    /// login or tabs, and finally opens a board unless this is race results.
    /// </summary>
    private void Init(Boolean isJam, Boolean isRaceResults, Boolean enablePlay = true, CachedJamEvent cachedEvent = null)
    {
        this.isJam      = isJam;
        this.enablePlay = enablePlay;
        this.cachedEvent = cachedEvent;
        this.isRaceResults = isRaceResults;
        // Initialize track infomation.
        trackLabel.text = boardName;
        
        // The exit, restart and continue buttons exist only in race-results mode.
        exitToMenuButton.gameObject.SetActive(isRaceResults);
        restartButton.gameObject.SetActive(isRaceResults);
        continueButton.gameObject.SetActive(isRaceResults);

        // Read before currentLeaderboardIndex is reset; the reset to -1 keeps ShowLeaderboard's
        // same-index check from skipping the first open.
        Int32 lastUsedLeaderboardIndex = GetLastUsedLeaderboard();
        currentLeaderboardIndex = -1;

        activityIndicator.gameObject.SetActive(false);
        
        // Init leaderboards and activate last used leaderboard.
        {
            // Five clones of the template, one per LeaderboardIndex value, named after their
            // board.
            leaderboards = new LeaderboardPanel[5];
            leaderboards[0] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
            leaderboards[1] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
            leaderboards[2] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
            leaderboards[3] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
            leaderboards[4] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
            leaderboards[0].name = "World";
            leaderboards[1].name = "Division";
            leaderboards[2].name = "National";
            leaderboards[3].name = "Regional";
            leaderboards[4].name = "Friend";
            for (Int32 i = 0; i < leaderboards.Length; i++)
            {
                leaderboards[i].Init();
            }
            friendLeaderboardPanel = leaderboards[LeaderboardIndex.Friend];
            
            updatedLeaderboards = new Boolean[leaderboards.Length];

            // Determine leaderboard type to initialize leaderboards.
            LeaderboardPanel.Type type;
            // The type is chosen from two facts. A jam board with a track gives Jam, and a jam
            // board without a track (combined) gives JamCombined. Anything else gives Career.
            if (isJam)
            {
                if (track == null)
                {
                    type = LeaderboardPanel.Type.JamCombined;
                }
                else
                {
                    type = LeaderboardPanel.Type.Jam;
                }
            }
            else
            {
                type = LeaderboardPanel.Type.Career;
            }
            
            // Assign type to each leaderboard and show the leaderboard.
            for (Int32 i = 0; i < leaderboards.Length; i++)
            {
                leaderboards[i].type = type;
                leaderboards[i].enablePlay = enablePlay;
                // Clones are reparented under the template's parent so they take its place in the
                // layout; only the last used panel starts visible, without animation.
                GameObjectTools.AddChild(leaderboardPanelTemplate.transform.parent, leaderboards[i].transform);
                leaderboards[i].SetLeaderboardActive(i == lastUsedLeaderboardIndex, instant: true);
            }
            
            // Destroy the template since it's been cloned.
            DestroyImmediate(leaderboardPanelTemplate.gameObject);
            // Cleared after the template object is destroyed, so nothing later refers to it.
            leaderboardPanelTemplate = null;
            
            // Must follow LeaderboardIndex order; PositionLeftToggleButtons and OpenLeaderboard
            // index into it.
            leftToggleButtons = new UIToggle[] { worldToggle, divisionToggle, nationalToggle, regionalToggle, friendsToggle };
            PositionLeftToggleButtons();
        }
        
        // Division data is read only for jam boards with a user; otherwise the division fields
        // keep their earlier values.
        if (isJam && TurboNet.instance.user != null)
        {
            JamDivision division = TurboNet.instance.jamManager.jamDivision;
            divisionNumber  = division.division;
            divisionName    = division.name;
            lblDivisionNumber.text     = String.Format("{0}", division.division);
            // One-digit divisions keep the base size, and larger numbers drop by 10. For example,
            // with a base of 60, division 7 shows at 60 and division 12 at 50.
            lblDivisionNumber.fontSize = division.division < 10 ? lblDivisionNumberFontSize : lblDivisionNumberFontSize - 10;
        }

        // Syncs the flags with the scene, so the early-return checks in ShowConnectPanel and
        // ShowTabs compare against the real state.
        isShowingConnectPanel = connectPanel.activeSelf;
        isShowingTabs = tabs.activeSelf;

        // Jam boards hide the rocket filter and never show the connect panel; career boards show
        // it when authentication is not intact.
        if (isJam)
        {
            rocketToggle.gameObject.SetActive(false);
            ShowLogin(showLogin: false, animate: false);
        }
        else
        {
            ShowLogin(showLogin: !TurboNet.instance.IsAuthenticationIntact(), animate: false);
        }
        
        // In race-results mode no board is opened here; OpenLeaderboard or OpenPreviousLeaderboard
        // does that.
        if (!isRaceResults)
        {
            OpenLeaderboard(lastUsedLeaderboardIndex, useRockets);
        }
    }

    /// <summary>
    /// Division is shown only for jam boards, and national and regional only when the profile has a
    /// nation or region; world and friends are left as they are. Visible toggles are then stacked
    /// from y 0 downward, 105 units apart. For example, with division, national and regional
    /// hidden, world sits at 0 and friends at -105.
    /// </summary>
    private void PositionLeftToggleButtons()
    {
        PublicProfile me       = PublicProfile.GetMe();
        Nation        nation   = me.nation;
        Region        region   = me.region;
        
        // Show or hide toggles based on eligibility.
        divisionToggle.gameObject.SetActive(isJam);
        nationalToggle.gameObject.SetActive(nation != null);
        regionalToggle.gameObject.SetActive(region != null);
        
        Int32 y = 0;
        for (Int32 i = 0; i < leftToggleButtons.Length; i++)
        {
            // Skip hidden toggles.
            if (!leftToggleButtons[i].gameObject.activeSelf)
            {
                continue;
            }
            
            leftToggleButtons[i].transform.localPosition = new Vector3(0, y, 0);
            y -= 105;
        }
    }
#endregion

#region Leaderboard Opening
    /// <summary>
    /// Reopens the board chosen by GetLastUsedLeaderboard; a null rocket flag means the remembered
    /// filter.
    /// </summary>
    public void OpenPreviousLeaderboard(Boolean? useRockets = null)
    {
        Int32 lastUsedLeaderboardIndex = GetLastUsedLeaderboard();
        OpenLeaderboard(lastUsedLeaderboardIndex, useRockets);
    }
    
    /// <summary>
    /// A null useRockets falls back to lastUsedRocketFilter. A changed filter marks every panel
    /// stale and refreshes the requested index; otherwise the index is just shown. For example,
    /// with useRockets false, OpenLeaderboard(2, true) sets index 2, clears all updated flags, and
    /// RefreshLeaderboard resets the index to -1 and fetches board 2.
    /// </summary>
    public void OpenLeaderboard(Int32 index, Boolean? useRockets = null)
    {
        // Determine rocket setting.
        Boolean rocketFilter = (useRockets == null ? lastUsedRocketFilter : useRockets.GetValueOrDefault());
        
        // If the rocket filter has changed, refresh the filtered leaderboards.
        if (this.useRockets != rocketFilter)
        {
            this.useRockets = rocketFilter;
            this.currentLeaderboardIndex = index;
            RequireRefreshOnAllLeaderboards();
            RefreshLeaderboard();
        }
        else
        {
            // Show the requested leaderboard only if there isn't a pending
            // refresh operation. With rockets enabled, connect and opening
            // leaderboard n-1, the leaderboard will otherwise be opened
            // twice.
            ShowLeaderboard(index);
        }
        
        // Select the matching left toggle button.
        leftToggleButtons[index].value = true;
        
        // Animate the rocket filter toggle.
        rocketToggle.value = rocketFilter;
    }
#endregion
    
#region Connect and Authentication
    /// <summary>
    /// Tabs and the connect panel are kept mutually exclusive: showing one hides the other.
    /// </summary>
    public void ShowLogin(Boolean showLogin, Boolean animate = true)
    {
        ShowTabs(!showLogin, animate);
        ShowConnectPanel(showLogin, animate);
    }
    
    /// <summary>
    /// An unauthenticated user always gets Friend. An authenticated user with no earlier choice
    /// gets World on jam boards and Friend otherwise. A remembered board that is not available
    /// falls back: Division on a career board goes to Friend, and National without a nation or
    /// Regional without a region goes to World. For example, remembered 2 with no nation gives 0.
    /// </summary>
    public Int32 GetLastUsedLeaderboard()
    {
        Int32 lastUsedLeaderboardIndex = TrackLeaderboard.lastUsedLeaderboardIndexFilter;
        if (TurboNet.instance.IsAuthenticated())
        {
            if (lastUsedLeaderboardIndex < 0)
            {
                return (isJam ? LeaderboardIndex.World : LeaderboardIndex.Friend);
            }
            
            PublicProfile me       = PublicProfile.GetMe();
            Nation        nation   = me.nation;
            Region        region   = me.region;
            
            if (lastUsedLeaderboardIndex == LeaderboardIndex.Division && !this.isJam)
            {
                return LeaderboardIndex.Friend;
            }
            else if (lastUsedLeaderboardIndex == LeaderboardIndex.National && nation == null)
            {
                return LeaderboardIndex.World;
            }
            else if (lastUsedLeaderboardIndex == LeaderboardIndex.Regional && region == null)
            {
                return LeaderboardIndex.World;
            }
            
            return lastUsedLeaderboardIndex;
        }
        
        return LeaderboardIndex.Friend;
    }
#endregion

#region Event Handlers
    /// <summary>
    /// Runs after Init when the screen was set up earlier in the frame; from here on, toggle
    /// changes fetch boards.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        started = true;
    }

    /// <summary>
    /// Every entry marks all panels stale, so the next ShowLeaderboard for any index fetches again;
    /// the board already current is not refetched here.
    /// </summary>
    public override void OnEnter()
    {
        RequireRefreshOnAllLeaderboards();
        
        if (cachedEvent != null)
        {
            JamEventManager  jamManager   = TurboNet.instance.jamEventManager;
            Texture bg        = jamManager.GetTexture(cachedEvent.Get(), "jam_background");
            MenuSystem.instance.ChangeBackground(bg);
        }
    }
    
    private void RequireRefreshOnAllLeaderboards()
    {
        for (Int32 i = 0; i < updatedLeaderboards.Length; i++)
        {
            updatedLeaderboards[i] = false;
        }
    }

    private void OnClickRefresh()
    {
        RefreshLeaderboard();
    }
    
    /// <summary>
    /// Hides the connect panel and the friend panel while the login flow runs; LateUpdate polls
    /// that flow. The context string prefers race_results, then jam_leaderboard, then time_attack.
    /// OnConnectFailure is passed for both failure callbacks.
    /// </summary>
    private void OnClickConnect()
    {
        ShowConnectPanel(show: false, animate: true);
        friendLeaderboardPanel.SetLeaderboardActive(false);
        String logInParams = (isRaceResults ? "race_results" : (isJam ? "jam_leaderboard" : "time_attack"));
        
        login = new TurboNetLoginFlow(gameObject, logInParams, OnConnectSuccess, OnConnectFailure, OnConnectFailure);
        login.Start();
    }
    
    /// <summary>
    /// Toggles are placed again so they follow the profile after sign-in, then the current board is
    /// refetched.
    /// </summary>
    private void OnConnectSuccess()
    {
        login = null;
        PositionLeftToggleButtons();
        ShowTabs(show: true, animate: true);
        RefreshLeaderboard();
    }

    /// <summary>
    /// Restores the connect panel and the friend panel that OnClickConnect hid.
    /// </summary>
    private void OnConnectFailure()
    {
        login = null;
        ShowConnectPanel(show: true, animate: true);
        friendLeaderboardPanel.SetLeaderboardActive(true);
    }
    
    /// <summary>
    /// The refresh button is hidden while the indicator shows, so no new refresh can start during a
    /// load.
    /// </summary>
    private void ShowActivityIndicator(Boolean show)
    {
        refreshButton.gameObject.SetActive(!show);
        activityIndicator.Show(show);
    }

    /// <summary>
    /// Does nothing when the state is unchanged. An animated hide deactivates the panel only when
    /// the PopOut animation ends, through the delegate, while the flag changes at once.
    /// </summary>
    private void ShowConnectPanel(Boolean show, Boolean animate = true)
    {
        if (show == isShowingConnectPanel)
        {
            return;
        }
        
        isShowingConnectPanel = show;
        
        if (show)
        {
            connectPanel.SetActive(true);
            if (animate)
            {
                MenuAnimation.PlayAnimations(connectPanel, MenuAnimation.Direction.PushIn);
            }
        }
        else if (animate)
        {
            MenuAnimation.PlayAnimations(connectPanel, MenuAnimation.Direction.PopOut, 0, new EventDelegate(() => connectPanel.SetActive(false)));
        }
        else
        {
            connectPanel.SetActive(false);
        }
    }
    
    /// <summary>
    /// Same pattern as ShowConnectPanel, applied to the tab strip.
    /// </summary>
    void ShowTabs(Boolean show, Boolean animate = true)
    {
        if (show == isShowingTabs)
        {
            return;
        }
        
        isShowingTabs = show;
        
        if (show)
        {
            tabs.SetActive(true);
            if (animate)
            {
                MenuAnimation.PlayAnimations(tabs, MenuAnimation.Direction.PushIn);
            }
        }
        else if (animate)
        {
            MenuAnimation.PlayAnimations(tabs, MenuAnimation.Direction.PopOut, 0, new EventDelegate(() => tabs.SetActive(false)));
        }
        else
        {
            tabs.SetActive(false);
        }
    }
    
    /// <summary>
    /// The own local score is looked up by the returned board's id, and the friend panel is rebuilt
    /// from the remote board plus missing entries, then marked updated.
    /// </summary>
    private void FetchFriendLeaderboardSuccess(Leaderboard board)
    {
        ShowActivityIndicator(show: false);
        leaderboardUpdater = null;
        
        LocalScores.Score ownScore = TurboNet.instance.GetLocalScores() != null ? TurboNet.instance.GetLocalScores().FindScore(board.boardId) : null;
        
        updatedLeaderboards[LeaderboardIndex.Friend] = true;
        friendLeaderboardPanel.Clear()
            .InsertRemoteBoard(board)
            .InsertMissingSelf(ownScore)
            .InsertMissingFacebookFriends()
            .InsertTestData(friends: 20, others: 20)
            .ShowFriendFinder(show: true)
            .ApplyChanges(instant: true);
        friendLeaderboardPanel.RestrictWithinBounds(false);
    }
    
    /// <summary>
    /// LoginAgain refetches the current board and shows the login panel; Retry shows the retry
    /// control on the friend panel; other actions only hide the indicator.
    /// </summary>
    private void FetchFriendLeaderboardFailed(ResponseStatus status)
    {
        ShowActivityIndicator(show: false);
        leaderboardUpdater = null;
        
        switch (TurboNet.instance.HandleFailure(status))
        {
            case FailureAction.LoginAgain:
                RefreshLeaderboard();
                ShowLogin(showLogin: true, animate: true);
                break;
                
            case FailureAction.Retry:
                friendLeaderboardPanel.ShowRetry(show: true);
                break;
        }
    }
    
    
    /// <summary>
    /// Uses currentLeaderboardIndex at callback time, so the page fills whichever server board is
    /// current; the panel is cleared and replaced, and it is marked updated.
    /// </summary>
    private void GetFirstWorldLeaderboardPageSuccess(Leaderboard board)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(show: false);
        
        LeaderboardPanel panel = leaderboards[currentLeaderboardIndex];
        updatedLeaderboards[currentLeaderboardIndex] = true;
        panel.Clear()
            .InsertRemoteBoard(board)
            .ShowMessageIfEmpty(show: true)
            .ApplyChanges(instant: true);
        panel.RestrictWithinBounds(false);
    }
    
    /// <summary>
    /// Appends the page without clearing the panel and with animation; the updated flag was already
    /// set by the first page.
    /// </summary>
    private void GetNextWorldLeaderboardPageSuccess(Leaderboard board)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(show: false);
        
        LeaderboardPanel panel = leaderboards[currentLeaderboardIndex];
        panel.InsertRemoteBoard(board)
            .ApplyChanges(instant: false);
        panel.RestrictWithinBounds(false);
    }
    
    /// <summary>
    /// LoginAgain moves to the friend board and shows login. Retry shows the retry control, which
    /// blocks load-more until OnClickRetryConnection hides it.
    /// </summary>
    private void GetWorldLeaderboardPageFailed(ResponseStatus status)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(show: false);
        
        LeaderboardPanel panel = leaderboards[currentLeaderboardIndex];
        switch (TurboNet.instance.HandleFailure(status))
        {
            case FailureAction.LoginAgain:
                ShowLeaderboard(LeaderboardIndex.Friend);
                ShowLogin(showLogin: true, animate: true);
                break;
            
            case FailureAction.Retry:
                panel.ShowRetry(true);
                break;
        }
    }

    /// <summary>
    /// Jam play needs premium, either from the current jam round or from the debug setting;
    /// otherwise a teaser popup is pushed and nothing starts.
    /// </summary>
    void TryJam(MenuButton.ClickEvent e, GameSystemSettings settings)
    {
        TurboNet turboNet = TurboNet.instance;
        JamRound jamRound = turboNet.jamManager.jamRound;
        bool premiumEnabled = (jamRound != null && jamRound.hasPremium) || DebugSettings.instance.premiumEnabled;
        if (premiumEnabled)
        {
            StartTrack(e, settings);
        }
        else
        {
            MonoSingleton<PopupSystem>.instance.Push("PremiumJamNagTeaser");
        }
    }

    /// <summary>
    /// Playing and watching build the same settings except isWatchingReplay; jam boards pass
    /// through the premium check.
    /// </summary>
    private void OnClickPlay(MenuButton.ClickEvent e)
    {
        GameSystemSettings settings = new GameSystemSettings();
        settings.isWatchingReplay = false;
        settings.evnt = (cachedEvent == null ? null : cachedEvent.Get());
        
        if (isJam)
        {
            TryJam(e, settings);
        }
        else
        {
            StartTrack(e, settings);
        }
    }
    
    private void OnClickWatch(MenuButton.ClickEvent e)
    {
        GameSystemSettings settings = new GameSystemSettings();
        settings.isWatchingReplay = true;
        settings.evnt = (cachedEvent == null ? null : cachedEvent.Get());
        
        if (isJam)
        {
            TryJam(e, settings);
        }
        else
        {
            StartTrack(e, settings);
        }
    }
    
    private void OnClickDeleteHighscore(MenuButton.ClickEvent e)
    {
    }
    
    /// <summary>
    /// The button arguments are positional. Index 0 holds the user id, 2 the name, 3 the item type
    /// name for Enum.Parse, and 4 a hasScore flag. Index 5 holds the score, 6 the Facebook id, 7
    /// the Twitter id, 8 the handle and 9 the friend flag. Index 1 is not read. For example, when
    /// argument 4 is "False", score stays null and argument 5 is never parsed. Malformed values
    /// make the Parse calls throw.
    /// </summary>
    private void StartTrack(MenuButton.ClickEvent e, GameSystemSettings settings)
    {
        String userId     = e.arguments[0];
        String name       = e.arguments[2];
        LeaderboardItem.ItemType type = (LeaderboardItem.ItemType)Enum.Parse(typeof(LeaderboardItem.ItemType), e.arguments[3]);
        Boolean hasScore  = Boolean.Parse(e.arguments[4]);
        Int64?  score     = hasScore ? (Int64?)Int64.Parse(e.arguments[5]) : null;
        String facebookId = e.arguments[6];
        String twitterId  = e.arguments[7];
        String twitterHandle  = e.arguments[8];
        Boolean isFriend = Boolean.Parse(e.arguments[9]);
        
        // An empty name falls back to a placeholder, chosen by whether the entry is the player.
        if (String.IsNullOrEmpty(name))
        {
            if (type == LeaderboardItem.ItemType.You)
            {
                name = "Yourself";
            }
            else
            {
                name = "<Missing Nickname>";
            }
        }
        
        
        Profile profile = new Profile();
        profile.userId        = userId;
        profile.name          = name;
        profile.facebookId    = facebookId;
        profile.twitterId     = twitterId;
        profile.twitterHandle = twitterHandle;
        profile.isFriend = isFriend;
        
        // The rocket filter is remembered only when a race starts from this screen.
        lastUsedRocketFilter = this.useRockets;
        settings.isPlayingOnLeaderboard  = true;
        // National and regional boards set a flag, and the board name is recorded, for the game
        // session.
        settings.isPlayingNationOrRegion = currentLeaderboardIndex == LeaderboardIndex.National || currentLeaderboardIndex == LeaderboardIndex.Regional;
        settings.leaderboardName = GetLeaderboardName(currentLeaderboardIndex);
        StartDownloadWatchOrPlay(track, profile, type, score, settings);
    }

    /// <summary>
    /// The board id is taken from the current index and rocket filter at click time. A jam track
    /// without a file is downloaded first behind a popup; success or failure pops that popup before
    /// continuing or showing an error.
    /// </summary>
    private void StartDownloadWatchOrPlay(TrackDescriptor track, Profile profile, LeaderboardItem.ItemType type, Int64? score, GameSystemSettings settings)
    {
        String boardId = GetSelectedBoardId();
        
        Debug.Log((settings.isWatchingReplay ? "Watch replay " : "Play against ") + profile.name + " [" + profile.userId + "] on " + boardId);
        
        if (track.isJamTrack && !track.jamLevel.hasTrackFile)
        {
            ActivityPopup.Show("Downloading track...", popup => {
                // Cancel downloads.
                trackDownloader = null;
            });
            trackDownloader = new TrackDownloader();
            trackDownloader.DownloadTrack(track, () => {
                // Success, download track.
                MonoSingleton<PopupSystem>.instance.Pop();
                trackDownloader = null;
                WatchOrPlay(track, boardId, profile, type, score, settings);
            }, errorMessage => {
                // Failure.
                MonoSingleton<PopupSystem>.instance.Pop();
                trackDownloader = null;
                Alert.ShowError("Couldn't download track.\nPlease check your Internet connection.", errorMessage);
            });
        }
        else
        {
            WatchOrPlay(track, boardId, profile, type, score, settings);
        }
    }
    
    private void WatchOrPlay(TrackDescriptor track, String boardId, Profile profile, LeaderboardItem.ItemType type, Int64? score, GameSystemSettings settings)
    {
        LeaderboardPanel.WatchOrPlay(replayDownloader, track, boardId, profile, type, score, settings);
    }
    
    /// <summary>
    /// Reacts only to a toggle turning on, so the toggle turning off in the same group change is
    /// ignored; nothing happens before Start.
    /// </summary>
    public void OnToggleLeaderboard()
    {
        if (started && UIToggle.current.value)
        {
            if (UIToggle.current == worldToggle)
            {
                ShowLeaderboard(LeaderboardIndex.World);
            }
            else if (UIToggle.current == divisionToggle)
            {
                ShowLeaderboard(LeaderboardIndex.Division);
            }
            else if (UIToggle.current == nationalToggle)
            {
                ShowLeaderboard(LeaderboardIndex.National);
            }
            else if (UIToggle.current == regionalToggle)
            {
                ShowLeaderboard(LeaderboardIndex.Regional);
            }
            else if (UIToggle.current == friendsToggle)
            {
                ShowLeaderboard(LeaderboardIndex.Friend);
            }
            else
            {
                Debug.LogError("Toggled to unknown leaderboard.");
            }
        }
    }
#endregion

#region Leaderboards
    /// <summary>
    /// Requires currentLeaderboardIndex to be 0 to 4. It clears that index so ShowLeaderboard
    /// cannot skip it as already current, then marks the panel stale to force a fetch. Scrolling to
    /// the top runs before and after the show.
    /// </summary>
    private void RefreshLeaderboard()
    {
        Int32 index = currentLeaderboardIndex;
        currentLeaderboardIndex = -1;
        updatedLeaderboards[index] = false;
        leaderboards[index].ScrollToTopInstant();
        ShowLeaderboard(index);
        leaderboards[index].ScrollToTopInstant();
    }
    
    /// <summary>
    /// Returns early for the current index. Otherwise it records the index in both the field and
    /// the static filter, and drops any pending request by nulling leaderboardUpdater so it is no
    /// longer polled.
    /// </summary>
    private void ShowLeaderboard(Int32 index)
    {
        if (index == currentLeaderboardIndex)
        {
            return;
        }
        currentLeaderboardIndex = lastUsedLeaderboardIndexFilter = index;
        LeaderboardPanel panel = leaderboards[index];
        leaderboardUpdater = null;
        
        // Computed after currentLeaderboardIndex changes, so the id is scoped to the board being
        // opened.
        String selectedBoardId = GetSelectedBoardId();
        switch (index)
        {
            case LeaderboardIndex.World:
            case LeaderboardIndex.Division:
            case LeaderboardIndex.National:
            case LeaderboardIndex.Regional:
            {
                if (updatedLeaderboards[index])
                {
                    ShowActivityIndicator(show: false);
                }
                else
                {
                    LeaderboardManager manager = TurboNet.instance.leaderboardManager;
                    Cached cachedLeaderboard = manager.FetchWorldLeaderboard(selectedBoardId);
                    cachedLeaderboard.onUpdate = GetFirstWorldLeaderboardPageSuccess;
                    cachedLeaderboard.onFail   = GetWorldLeaderboardPageFailed;
                    leaderboardUpdater         = cachedLeaderboard;
                    
                    // Immediately insert whatever is in the cached leaderboard, if anything.
                    Leaderboard localWorldLeaderboard = cachedLeaderboard.Get();
                    panel.Clear()
                        .InsertRemoteBoard(localWorldLeaderboard)
                        .ShowMessageIfEmpty(localWorldLeaderboard.isFetched)
                        .ApplyChanges(instant: true);
                    
                    // The closure captures index, panel, manager and cachedLeaderboard; each
                    // next-page request replaces the captured cachedLeaderboard and becomes
                    // leaderboardUpdater.
                    panel.onLoadMoreRequest = (Leaderboard lb) => {
                        // If there's an ongoing retry procedure, or an ongoing world leaderboard update,
                        // do nothing.
                        if (panel.isShowingRetry || leaderboardUpdater != null)
                        {
                            return;
                        }
                        
                        // If the first leaderboard fetch has finished...
                        if (updatedLeaderboards[index])
                        {
                            // With the infiniteLeaderboards debug setting, the cursor is cleared
                            // and the next page is requested anyway.
                            if (DebugSettings.instance.infiniteLeaderboards)
                            {
                                lb.cursor = null;
                            }
                            
                            if (lb.cursor != null || DebugSettings.instance.infiniteLeaderboards)
                            {
                                panel.ShowRetry(false);
                                cachedLeaderboard = manager.FetchNextLeaderboard(lb);
                                cachedLeaderboard.onUpdate = GetNextWorldLeaderboardPageSuccess;
                                cachedLeaderboard.onFail   = GetWorldLeaderboardPageFailed;
                                leaderboardUpdater         = cachedLeaderboard;
                                    
                                ShowActivityIndicator(show: true);
                            }
                            else
                            {
                                // There's nothing more to load (cursor == null).
                            }
                        }
                        else
                        {
                            // Chances are, the first fetch failed, so we try again.
                            RefreshLeaderboard();
                        }
                    };
                    ShowActivityIndicator(show: true);
                }
                break;
            }
            
            // While the connect panel shows, the friend panel holds only the player's local score
            // and nothing is fetched.
            case LeaderboardIndex.Friend:
            {
                TurboNet turboNet = TurboNet.instance;
                LocalScores.Score ownScore = (turboNet.GetLocalScores() != null ? turboNet.GetLocalScores().FindScore(selectedBoardId) : null);
                if (!isShowingConnectPanel)
                {
                    if (updatedLeaderboards[index])
                    {
                        ShowActivityIndicator(show: false);
                    }
                    else
                    {
                        Cached cachedLeaderboard = turboNet.leaderboardManager.FetchFriendLeaderboard(selectedBoardId);
                        cachedLeaderboard.onUpdate = FetchFriendLeaderboardSuccess;
                        cachedLeaderboard.onFail = FetchFriendLeaderboardFailed;
                        leaderboardUpdater = cachedLeaderboard;
                        
                        // Immediately insert whatever is in the cached leaderboard, if anything.
                        Leaderboard localFriendLeaderboard = cachedLeaderboard.Get();
                        friendLeaderboardPanel.Clear()
                            .InsertRemoteBoard(localFriendLeaderboard)
                            .InsertMissingSelf(ownScore)
                            .InsertMissingFacebookFriends()
                            .InsertTestData(friends: 20, others: 20)
                            .ShowNotPlayedYet(localFriendLeaderboard.isFetched)
                            .ShowFriendFinder(show: true)
                            .ApplyChanges(instant: true);
                            
                        ShowActivityIndicator(show: true);
                    }
                }
                else
                {
                    friendLeaderboardPanel.Clear().InsertMissingSelf(ownScore).ApplyChanges(instant: true);
                }
                break;
            }
        }
        
        // Only the chosen panel stays active; the filter label is then updated for the new index.
        for (Int32 i = 0; i < leaderboards.Length; i++)
        {
            leaderboards[i].SetLeaderboardActive(active: i == index);
        }
        UpdateFilterLabel();
    }
    
    /// <summary>
    /// For an authenticated user, a server board retries through its load-more handler with the
    /// last remote page. That handler fetches the next page when the first page arrived, and
    /// refreshes otherwise. The friend board refreshes, with polling held off for 1 second. An
    /// unauthenticated user is moved to the friend board and shown login.
    /// </summary>
    private void OnClickRetryConnection()
    {
        if (TurboNet.instance.IsAuthenticated())
        {
            Int32 index = currentLeaderboardIndex;
            switch (index)
            {
                case LeaderboardIndex.World:
                case LeaderboardIndex.Division:
                case LeaderboardIndex.National:
                case LeaderboardIndex.Regional:
                {
                    LeaderboardPanel panel = leaderboards[index];
                    panel.ShowRetry(false);
                    panel.onLoadMoreRequest(panel.lastRemoteLeaderboard);
                    break;
                }
                
                default:
                {
                    RefreshLeaderboard();
                    delayLeaderboardUpdate = 1f;
                    break;
                }
            }
        }
        else
        {
            ShowLeaderboard(LeaderboardIndex.Friend);
            RefreshLeaderboard();
            ShowLogin(showLogin: true, animate: true);
        }
    }
    
    /// <summary>
    /// The board is refetched only when the popup reports a change on close.
    /// </summary>
    private void OnClickFindFriends()
    {
        PopupSystem popupSys = MonoSingleton<PopupSystem>.instance;
        FindFriend findFriends = popupSys.CreatePopup<FindFriend>("FindFriend");
        findFriends.onClickClose = hasChanged => {
            OnCloseFindFriendPopup(hasChanged);
        };
        popupSys.Push(findFriends);
    }
    
    private void OnCloseFindFriendPopup(Boolean hasChanged)
    {
        if (hasChanged)
        {
            RefreshLeaderboard();
        }
    }
#endregion

#region Navigation
    protected override void DoBack()
    {
        OnClickBack();
    }

    /// <summary>
    /// In race-results mode back does nothing; otherwise the menu pops and an ad labelled by mode
    /// is requested.
    /// </summary>
    protected override void OnClickBack()
    {
        if (!isRaceResults)
        {
            ShowActivityIndicator(show: false);
            MonoSingleton<MenuSystem>.instance.Pop();
            AdManager ad = MonoSingleton<AdManager>.instance;
            if (isJam)
            {
                ad.ShowAd("Exit Leaderboard Jam");
            }
            else
            {
                ad.ShowAd("Exit Leaderboard Career");
            }
        }
    }
#endregion

#region Bookkeeping Functions
    /// <summary>
    /// Polls every pending operation once per frame. The leaderboard poll waits for
    /// delayLeaderboardUpdate, which is clamped at 0; for example, a delay of 1 at 60 frames per
    /// second skips about 60 frames.
    /// </summary>
    void LateUpdate()
    {
        if (login != null)
        {
            login.Poll();
        }
        
        if (deleteClient != null)
        {
            deleteClient.Poll();
        }
        
        if (leaderboardUpdater != null)
        {
            delayLeaderboardUpdate = Mathf.Max(delayLeaderboardUpdate - Time.deltaTime, 0);
            if (delayLeaderboardUpdate <= 0)
            {
                leaderboardUpdater.Poll();
            }
        }
        
        if (trackDownloader != null)
        {
            trackDownloader.Poll();
        }
        
        replayDownloader.Poll();
    }
#endregion

    /// <summary>
    /// Stores the toggle value even before Start, but only refetches after Start; all panels are
    /// marked stale because every board id depends on the filter.
    /// </summary>
    public void OnToggleRockets()
    {
        if (useRockets != UIToggle.current.value)
        {
            useRockets = UIToggle.current.value;
            
            if (started)
            {
                RequireRefreshOnAllLeaderboards();
                RefreshLeaderboard();
            }
        }
    }

#region Util
    /// <summary>
    /// Starts from the rocket or normal board id, then scopes it by the current index. Division
    /// uses divisionNumber, national uses the nation, and regional uses both nation and region.
    /// World, Friend and -1 use the plain id.
    /// </summary>
    private String GetSelectedBoardId()
    {
        BoardId boardId = (useRockets ? this.boardId.rocketId : this.boardId);
        
        PublicProfile me       = PublicProfile.GetMe();
        Nation        nation   = me.nation;
        Region        region   = me.region;
        
        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.Division:
                return boardId.GetDivisionId(divisionNumber);
                
            case LeaderboardIndex.National:
                return boardId.GetNationalId(nation);
            
            case LeaderboardIndex.Regional:
                return boardId.GetRegionalId(nation, region);
                
            default:
                return boardId.id;
        }
    }
    
    /// <summary>
    /// National and regional labels read the name from the profile's nation or region.
    /// </summary>
    private void UpdateFilterLabel()
    {
        PublicProfile me       = PublicProfile.GetMe();
        Nation        nation   = me.nation;
        Region        region   = me.region;
        
        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.World:
                filterLabel.text = "涓栫晫绾?綍";
                break;
            
            case LeaderboardIndex.Division:
                filterLabel.text = divisionName;
                break;
            
            case LeaderboardIndex.National:
                filterLabel.text = nation.name;
                break;
            
            case LeaderboardIndex.Regional:
                filterLabel.text = region.name;
                break;
             
            case LeaderboardIndex.Friend:
                filterLabel.text = TranlationStr.m_YouFasterTime;
                break;
        }
    }
    
    /// <summary>
    /// Maps currentLeaderboardIndex to a lowercase name passed into game settings; anything outside
    /// 0 to 4 gives unknown.
    /// </summary>
    private String GetLeaderboardName(Int32 index)
    {
        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.World:
                return "world";
            case LeaderboardIndex.Division:
                return "division";
            case LeaderboardIndex.National:
                return "national";
            case LeaderboardIndex.Regional:
                return "regional";
            case LeaderboardIndex.Friend:
                return "friend";
            default:
                return "unknown";
        }
    }

    void OnClickTrackSelect()
    {
        RaceResults.ExitToMenu();
    }    

    /// <summary>
    /// Argument 0 is the user id; an empty argument list does nothing.
    /// </summary>
    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            PlayerProfilePopup.Show(e.arguments[0]);    
        }
    }

    void OnClickRestart()
    {
        RaceResults.RestartTrack();
    }

    /// <summary>
    /// When PlayerPrefs wuxiantili is 1 the game continues at once. Otherwise a positive TiLiNeed
    /// is decremented and addvalue incremented before continuing; for example, TiLiNeed 3 and
    /// addvalue 0 become 2 and 1. A missing or zero TiLiNeed reads as 0 and pushes a purchase popup
    /// instead, without continuing.
    /// </summary>
    void OnClickContinue()
    {
        if (PlayerPrefs.GetInt("wuxiantili") == 1)
        {
            SetUIActive();
        }
        else
        {
            if (PlayerPrefs.HasKey("TiLiNeed") && PlayerPrefs.GetInt("TiLiNeed") > 0)
            {
                PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") - 1);
                PlayerPrefs.SetInt("addvalue", PlayerPrefs.GetInt("addvalue") + 1);
            }
            else
            {
                PopupSystem popupSys = MonoSingleton<PopupSystem>.instance;
                BuyRocketsPopup purchasePopup = popupSys.CreatePopup<BuyRocketsPopup>("TiLiNeed");
                purchasePopup.Initpopup(Language.Get("TiLiNeed"), null, Language.Get("TiLiNeed_desc_2"), null, null, "8");
                popupSys.Push(purchasePopup);
                return;
            }

            SetUIActive();
        }
    }

    /// <summary>
    /// Hides this screen, then requests an ad whose callback continues to the next track.
    /// </summary>
    private void SetUIActive()
    {
        gameObject.SetActive(false);
        AdManager ad = MonoSingleton<AdManager>.instance;
        ad.ShowAd("Continue To Next Career Track", RaceResults.ContinueToNextTrack);
    }

    /// <summary>
    /// In race-results mode the Restart and Accelerate inputs act like the restart and continue
    /// buttons, but only while no menu transition runs; both can fire in the same frame.
    /// </summary>
    protected override void Update()
    {
        if (isRaceResults)
        {
            if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
            {
                if (Drasania.Input.GetButton("Restart"))
                {
                    OnClickRestart();
                }
                if (Drasania.Input.GetButton("Accelerate"))
                {
                    OnClickContinue();
                }
            }
        }
        
        base.Update();
    }
#endregion
}
