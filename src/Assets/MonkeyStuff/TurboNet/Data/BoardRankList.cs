/*
 * Holds the player's ranks keyed by board id. GetRankByBoardId answers a missing board with a
 * default BoardRank whose values are null. Equals compares both dictionaries entry by entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>The player's ranks on a set of boards.</summary>
	public class BoardRankList : CachedItem<BoardRankList>
	{
		public readonly Dictionary<string, BoardRank> ranks = new Dictionary<string, BoardRank>();

		public BoardRank GetRankByBoardId(string boardId)
		{
			BoardRank rank;
			ranks.TryGetValue(boardId, out rank);
			return rank;
		}

		public override bool Equals(BoardRankList other)
		{
			return other != null && ranks.Count == other.ranks.Count && ranks.All(r => other.ranks.ContainsKey(r.Key) && other.ranks[r.Key].Equals(r.Value));
		}
	}
}
