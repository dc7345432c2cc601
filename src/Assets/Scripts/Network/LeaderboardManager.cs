using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Fetches leaderboards from TurboNet: a player's friends (social friends and followed players) and the
	/// world boards page by page. The last fetched friend and first world page of each board are kept, so a
	/// new fetch shows them until the answer arrives.
	/// </summary>
	public class LeaderboardManager
	{
		/// <summary>A leaderboard being fetched; the request starts on the first Poll.</summary>
		public class CachedLeaderboard : Cached<Leaderboard>
		{
			private Func<CachedLeaderboard, Client> fetch;

			internal CachedLeaderboard(Leaderboard current, Func<CachedLeaderboard, Client> fetch) : base(current)
			{
				this.fetch = fetch;
			}

			public override void Poll()
			{
				if (fetch != null)
				{
					Func<CachedLeaderboard, Client> start = fetch;
					fetch = null;
					request = start(this);
				}
				base.Poll();
			}

			internal void Succeeded(Leaderboard board)
			{
				if (board.lastFetched == DateTime.MinValue)
				{
					board.lastFetched = DateTime.UtcNow;
				}
				Updated(board);
			}

			internal void Failed(ResponseStatus status, string errorMessage)
			{
				Debug.LogWarning("Leaderboard request failed: " + status + " " + errorMessage);
				Failed(status);
			}
		}

		private readonly Dictionary<string, Leaderboard> friendBoards = new Dictionary<string, Leaderboard>();
		private readonly Dictionary<string, Leaderboard> worldBoards = new Dictionary<string, Leaderboard>();

		public string lastUploadedBoardId { get; private set; }
		public DateTime lastUploadedScoreTime { get; private set; }

		/// <summary>Remembers that a score for these boards reached TurboNet, so leaderboards know to refresh.</summary>
		public void OnScoreUploaded(IList<string> boardIds)
		{
			lastUploadedBoardId = boardIds[0];
			lastUploadedScoreTime = DateTime.UtcNow;
		}

		public CachedLeaderboard FetchFriendLeaderboard(string boardId)
		{
			return new CachedLeaderboard(GetKept(friendBoards, boardId), cached =>
			{
				TurboNet turboNet = TurboNet.instance;
				if (!turboNet.IsAuthenticated())
				{
					cached.Failed(ResponseStatus.INVALID_CREDENTIALS, "Not logged in");
					return null;
				}
				AuthenticatedClient client = turboNet.InstantiateAuthenticatedClient();
				client.GetFriendLeaderboard(boardId, friends =>
				{
					// Add the followed players to the social friends.
					client.GetFollowingLeaderboard(boardId, followings =>
					{
						foreach (Highscore highscore in followings)
						{
							friends.AddScore(highscore);
						}
						friends.lastFetched = DateTime.UtcNow;
						friendBoards[boardId] = friends;
						cached.Succeeded(friends);
					}, cached.Failed);
				}, cached.Failed);
				return client;
			});
		}

		public CachedLeaderboard FetchWorldLeaderboard(string boardId)
		{
			return FetchPage(boardId, null);
		}

		public CachedLeaderboard FetchNextLeaderboard(Leaderboard previousPage)
		{
			return FetchPage(previousPage.boardId, previousPage.cursor);
		}

		private CachedLeaderboard FetchPage(string boardId, string cursor)
		{
			Leaderboard current = cursor == null ? GetKept(worldBoards, boardId) : new Leaderboard(boardId);
			return new CachedLeaderboard(current, cached =>
			{
				Client client = TurboNet.instance.InstantiateClient();
				client.GetLeaderboard(boardId, page =>
				{
					if (cursor == null)
					{
						worldBoards[boardId] = page;
					}
					cached.Succeeded(page);
				}, cached.Failed, cursor);
				return client;
			});
		}

		private static Leaderboard GetKept(Dictionary<string, Leaderboard> boards, string boardId)
		{
			Leaderboard board;
			return boards.TryGetValue(boardId, out board) ? board : new Leaderboard(boardId);
		}
	}
}
