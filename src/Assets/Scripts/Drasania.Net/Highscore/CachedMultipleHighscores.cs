/*
 * Fetches and caches, per board, the highscores just better and just worse than a reference score,
 * through a JSON file cache whose request parameters mirror the board, both counts and the
 * reference score. The base class does the fetching; this class supplies the parameters, the cache
 * path and the parsing. Each stored or received response carries additional data naming its board,
 * and parsing rejects data from another board by returning null. Cached results count as stale
 * after ten minutes.
 */
using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	public class CachedMultipleHighscores : FileCached<MultipleHighscores>
	{
		private string boardId;
		private int betterCount;
		private int worseCount;
		private long? m_referenceScore;

		public CachedMultipleHighscores(JamManager jamManager, string boardId, int betterCount, int worseCount)
			: base(FileCacheType.JSON, GetCacheFilepath(jamManager, boardId), false, true, "getmultiplehighscores")
		{
			this.boardId = boardId;
			this.betterCount = betterCount;
			this.worseCount = worseCount;
			// 10 * 60 = 600 seconds; a retry delay of 0 adds no wait between attempts.
			this.staleAfterSeconds = 10 * 60f;
			this.retryAfterSeconds = 0f;
			this.requestParameters["boardId"] = boardId;
			this.requestParameters["betterCount"] = betterCount;
			this.requestParameters["worseCount"] = worseCount;
			// Set through the property, not the field, so the referenceScore parameter exists from
			// the start, holding null.
			this.referenceScore = null;
		}

		public long? referenceScore
		{
			get
			{
				return m_referenceScore;
			}
			set
			{
				// A single assignment updates the field and the request parameter together, so the
				// next request always sends the value this property returns.
				this.requestParameters["referenceScore"] = (m_referenceScore = value);
			}
		}

		/// <summary>
		/// Additional data naming a different board means it belongs to another board, so null is
		/// returned; when no additional data is given the response is accepted without this check.
		/// </summary>
		protected override MultipleHighscores CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			if (additionalData != null)
			{
				string boardId = additionalData["boardId"] as string;
				if (boardId != this.boardId)
				{
					return null;
				}
			}
			var multipleHighscores = new MultipleHighscores();
			multipleHighscores.betterScores = new List<MultipleHighscores.Score>();
			multipleHighscores.worseScores = new List<MultipleHighscores.Score>();
			// Each entry is read as a dictionary; fields the entry lacks fall back to defaults:
			// score and attempts become 0, and the strings and secondaryScore become null.
			var betterScores = responseData.GetValue<List<object>>("betterScores", null);
			foreach (var score in betterScores)
			{
				var valueAsDict = score as Dictionary<string, object>;

				var newScore = new MultipleHighscores.Score()
								   {
									   facebookId = valueAsDict.GetValue<string>("facebookId", null),
									   twitterId = valueAsDict.GetValue<string>("twitterId", null),
									   twitterHandle = valueAsDict.GetValue<string>("twitterHandle", null),
									   userId = valueAsDict.GetValue<string>("userId", null),
									   opponentUserId = valueAsDict.GetValue<string>("opponentUserId", null),
									   name = valueAsDict.GetValue<string>("name", null),
									   username = valueAsDict.GetValue<string>("username", null),
									   firstName = valueAsDict.GetValue<string>("firstName", null),
									   lastName = valueAsDict.GetValue<string>("lastName", null),
									   score = valueAsDict.GetValue<long>("score", 0),
									   secondaryScore = valueAsDict.GetValue<long?>("secondaryScore", null),
									   attempts = valueAsDict.GetValue<long>("attempts", 0),
								   };
				multipleHighscores.betterScores.Add(newScore);
			}
			// Same mapping as the better list, for scores below the reference.
			var worseScores = responseData.GetValue<List<object>>("worseScores", null);
			foreach (var score in worseScores)
			{
				var valueAsDict = score as Dictionary<string, object>;

				var newScore = new MultipleHighscores.Score()
								   {
									   facebookId = valueAsDict.GetValue<string>("facebookId", null),
									   twitterId = valueAsDict.GetValue<string>("twitterId", null),
									   twitterHandle = valueAsDict.GetValue<string>("twitterHandle", null),
									   userId = valueAsDict.GetValue<string>("userId", null),
									   opponentUserId = valueAsDict.GetValue<string>("opponentUserId", null),
									   name = valueAsDict.GetValue<string>("name", null),
									   username = valueAsDict.GetValue<string>("username", null),
									   firstName = valueAsDict.GetValue<string>("firstName", null),
									   lastName = valueAsDict.GetValue<string>("lastName", null),
									   score = valueAsDict.GetValue<long>("score", 0),
									   secondaryScore = valueAsDict.GetValue<long?>("secondaryScore", null),
									   attempts = valueAsDict.GetValue<long>("attempts", 0),
								   };
				multipleHighscores.worseScores.Add(newScore);
			}
			return multipleHighscores;
		}

		/// <summary>
		/// Records the board and both counts with the data; CreateItemFromDictionary compares only
		/// boardId.
		/// </summary>
		protected override Dictionary<string, object> GetAdditionalData()
		{
			var additionalData = new Dictionary<string, object>();
			additionalData["boardId"] = boardId;
			additionalData["betterCount"] = betterCount;
			additionalData["worseCount"] = worseCount;
			return additionalData;
		}

		/// <summary>
		/// The board id is passed through Paths.RemoveInvalidCharacters before it forms
		/// "multiplehighscores_" + id + ".json" in the user cache directory, giving each board its
		/// own file.
		/// </summary>
		private static string GetCacheFilepath(JamManager jamManager, string boardId)
		{
			string cleanBoardId = Paths.RemoveInvalidCharacters(boardId);
			string filepath = System.IO.Path.Combine(jamManager.userCacheDirectory, "multiplehighscores_" + cleanBoardId + ".json");
			return filepath;
		}

		public static void ClearCache()
		{
		}
	}
}
