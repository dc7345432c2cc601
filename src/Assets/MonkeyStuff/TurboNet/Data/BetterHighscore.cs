namespace Drasania.Net
{
	/// <summary>The score just better than the player's on a board: the opponent to race next. Empty when there is none.</summary>
	public class BetterHighscore : CachedItem<BetterHighscore>
	{
		public string userId;
		public string facebookId;
		public string twitterId;
		public string twitterHandle;
		public string name;
		public string username;
		public long score;

		public override bool Equals(BetterHighscore other)
		{
			return other != null && userId == other.userId && score == other.score && username == other.username
				&& name == other.name && facebookId == other.facebookId && twitterId == other.twitterId && twitterHandle == other.twitterHandle;
		}
	}
}
