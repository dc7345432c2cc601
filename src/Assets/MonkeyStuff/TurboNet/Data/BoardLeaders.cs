using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>The leaders of a set of boards, by board id.</summary>
	public class BoardLeaders : CachedItem<BoardLeaders>
	{
		public readonly Dictionary<string, BoardLeader> dict = new Dictionary<string, BoardLeader>();

		public override bool Equals(BoardLeaders other)
		{
			return other != null && dict.Count == other.dict.Count && dict.All(l => other.dict.ContainsKey(l.Key) && other.dict[l.Key].Equals(l.Value));
		}
	}
}
