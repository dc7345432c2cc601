namespace Drasania.Net
{
	/// <summary>The player's rank (0 = best) on a board and how many scores the board holds; unknown values are null.</summary>
	public struct BoardRank
	{
		public long? rank;
		public long? numberOfScores;
	}
}
