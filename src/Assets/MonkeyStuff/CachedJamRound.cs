/*
 * Fetches one Jam round into a JSON cache file, either the current round or one given by id, and
 * builds a JamRound with its levels from the response. Open and close times are offsets added to
 * requestTime. GetAdditionalData hands requestTime's ticks to the base cache. When
 * CreateItemFromDictionary receives additionalData, it takes the anchor from those ticks instead
 * of the current server time. The file name and the request path depend on which constructor ran.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Drasania.Net
{
	/// <summary>
	/// A Jam round (the current one, or an earlier one by id) fetched from TurboNet ("jam/getcurrentround",
	/// "jam/getround"). Open and close times come as milliseconds from the request.
	/// </summary>
	public class CachedJamRound : FileCached<JamRound>
	{
		/// <summary>
		/// Anchor for opensInMilli and closesInMilli. It is written by CreateItemFromDictionary, so
		/// GetAdditionalData always reports the anchor of the last parsed round.
		/// </summary>
		private DateTime requestTime;

		/// <summary>
		/// The encrypted flag picks the .msm2 or .json extension and is passed on to the base
		/// cache.
		/// </summary>
		public CachedJamRound(string userCacheDirectory, bool encrypted)
			: base(FileCacheType.JSON, Path.Combine(userCacheDirectory, encrypted ? "round.msm2" : "round.json"), encrypted, true, "jam/getcurrentround")
		{
			staleAfterSeconds = 600f;
			retryAfterSeconds = 7f;
		}

		/// <summary>
		/// The round id is cleaned for the file name but sent unchanged as the roundId request
		/// parameter.
		/// </summary>
		public CachedJamRound(string userCacheDirectory, string roundId, bool encrypted)
			: base(FileCacheType.JSON, Path.Combine(userCacheDirectory, "round-" + Paths.RemoveInvalidCharacters(roundId) + (encrypted ? ".msm2" : ".json")), encrypted, true, "jam/getround")
		{
			staleAfterSeconds = 600f;
			retryAfterSeconds = 7f;
			requestParameters["roundId"] = roundId;
		}

		protected override JamRound CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			// Without additionalData the anchor is TimeUtil.serverTimeIfAvailable; with it, the
			// stored ticks. Example: an anchor of 12:00:00 and a closesInMilli of 90000 give a
			// closeTime of 12:01:30.
			requestTime = additionalData == null ? TimeUtil.serverTimeIfAvailable : new DateTime(additionalData.GetRequiredValue<long>("requestTime"));

			// id, boardId and closesInMilli are required; a missing opensInMilli makes openTime
			// equal to the anchor.
			var round = new JamRound {
				id = responseData.GetRequiredValue<string>("id"),
				name = responseData.GetValue<string>("name", string.Empty),
				roundNumber = responseData.GetValue<long>("roundNumber", 1),
				previousRoundId = responseData.GetValue<string>("previousRoundId", null),
				openTime = requestTime.AddMilliseconds(responseData.GetValue<long>("opensInMilli", 0)),
				closeTime = requestTime.AddMilliseconds(responseData.GetRequiredValue<long>("closesInMilli")),
				boardId = new BoardId(responseData.GetRequiredValue<string>("boardId")),
				attempts = responseData.GetValue<long>("attempts", 0),
				userAttempts = responseData.GetValue<long>("userAttempts", 0),
				players = responseData.GetValue<long>("players", 0),
				premiumRoundsLeft = responseData.GetValue<long>("premiumRoundsLeft", 0),
				starStreak = responseData.GetValue<long>("starStreak", 0),
				eventId = responseData.GetValue<string>("eventId", null)
			};

			// A missing "levels" list throws. An empty one gives a round with no levels.
			List<object> levels = responseData.GetRequiredValue<List<object>>("levels");
			round.levels = new JamRound.Level[levels.Count];
			for (int i = 0; i < levels.Count; i++)
			{
				var level = (IDictionary<string, object>)levels[i];
				// Each level keeps a back reference to its round and its position in the levels
				// array.
				round.levels[i] = new JamRound.Level {
					id = level.GetRequiredValue<string>("id"),
					name = level.GetValue<string>("name", string.Empty),
					designer = level.GetValue<string>("designer", string.Empty),
					boardId = new BoardId(level.GetRequiredValue<string>("boardId")),
					gameMode = level.GetValue<string>("gameMode", null),
					laps = (int)level.GetValue<long>("laps", 1),
					attempts = level.GetValue<long>("attempts", 0),
					environment = level.GetValue<string>("environment", null),
					userAttempts = level.GetValue<long>("userAttempts", 0),
					score = level.GetValue<long>("score", 0),
					secondaryScore = level.GetValue<long?>("secondaryScore", null),
					jamRound = round,
					index = i
				};
			}
			return round;
		}

		protected override Dictionary<string, object> GetAdditionalData()
		{
			var additionalData = new Dictionary<string, object>();
			// The ticks match what the DateTime(long) constructor in CreateItemFromDictionary
			// reads back.
			additionalData["requestTime"] = requestTime.Ticks;
			return additionalData;
		}
	}
}
