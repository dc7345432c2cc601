namespace Drasania.Net
{
	/// <summary>The player holding the best score of a board.</summary>
	public struct BoardLeader
	{
		public string userId;
		public string username;
		public long score;

		public override string ToString()
		{
			return username ?? string.Empty;
		}
	}
}
