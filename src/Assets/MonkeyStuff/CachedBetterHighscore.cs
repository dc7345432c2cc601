/*
 * Builds a file-cached BetterHighscore for one board. The constructor names a JSON cache file
 * after the board id and puts the same id into the request parameters. CreateItemFromDictionary
 * then turns the response dictionary into the item.
 */
using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>The score just better than the player's own on a board, fetched from TurboNet ("getbetterhighscore").</summary>
	public class CachedBetterHighscore : FileCached<BetterHighscore>
	{
		/// <summary>
		/// Paths.RemoveInvalidCharacters cleans the board id only for the file name;
		/// requestParameters gets the id unchanged.
		/// </summary>
		public CachedBetterHighscore(JamManager jamManager, string boardId)
			: base(FileCacheType.JSON, Path.Combine(jamManager.userCacheDirectory, "betterhighscore_" + Paths.RemoveInvalidCharacters(boardId) + ".json"), false, false, "getbetterhighscore")
		{
			staleAfterSeconds = 60f;
			retryAfterSeconds = 0f;
			requestParameters["boardId"] = boardId;
		}

		protected override BetterHighscore CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			// Every field is optional: a missing key becomes null, or 0 for score. A response
			// without these keys therefore yields an empty BetterHighscore rather than an error.
			return new BetterHighscore {
				userId = responseData.GetValue<string>("userId", null),
				facebookId = responseData.GetValue<string>("facebookId", null),
				twitterId = responseData.GetValue<string>("twitterId", null),
				twitterHandle = responseData.GetValue<string>("twitterHandle", null),
				name = responseData.GetValue<string>("name", null),
				username = responseData.GetValue<string>("username", null),
				score = responseData.GetValue<long>("score", 0)
			};
		}
	}
}
