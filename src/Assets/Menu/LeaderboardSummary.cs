/*
 * Shows the player's rank, total player count and leader name for one leaderboard across global,
 * division, national, regional and friend scopes. Refresh selects a board, gets the cached rank
 * and leader objects from the jam manager, marks them stale and draws whatever they hold at once.
 * Update then asks those caches to refresh and polls their listeners every frame. The listener
 * callbacks toggle the no-connection panel and redraw a section only when fresh data arrived.
 * Friend standings come from a separate pollable friend leaderboard whose update callback redraws
 * the social row. Until Refresh has run, the cache fields are null; Update and the display code
 * skip them.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class LeaderboardSummary : MonoBehaviour
{
  #region Serialized variables
  [SerializeField]
  private UILabel lblGlobalRank;
  [SerializeField]
  private UILabel lblGlobalPlayers;
  [SerializeField]
  private UILabel lblGlobalLeader;
  [SerializeField]
  private MenuButton globalLeaderProfileButton;
  [SerializeField]
  private UILabel lblDivisionNumber;
  [SerializeField]
  private UILabel lblDivisionRank;
  [SerializeField]
  private UILabel lblDivisionPlayers;
  [SerializeField]
  private UILabel lblDivisionLeader;
  [SerializeField]
  private MenuButton divisionLeaderProfileButton;
  [SerializeField]
  private UILabel lblNationalRank;
  [SerializeField]
  private UILabel lblNationalPlayers;
  [SerializeField]
  private UILabel lblNationalLeader;
  [SerializeField]
  private MenuButton nationalLeaderProfileButton;
  [SerializeField]
  private UILabel lblRegionalRank;
  [SerializeField]
  private UILabel lblRegionalPlayers;
  [SerializeField]
  private UILabel lblRegionalLeader;
  [SerializeField]
  private MenuButton regionalLeaderProfileButton;
  [SerializeField]
  private UILabel lblSocialRank;
  [SerializeField]
  private UILabel lblSocialPlayers;
  [SerializeField]
  private UILabel lblSocialLeader;
  [SerializeField]
  private MenuButton socialLeaderProfileButton;
  [SerializeField]
  private NoConnection noConnection;
  #endregion

  /// <summary>
  /// Design-time font size of the division number label, captured in Awake so that shrinking for
  /// two-digit divisions is always relative to the original size and does not compound across
  /// redraws.
  /// </summary>
  private int lblDivisionNumberFontSize;

  /// <summary>
  /// Placeholder board until Refresh assigns the real one; DidPlayerUploadNewScore compares its id
  /// against the id of the last uploaded board.
  /// </summary>
  private BoardId board = new BoardId("uninitialized");

  // Cached data
  private FileCacheListener cachedBoardRanksListener;
  private FileCacheListener cachedBoardLeadersListener;
  private CachedBoardRanks cachedBoardRanks;
  private CachedBoardLeaders cachedBoardLeaders;
  /// <summary>
  /// Friend leaderboard still waiting for data; Update polls it each frame while it is non-null,
  /// and DisplaySocialRankAndLeader clears it once an update has been drawn.
  /// </summary>
  private Pollable leaderboardUpdater;

  public DateTime lastRefreshTime
  {
    get
    {
      // MinValue before any Refresh, which makes any recorded upload time count as newer in
      // DidPlayerUploadNewScore.
      return cachedBoardRanks != null ? cachedBoardRanks.lastRequestTime : DateTime.MinValue;
    }
  }

  #region MonoBehaviour callbacks

  private void Awake()
  {
    lblDivisionNumberFontSize = lblDivisionNumber.fontSize;
  }

  private void Start()
  {
    // On success the no-connection panel is hidden, but ranks are redrawn only when the file was
    // actually updated. A connection failure shows the panel, and retrying leaves the panel state
    // as it is.
    cachedBoardRanksListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
    {
      switch (status)
      {
        case FileCacheStatus.Success:
          noConnection.Hide();
          if (fileStatus == FileCacheFileStatus.Updated)
            DisplayBoardRanks();
          break;
        case FileCacheStatus.ConnectionFailed:
          noConnection.Show();
          break;
        case FileCacheStatus.Retrying:
          // Do nothing
          break;
      }
    }
    );

    // Same handling as the ranks listener, but this one redraws the leader names.
    cachedBoardLeadersListener = new FileCacheListener(delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
    {
      switch (status)
      {
        case FileCacheStatus.Success:
          noConnection.Hide();
          if (fileStatus == FileCacheFileStatus.Updated)
            DisplayBoardLeaders();
          break;
        case FileCacheStatus.ConnectionFailed:
          noConnection.Show();
          break;
        case FileCacheStatus.Retrying:
          // Do nothing
          break;
      }
    }
    );
  }

  #endregion

  public bool IsUpToDate()
  {
    return cachedBoardRanks.isUpToDate;
  }

  /// <summary>
  /// Checks if the player has uploaded a new score since last time we refreshed the leaderboard.
  /// </summary>
  /// <returns></returns>
  public bool DidPlayerUploadNewScore()
  {
    TurboNet turboNet = TurboNet.instance;
    // A score uploaded to some other board says nothing about this one, so only uploads for the
    // board last passed to Refresh count.
    if (turboNet.leaderboardManager.lastUploadedBoardId != this.board.id)
      return false;

    var lastScoreUploadTime = turboNet.leaderboardManager.lastUploadedScoreTime;
    var now = DateTime.UtcNow;
    bool isScoreNew = lastRefreshTime < lastScoreUploadTime;
    // If either timestamp lies ahead of the current UTC clock, the clock has moved and the
    // ordering cannot be trusted, so the score is treated as new to force a refresh.
    isScoreNew |= lastRefreshTime > now || lastScoreUploadTime > now; // Time travel!
    return isScoreNew;
  }

  /// <summary>
  /// Marks the cached data as outdated. The next refresh will get updated scores from the server.
  /// </summary>
  public void MarkOutOfDate()
  {
    if (cachedBoardRanks != null)
      cachedBoardRanks.MarkOutOfDate();
    if (cachedBoardLeaders != null)
      cachedBoardLeaders.MarkOutOfDate();
  }

  /// <summary>
  /// Refreshes the table with the latest data for the given board.
  /// This is an async call that does not affect any resulting data until
  /// TurboNet.Poll() is called regularly.
  /// </summary>
  /// <param name="board">The board.</param>
  public void Refresh(BoardId board)
  {
    this.board = board;
    var profile = PublicProfile.GetMe();
    // Ids for every scope this player belongs to, built from the profile and the current jam
    // division; both caches receive this same list below.
    List<string> boardIdList = board.GetBoardIdList(profile, TurboNet.instance.jamManager.jamDivision);

    // Clear any ongoing updaters
    leaderboardUpdater = null;

    cachedBoardRanks = TurboNet.instance.jamManager.GetCachedBoardRanks(board.id);
    // Marked stale right away so that the refresh Update starts next frame treats this board as
    // needing new scores.
    cachedBoardRanks.MarkOutOfDate();

    cachedBoardLeaders = TurboNet.instance.jamManager.GetCachedBoardLeaders(board.id);
    cachedBoardLeaders.MarkOutOfDate();

    cachedBoardRanks.SetBoardIds(boardIdList.ToArray());
    cachedBoardLeaders.SetBoardIds(boardIdList.ToArray());

    // Drawing now fills the labels from whatever the caches already hold, or with dashes and
    // blanks when they are empty, instead of waiting for the first listener callback.
    DisplayBoardRanks();
    DisplayBoardLeaders();
  }

  private void DisplayBoardRanks()
  {
    JamManager jamManager = TurboNet.instance.jamManager;

    // Update the labels with the information
    JamDivision division = jamManager.jamDivision;
    PublicProfile myProfile = PublicProfile.GetMe();
    Nation nation = myProfile.nation;
    Region region = myProfile.region;

    // Division
    lblDivisionNumber.text = "" + division.division;
    // Two-digit divisions are drawn 10 points smaller to fit; with a stored size of 40, division 9
    // shows at 40 and division 12 shows at 30.
    lblDivisionNumber.fontSize = division.division < 10 ? lblDivisionNumberFontSize : lblDivisionNumberFontSize - 10;

    BoardRankList boardRanks = this.cachedBoardRanks != null ? this.cachedBoardRanks.Get() : null;
    // An empty list stands in when nothing is cached, so every lookup below goes through the same
    // path and only reads the result's nullable fields.
    if (boardRanks == null)
      boardRanks = new BoardRankList();

    BoardRank data;
    long numPlayers = 0;

    // Global
    string boardId = this.board.id;
    data = boardRanks.GetRankByBoardId(boardId);

    // Ranks are zero-based, so a stored rank of 0 shows as 1, and a missing rank shows a dash. A
    // count of 250 scores appends " / 250", while zero or a missing count leaves the count label
    // empty.
    this.lblGlobalRank.text = data.rank.HasValue ? "" + (data.rank.Value + 1) : "-";
    numPlayers = data.numberOfScores.HasValue ? data.numberOfScores.Value : 0;
    if (numPlayers > 0)
      this.lblGlobalPlayers.text = " / " + numPlayers;
    else
      this.lblGlobalPlayers.text = string.Empty;

    // Repositioned after every text change because the rank label's width depends on how many
    // digits it holds.
    AlignRightBehindLeft(this.lblGlobalRank.transform, this.lblGlobalPlayers.transform);

    // Division
    boardId = this.board.GetDivisionId(division.division);
    data = boardRanks.GetRankByBoardId(boardId);

    this.lblDivisionRank.text = data.rank.HasValue ? "" + (data.rank.Value + 1) : "-";
    numPlayers = data.numberOfScores.HasValue ? data.numberOfScores.Value : 0;
    if (numPlayers > 0)
      this.lblDivisionPlayers.text = " / " + numPlayers;
    else
      this.lblDivisionPlayers.text = string.Empty;

    AlignRightBehindLeft(this.lblDivisionRank.transform, this.lblDivisionPlayers.transform);

    // National
    if (nation != null)
    {
      boardId = this.board.GetNationalId(nation);
      data = boardRanks.GetRankByBoardId(boardId);

      this.lblNationalRank.text = data.rank.HasValue ? "" + (data.rank.Value + 1) : "-";
      numPlayers = data.numberOfScores.HasValue ? data.numberOfScores.Value : 0;
      if (numPlayers > 0)
        this.lblNationalPlayers.text = " / " + numPlayers;
      else
        this.lblNationalPlayers.text = string.Empty;

      AlignRightBehindLeft(this.lblNationalRank.transform, this.lblNationalPlayers.transform);
    }
    else
    {
      // Without a nation on the profile there is no national board to look up, so the row shows a
      // dash and no count.
      this.lblNationalRank.text = "-";
      this.lblNationalPlayers.text = string.Empty;
    }

    // Regional
    if (region != null)
    {
      boardId = this.board.GetRegionalId(nation, region);
      data = boardRanks.GetRankByBoardId(boardId);

      this.lblRegionalRank.text = data.rank.HasValue ? "" + (data.rank.Value + 1) : "-";
      numPlayers = data.numberOfScores.HasValue ? data.numberOfScores.Value : 0;
      if (numPlayers > 0)
        this.lblRegionalPlayers.text = " / " + numPlayers;
      else
        this.lblRegionalPlayers.text = string.Empty;

      AlignRightBehindLeft(this.lblRegionalRank.transform, this.lblRegionalPlayers.transform);
    }
    else
    {
      // Same fallback for a profile that has no region.
      this.lblRegionalRank.text = "-";
      this.lblRegionalPlayers.text = string.Empty;
    }

    // Social
    var friendLeaderboard = TurboNet.instance.leaderboardManager.FetchFriendLeaderboard(this.board.id);

    // The friend board's current contents are drawn immediately. That call clears
    // leaderboardUpdater, so the updater is stored only afterwards; this keeps Update polling it
    // until onUpdate fires with newer data.
    DisplaySocialRankAndLeader(friendLeaderboard.Get());

    friendLeaderboard.onUpdate = DisplaySocialRankAndLeader;
    this.leaderboardUpdater = friendLeaderboard;
  }

  private void DisplayBoardLeaders()
  {
    JamManager jamManager = TurboNet.instance.jamManager;
    var cachedJamRound = jamManager.cachedJamRound.Get();

    // Update the labels with the information
    JamDivision division = jamManager.jamDivision;
    PublicProfile myProfile = PublicProfile.GetMe();
    Nation nation = myProfile.nation;
    Region region = myProfile.region;

    BoardLeaders boardLeaders = this.cachedBoardLeaders != null ? this.cachedBoardLeaders.Get() : null;
    if (boardLeaders == null)
      boardLeaders = new BoardLeaders();

    BoardLeader? leader;

    // Global
    string boardId = this.board.id;
    // The nullable lets a missing key become null instead of throwing. A present leader's label
    // text is its ToString result, and its user id goes to the profile button as argument 0.
    leader = boardLeaders.dict.ContainsKey(boardId) ? boardLeaders.dict[boardId] : (BoardLeader?)null;
    if (leader != null)
    {
      this.lblGlobalLeader.text = leader.ToString();
      this.globalLeaderProfileButton.SetArgument(0, leader.Value.userId);
    }
    else
    {
      this.lblGlobalLeader.text = string.Empty;
      // Clearing the arguments keeps the button from carrying the previous board's leader id.
      this.globalLeaderProfileButton.arguments.Clear();
    }

    // Division
    boardId = this.board.GetDivisionId(division.division);
    leader = boardLeaders.dict.ContainsKey(boardId) ? boardLeaders.dict[boardId] : (BoardLeader?)null;
    if (leader != null)
    {
      this.lblDivisionLeader.text = leader.ToString();
      this.divisionLeaderProfileButton.SetArgument(0, leader.Value.userId);
    }
    else
    {
      this.lblDivisionLeader.text = string.Empty;
      this.divisionLeaderProfileButton.arguments.Clear();
    }

    // National
    if (nation != null)
    {
      boardId = this.board.GetNationalId(nation);
      leader = boardLeaders.dict.ContainsKey(boardId) ? boardLeaders.dict[boardId] : (BoardLeader?)null;
      if (leader != null)
      {
        this.lblNationalLeader.text = leader.ToString();
        this.nationalLeaderProfileButton.SetArgument(0, leader.Value.userId);
      }
      else
      {
        this.lblNationalLeader.text = string.Empty;
        this.nationalLeaderProfileButton.arguments.Clear();
      }
    }
    else
    {
      // A dash marks a profile with no nation, as opposed to a board that simply has no leader,
      // which shows empty text.
      this.lblNationalLeader.text = "-";
      this.nationalLeaderProfileButton.arguments.Clear();
    }

    // Regional
    if (region != null)
    {
      boardId = this.board.GetRegionalId(nation, region);
      leader = boardLeaders.dict.ContainsKey(boardId) ? boardLeaders.dict[boardId] : (BoardLeader?)null;
      if (leader != null)
      {
        this.lblRegionalLeader.text = leader.ToString();
        this.regionalLeaderProfileButton.SetArgument(0, leader.Value.userId);
      }
      else
      {
        this.lblRegionalLeader.text = string.Empty;
        this.regionalLeaderProfileButton.arguments.Clear();
      }
    }
    else
    {
      this.lblRegionalLeader.text = "-";
      this.regionalLeaderProfileButton.arguments.Clear();
    }
  }

  private void DisplaySocialRankAndLeader(Leaderboard leaderboard)
  {
    // Cleared first because this method is also the friend leaderboard's onUpdate callback; once
    // its data has been drawn, Update stops polling it.
    leaderboardUpdater = null;
    // The locally stored score for this board, if there is one, lets the player be placed among
    // friends even when their own entry is not in the list.
    LocalScores.Score myScore = TurboNet.instance.GetLocalScores() != null ? TurboNet.instance.GetLocalScores().FindScore(this.board.id) : null;
    string leaderName = null;
    string leaderId = null;
    int count = 0, rank = -1;
    // Entries are walked in list order, and the first entry is the leader. The rank is the 1-based
    // position of the first entry that is the player, or that the local score compares at or below
    // zero against. For example, with entries A, B, C and the first match at B, the rank is 2 and
    // the count is 3.
    foreach (Highscore highscore in leaderboard)
    {
      if (rank < 0)
      {
        if (highscore.userId == PublicProfile.GetMe().userId)
          rank = count + 1; // Add +1 because the leaderboard is displayed with 1 instead of 0 for the first entry
        else if (myScore != null && myScore.CompareTo(highscore) <= 0)
          rank = count + 1; // Add +1 because the leaderboard is displayed with 1 instead of 0 for the first entry
      }
      if (count == 0)
      {
        leaderName = highscore.username;
        leaderId = highscore.userId;
      }
      ++count;
    }
    int numPlayers = count;

    // rank stays -1 when no entry matched, which shows as a dash.
    this.lblSocialRank.text = rank > 0 ? "" + rank : "-";
    if (numPlayers > 0)
      this.lblSocialPlayers.text = " / " + numPlayers;
    else
      this.lblSocialPlayers.text = string.Empty;

    this.lblSocialLeader.text = leaderName != null ? leaderName : string.Empty;
    if (leaderName != null && leaderId != null)
    {
      this.lblSocialLeader.text = leaderName;
      this.socialLeaderProfileButton.SetArgument(0, leaderId);
    }
    else
    {
      this.lblSocialLeader.text = string.Empty;
      this.socialLeaderProfileButton.arguments.Clear();
    }

    AlignRightBehindLeft(this.lblSocialRank.transform, this.lblSocialPlayers.transform);
  }

  #region MonoBehaviour callbacks

  private void Update()
  {
    // Each frame the cache is asked to refresh with its listener and the listener is polled; the
    // callbacks set in Start are what turn results into redraws.
    if (cachedBoardRanks != null)
    {
      cachedBoardRanks.Refresh(cachedBoardRanksListener);
      cachedBoardRanksListener.Poll();
    }
    if (cachedBoardLeaders != null)
    {
      cachedBoardLeaders.Refresh(cachedBoardLeadersListener);
      cachedBoardLeadersListener.Poll();
    }
    
    if (leaderboardUpdater != null)
    {
      leaderboardUpdater.Poll();
    }
  }

  #endregion

  private void AlignRightBehindLeft(Transform left, Transform right)
  {
    // Places the right label directly after the left one: its x becomes the left label's x plus
    // the left label's rendered width, keeping the left label's y and z. For example, a rank label
    // at x 100 that is 30 wide puts the count label at x 130.
    var leftBounds = NGUIMath.CalculateRelativeWidgetBounds(left);
    right.localPosition = new Vector3(left.localPosition.x + leftBounds.size.x, left.localPosition.y, left.localPosition.z);
  }
}
