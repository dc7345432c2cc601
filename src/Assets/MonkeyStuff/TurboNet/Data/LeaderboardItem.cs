using System.Collections.Generic;

namespace Drasania.Net
{
	public partial class Leaderboard
	{
		/// <summary>One row of a leaderboard as shown: who, at which rank with which score, and who they are to the player.</summary>
		public class LeaderboardItem
		{
			public enum ItemType
			{
				You,
				Friend,
				Player,
				MissingFriend
			}

			public ItemType type;
			public int rank;
			public string userId;
			public string name;
			public string facebookId;
			public string twitterId;
			public string twitterHandle;
			public long? score;
			public bool isFriend;

			/// <summary>The arguments of the row's buttons, in the order TrackLeaderboard reads them.</summary>
			public List<string> ToArguments()
			{
				return new List<string> {
					userId, rank.ToString(), name, type.ToString(), score.HasValue.ToString(), score.GetValueOrDefault().ToString(),
					facebookId, twitterId, twitterHandle, isFriend.ToString()
				};
			}
		}
	}
}
