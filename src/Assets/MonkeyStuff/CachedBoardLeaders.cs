/*
 * Keeps the leaders of several boards in one JSON cache file named after the first board id.
 * SetBoardIds changes which boards are requested and calls MarkOutOfDate. CreateItemFromDictionary
 * reads the "leaders" list into a BoardLeaders dictionary keyed by board id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>The leaders of a board and its filtered boards, fetched from TurboNet ("getboardleaders").</summary>
	public class CachedBoardLeaders : FileCached<BoardLeaders>
	{
		private string[] boardIds;

		/// <summary>
		/// boardIds[0] names the cache file, so an empty array throws here, and two instances with
		/// the same first id use the same file.
		/// </summary>
		public CachedBoardLeaders(JamManager jamManager, string[] boardIds)
			: base(FileCacheType.JSON, Path.Combine(jamManager.userCacheDirectory, "boardleaders_" + Paths.RemoveInvalidCharacters(boardIds[0]) + ".json"), false, true, "getboardleaders")
		{
			staleAfterSeconds = 60f;
			retryAfterSeconds = 10f;
			SetBoardIds(boardIds);
		}

		/// <summary>Chooses the boards to ask for; a new set makes the cached leaders out of date.</summary>
		public void SetBoardIds(string[] boardIds)
		{
			// SequenceEqual also compares order, so the same ids in another order count as a new
			// set and mark the cache out of date.
			if (this.boardIds != null && this.boardIds.SequenceEqual(boardIds))
				return;
			this.boardIds = boardIds;
			requestParameters["boardIds"] = new List<string>(boardIds);
			MarkOutOfDate();
		}

		protected override BoardLeaders CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			var leaders = new BoardLeaders();
			foreach (object entry in responseData.GetRequiredValue<List<object>>("leaders"))
			{
				var leader = (IDictionary<string, object>)entry;
				// A later entry with the same boardId overwrites an earlier one. boardId and
				// userId are required, username falls back to name, and score to 0.
				leaders.dict[leader.GetRequiredValue<string>("boardId")] = new BoardLeader {
					userId = leader.GetRequiredValue<string>("userId"),
					username = leader.GetValue<string>("username", null) ?? leader.GetValue<string>("name", null),
					score = leader.GetValue<long>("score", 0)
				};
			}
			return leaders;
		}
	}
}
