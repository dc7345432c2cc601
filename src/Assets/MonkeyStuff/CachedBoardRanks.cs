using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>The player's ranks on a board and its filtered boards, fetched from TurboNet ("getboardranks").</summary>
	public class CachedBoardRanks : FileCached<BoardRankList>
	{
		private string[] boardIds;

		public CachedBoardRanks(JamManager jamManager, string[] boardIds)
			: base(FileCacheType.JSON, Path.Combine(jamManager.userCacheDirectory, "boardranks_" + Paths.RemoveInvalidCharacters(boardIds[0]) + ".json"), false, true, "getboardranks")
		{
			staleAfterSeconds = 60f;
			retryAfterSeconds = 10f;
			SetBoardIds(boardIds);
		}

		/// <summary>Chooses the boards to ask for; a new set makes the cached ranks out of date.</summary>
		public void SetBoardIds(string[] boardIds)
		{
			if (this.boardIds != null && this.boardIds.SequenceEqual(boardIds))
				return;
			this.boardIds = boardIds;
			requestParameters["boardIds"] = new List<string>(boardIds);
			MarkOutOfDate();
		}

		protected override BoardRankList CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			var list = new BoardRankList();
			foreach (object entry in responseData.GetRequiredValue<List<object>>("ranks"))
			{
				var rank = (IDictionary<string, object>)entry;
				list.ranks[rank.GetRequiredValue<string>("boardId")] = new BoardRank {
					rank = rank.GetValue<long?>("rank", null),
					numberOfScores = rank.GetValue<long?>("numberOfScores", null)
				};
			}
			return list;
		}
	}
}
