/*
 * Keeps one friend leaderboard per board id and fetches it again through TurboNet's leaderboard
 * manager when the caller asks, the user is authenticated and the refresh interval has run out.
 * While a fetch is in flight the interval is 0, which blocks further fetches. The success or
 * failure callback then stamps the time, restores the normal interval or the caller's retry
 * interval, and forwards to onUpdate or onFail. Poll passes polling on to the current cached
 * board.
 */
using System;
using UnityEngine;
using Drasania.Net;

public class RaceLeaderboard : Pollable
{
	public const float RefreshSeconds = 600.0f;

	public Cached<Leaderboard>.CachedItemUpdatedDelegate onUpdate = null;
	public Cached<Leaderboard>.UpdateFailedDelegate onFail = null;

	private LeaderboardManager.CachedLeaderboard cachedLeaderboard = null;
	private DateTime lastRefreshTime;
	private float refreshIntervalSeconds;
	private string boardId;

	/// <summary>
	/// A null id matches the default field value, so the fields keep their defaults.
	/// refreshIntervalSeconds then stays 0, and no automatic fetch happens until a different id is
	/// set.
	/// </summary>
	public RaceLeaderboard(string boardId)
	{
		SetBoardId(boardId);
	}

	public bool didLastRefreshFail{get;private set;}

	public void SetBoardId(string boardId)
	{
		// Avoid reset
		if (this.boardId == boardId)
		{
			return;
		}

		this.boardId = boardId;
		// Switching boards drops the old cache and sets the oldest possible timestamp with the
		// normal interval.
		lastRefreshTime = System.DateTime.MinValue;
		refreshIntervalSeconds = RefreshSeconds;
		cachedLeaderboard = null;
	}

	public void RefreshLeaderboardIfNeeded(float failureRetrySeconds)
	{
		if (!TurboNet.instance.IsAuthenticated())
		{
			// Not authenticated
			return;
		}

		if(refreshIntervalSeconds == 0)
		{
			// Auto refresh is disabled
			return;
		}

		DateTime utcNow = DateTime.UtcNow;
		if(TimeUtil.IsUpToDate(utcNow, lastRefreshTime, refreshIntervalSeconds))
		{
			// No need to refresh
			return;
		}

		// Refresh
		RefreshLeaderboardIfNeeded_Internal(failureRetrySeconds);
	}

	private void RefreshLeaderboardIfNeeded_Internal(float failureRetrySeconds)
	{
		Debug.Log("Fetching leaderboard boardId="+boardId);

		LeaderboardManager lbm = TurboNet.instance.leaderboardManager;
		cachedLeaderboard = lbm.FetchFriendLeaderboard(boardId);
		cachedLeaderboard.onUpdate = delegate(Leaderboard item) {
				Debug.Log("Updated leaderboard boardId="+boardId);

				// Update time stamp
				lastRefreshTime = DateTime.UtcNow;
				refreshIntervalSeconds = RefreshSeconds;
				
				// Callback
				if(onUpdate != null)
				{
					onUpdate(item);
				}
			};

		cachedLeaderboard.onFail = delegate(ResponseStatus status) {
			Debug.Log("Failed to update leaderboard boardId="+boardId);

			// Update time stamp
			lastRefreshTime = DateTime.UtcNow;
			// A retry interval of 0 here turns auto refresh off until SetBoardId switches boards.
			refreshIntervalSeconds = failureRetrySeconds;
			didLastRefreshFail = true;
			
			// Callback
			if(onFail != null)
			{
				onFail(status);
			}
		};

		// dont retry on same frame
		refreshIntervalSeconds = 0.0f;

		didLastRefreshFail = false;
	}

	public Leaderboard GetLeaderboard()
	{
		if(cachedLeaderboard == null)
		{
			return null;
		}
		return cachedLeaderboard.Get();
	}

	public void Poll()
	{
		if(cachedLeaderboard != null)
		{
			cachedLeaderboard.Poll();
		}
	}
}
