/*
 * One leaderboard entry with a main score and a secondary score that breaks ties. GetHighscores
 * requests "gethighscores" for a list of boards. It parses each returned entry, stores it in a
 * static cache keyed by board id and passes the list to onSuccess. It returns right away with
 * whatever the cache holds for the requested boards at that moment.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The highscore class contains a user, a score, and a secondary score to break
	/// ties.
	/// </summary>
	public class Highscore : IComparable<Highscore>
	{
		public string boardId { get; private set; }
		public string userId { get; private set; }
		public string facebookId { get; private set; }
		public string twitterId { get; private set; }
		public string twitterHandle { get; private set; }
		public string name;
		public string username;
		public long score { get; private set; }
		public long? secondaryScore { get; private set; }
		public long attempts { get; private set; }
		public bool isFriend;

		/// <summary>
		/// Used only by the response parser; its object initializer can set the private setters.
		/// </summary>
		private Highscore()
		{
		}

		/// <summary>
		/// This constructor leaves boardId null and attempts at 0.
		/// </summary>
		public Highscore(String userId, String facebookId, String twitterId, String twitterHandle,
			String name, String username, long score, long? secondaryScore = null)
		{
			this.userId = userId;
			this.facebookId = facebookId;
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.name = name;
			this.username = username;
			this.score = score;
			this.secondaryScore = secondaryScore;
		}

		/// <summary>
		/// Higher values compare as greater. A missing secondary score counts as 0. For example,
		/// 100/null against 100/5 compares 0 to 5 and returns -1.
		/// </summary>
		public int CompareTo(Highscore otherHighscore)
		{
			int comparison = this.score.CompareTo(otherHighscore.score);
			if (comparison == 0)
			{
				// It's a tie! Let's break it with the secondary score!
				comparison = (this.secondaryScore ?? 0).CompareTo(otherHighscore.secondaryScore ?? 0);
			}
			return comparison;
		}

		// boardId => highscore
		private static Dictionary<String, Highscore> cachedHighscores = new Dictionary<String, Highscore>();

		/// <summary>
		/// The overloads pass a null userId and a null failure callback on to the full version.
		/// </summary>
		public static List<Highscore> GetHighscores(AuthenticatedClient client,
			List<String> boardIds, Action<List<Highscore>> onSuccess)
		{
			return Highscore.GetHighscores(client, boardIds, onSuccess, null);
		}

		public static List<Highscore> GetHighscores(AuthenticatedClient client,
			List<String> boardIds, Action<List<Highscore>> onSuccess, Action<ResponseStatus, String> onFailed)
		{
			return Highscore.GetHighscores(client, boardIds, null, onSuccess, onFailed);
		}

		public static List<Highscore> GetHighscores(AuthenticatedClient client,
			List<String> boardIds, String userId,
			Action<List<Highscore>> onSuccess, Action<ResponseStatus, String> onFailed)
		{
			IDictionary<String, object> requestData = new Dictionary<String, object>();
			requestData["boardIds"] = boardIds;
			// A null userId is still sent as a key with a null value.
			requestData["userId"] = userId;
			client.SendRequest("gethighscores", requestData,
				(responseData, success, status) =>
			{
				if (!success)
				{
					if (onFailed != null)
					{
						// When the failure response has no errorMessage, a placeholder text is
						// used instead.
						String message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
						onFailed(status, message);
					}
					return;
				}

				// Parse the response data...
				List<object> highscoreEntriesArray = responseData.GetRequiredValue<List<object>>("highscores");
				List<Highscore> loadedHighscores = new List<Highscore>();
				foreach (var highscoreData in highscoreEntriesArray)
				{

					// Each entry is cast to a string-keyed dictionary; a missing score or attempts
					// value becomes 0, and a missing secondary score stays null.
					Dictionary<String, object> highscoreObject = (Dictionary<String, object>)highscoreData;

					Highscore highscore = new Highscore()
					{
						boardId = highscoreObject.GetRequiredValue<String>("boardId"),
						score = highscoreObject.GetValue<long>("score", 0),
						secondaryScore = highscoreObject.GetValue<long?>("secondaryScore", null),
						attempts = highscoreObject.GetValue<long>("attempts", 0)
					};

					// The cache is keyed only by board id, so the newest entry for a board
					// replaces any earlier one.
					Highscore.cachedHighscores[highscore.boardId] = highscore;

					loadedHighscores.Add(highscore);
				}

				onSuccess(loadedHighscores);
			});

			// Cached entries keep the order of boardIds and skip boards that were never loaded.
			// For example, with [a, b] and only a cached, the result is [a's entry].
			List<Highscore> cachedScores = new List<Highscore>();
			foreach (String boardId in boardIds)
			{
				if (Highscore.cachedHighscores.ContainsKey(boardId))
				{
					cachedScores.Add(Highscore.cachedHighscores[boardId]);
				}
			}

			return cachedScores;
		}
	}
}
