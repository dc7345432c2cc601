using UnityEngine;

using Drasania.Net;

/// <summary>
/// This class holds all of the settings that affect game play at the highest level.
/// </summary>
public class GameSystemSettings
{
    /// <summary>
    /// Each flag is independent; nothing here stops several being true at once.
    /// </summary>
    public bool isTeaserPlay = false;
    public bool isPlayingNationOrRegion = false;
    public bool isPlayingAgainstMyself = false;
    public bool isWatchingReplay = false;
    public bool isPlayingOnLeaderboard = false;
    public string leaderboardName;
    public bool isPlayingMultiplePeople = false;

    /// <summary>
    /// Null until assigned.
    /// </summary>
    public JamEvent evnt;
}
