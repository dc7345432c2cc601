/*
 * Plain data classes for challenges, their results, finish results, opponent users and levels,
 * filled by deserialization, where OptionalField marks fields that serialized data may omit.
 * Challenge also derives values from its own fields: the remaining time from added and used time,
 * the modification time from a millisecond field, and whether a waiting challenge may be poked,
 * using the server clock from TimeUtil. Poke and CanPoke share modificationDateMilli, so a poke
 * resets the waiting period that CanPoke measures.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

namespace Drasania.Net
{
	public class ChallengePage
	{
		[OptionalField]
		public string nextPageCursor;

		public List<Challenge> challenges;
	}

	public class ChallengeResults
	{
		public string boardId;

		public string level;

		/// <summary>
		/// Nullable, so a missing score stays distinct from a score of zero.
		/// </summary>
		[OptionalField]
		public long? myScore;

		[OptionalField]
		public long? mySecondaryScore;

		[OptionalField]
		public string myTaunt;

		[OptionalField]
		public long? opponentScore;

		[OptionalField]
		public long? opponentSecondaryScore;

		[OptionalField]
		public string opponentTaunt;

		public string opponentUserId;
	}

	public class FinishChallengeResult
	{
		[OptionalField]
		public string rewardId;

		[OptionalField]
		public bool deleted;
	}

	public class Challenge
	{
		public const string randomOpponentName = "Random";

		public string challengeId;

		[OptionalField]
		public string previousChallengeId;

		[OptionalField]
		public User opponent;

		public bool isCreator;

		[OptionalField]
		public float bonusMultiplier;

		public Status status;
		public string level;
		public string boardId;

		[OptionalField]
		public string rewardId;

		[OptionalField]
		public string myTaunt;

		[OptionalField]
		public string opponentTaunt;

		[OptionalField]
		public bool areMutualFollowers;

		public long modificationDateMilli;

		public float timeUsed;
		public float timeAdded;
		public long wins;
		public long draws;
		public long losses;

		public Challenge()
		{
		}

		/// <summary>
		/// timeStart is stored as timeAdded while timeUsed stays 0, so timeLeft starts equal to
		/// timeStart; fields not passed in, such as taunts, bonusMultiplier and
		/// modificationDateMilli, keep their defaults.
		/// </summary>
		public Challenge(string id, string previousChallengeId, string boardId, string rewardId, User opponent, Status status, float timeStart, long wins, long draws, long losses, string level, bool isCreator)
		{
			this.challengeId = id;
			this.previousChallengeId = previousChallengeId;
			this.boardId = boardId;
			this.rewardId = rewardId;
			this.opponent = opponent;
			this.status = status;
			this.timeAdded = timeStart;
			this.wins = wins;
			this.draws = draws;
			this.losses = losses;
			this.level = level;
			this.isCreator = isCreator;
		}

		public DateTime modificationDate
		{
			get
			{
				return TimeUtil.ServerMillisToDateTime(modificationDateMilli);
			}
		}

		/// <summary>
		/// Budget minus usage, for example 60 added and 45 used gives 15; the result goes negative
		/// if usage exceeds the budget.
		/// </summary>
		public float timeLeft
		{
			get
			{
				return timeAdded - timeUsed;
			}
		}

		/// <summary>
		/// The server time is nullable, so the difference is null and the answer is false when that
		/// time is unknown; modified at 10:00 with server time 13:59 gives 3.98 hours and false,
		/// while 14:00 gives true.
		/// </summary>
		public bool CanPoke()
		{
			if (status == Status.WaitingForOpponent && opponent != null)
			{
				var timeDiff = TimeUtil.serverTimeAccurate - modificationDate;
				return timeDiff != null && timeDiff.Value.TotalHours >= 4;
			}
			return false;
		}

		/// <summary>
		/// Setting the modification time to now makes CanPoke false for the next four hours; when
		/// server time is unknown nothing changes.
		/// </summary>
		public void Poke()
		{
			var serverTimeAccurate = TimeUtil.serverTimeAccurate;
			if (serverTimeAccurate != null)
			{
				modificationDateMilli = TimeUtil.DateTimeToServerMillis(serverTimeAccurate.Value);
			}
		}

		public class User
		{
			public string userId;

			[OptionalField]
			public string facebookId;

			[OptionalField]
			public string twitterId;

			[OptionalField]
			public string twitterHandle;

			public string name;
			public string username;
			public long level;
			public long paragon;
			public double levelProgress;

			public User()
			{
			}

			public User(string userId, string facebookId, string twitterId, string twitterHandle, string name, string username, long level, long paragon, double levelProgress)
			{
				this.userId = userId;
				this.facebookId = facebookId;
				this.twitterId = twitterId;
				this.twitterHandle = twitterHandle;
				this.name = name;
				this.username = username;
				this.level = level;
				this.paragon = paragon;
				this.levelProgress = levelProgress;
			}

			/// <summary>
			/// Note the field swap: name becomes realName and username becomes name.
			/// </summary>
			public Profile ToProfile()
			{
				return new Profile()
				{
					userId = userId,
					facebookId = facebookId,
					twitterId = twitterId,
					twitterHandle = twitterHandle,
					realName = name,
					name = username,
					level = level,
					paragon = paragon,
					levelProgress = levelProgress,
				};
			}
		}

		public enum Status
		{
			None,
			Invited,
			Active,
			WaitingForOpponent,
			Completed,
		}
	}

	public class Level
	{
		public string id;
		public string name;
		public string designer;
		public string filename;

		public static string GetPathFromID(string levelId)
		{
			return Paths.RemoveInvalidCharacters(levelId);
		}

		public string pathInTrackZip
		{
			get
			{
				return GetPathFromID(id);
			}
		}
	}
}
