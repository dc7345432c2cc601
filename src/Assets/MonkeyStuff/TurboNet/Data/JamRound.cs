/*
 * Describes one jam round as the client sees it: its schedule, its levels and their stats, the
 * per-user counters, and the board id used for the combined score. A level's score is the lower of
 * the stored score and any local score recorded for its board, where the stored score counts as
 * absent when it is zero or less. The round uses these values to add up a combined score, to work
 * out its phase from server time, and to build a countdown text. The value-based Equals methods
 * let the round cache tell whether a fetched round differs from the one it already holds.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
	public class JamRound : CachedItem< JamRound >
	{
		public enum Phase
		{
			WAITING_TO_OPEN,
			OPEN,
			CLOSED
		}

		/// <summary>
		/// One track in the round. Its track file lives in the shared jam track folder, named after
		/// the cleaned board id.
		/// </summary>
		public class Level : IEquatable< Level >
		{
			public string id;
			public string name;
			public string designer;
			public BoardId boardId;
			public string gameMode;
			public int laps;
			public long attempts;
			public string environment;

			public long userAttempts;
			internal long score;
			internal long? secondaryScore;

			public JamRound jamRound;

			public int index;

			public string trackPath { get { return Path.Combine( JamManager.TrackDirectory, Paths.RemoveInvalidCharacters( boardId.id ) ); } }
			public bool hasTrackFile { get { return File.Exists( this.trackPath ); } }

			public TrackDescriptor CreateTrackDescriptor()
			{
				// An empty environment falls back to "mountain", and rockets are always switched
				// off for jam tracks.
				TrackDescriptor desc = new TrackDescriptor( this, this.trackPath, this.laps, this.name, this.boardId, string.IsNullOrEmpty( this.environment ) ? "mountain" : this.environment );
				desc.allowRockets = false;
				return desc;
			}

			public long GetScore()
			{
				LocalScores.Score localScore = MonoSingleton< TurboNet >.instance.GetLocalScores().FindScore( this.boardId.id );
				if( localScore != null )
				{
					// The local score wins when the stored score is missing (zero or less) or is
					// strictly lower than the stored one. Stored 5000 and local 4800 gives 4800.
					if( ( this.score <= 0 ) || ( localScore.score < this.score ) )
					{
						return localScore.score;
					}
				}

				return this.score;
			}

			public string GetScoreText()
			{
				return RaceTimeUtil.FormatScore( this.GetScore(), "N/A" );
			}

			public bool Equals( Level other )
			{
				return ( this.id == other.id )
				       && (this.name == other.name)
				       && (this.designer == other.designer)
				       && (this.boardId.id == other.boardId.id)
				       && (this.gameMode == other.gameMode)
				       && (this.laps == other.laps)
				       && (this.attempts == other.attempts)
				       && (this.userAttempts == other.userAttempts)
				       && (this.score == other.score)
				       && (this.secondaryScore.GetValueOrDefault() == other.secondaryScore.GetValueOrDefault())
				       && (this.secondaryScore.HasValue == other.secondaryScore.HasValue)
				       && ( this.index == other.index );
			}
		}

		public string id;
		public string name;
		public long roundNumber;
		public string previousRoundId;
		public DateTime openTime;
		public DateTime closeTime;
		public Level[] levels;
		public BoardId boardId;
		public long attempts;
		public long userAttempts;
		public long players;
		public long premiumRoundsLeft;
		public long starStreak;
		public string eventId;

		public bool hasPremium { get { return this.premiumRoundsLeft > 0; } }

		/// <summary>
		/// True from closeTime onward, the same boundary at which GetPhaseFromCurrentTime switches
		/// to CLOSED.
		/// </summary>
		public bool isClosed { get { return TimeUtil.serverTimeIfAvailable >= this.closeTime; } }

		public Level GetLevelByBoardId( string boardId )
		{
			return this.levels.FirstOrDefault( level => level.boardId.id == boardId );
		}

		/// <summary>
		/// Returns 0 as soon as any level has no positive score, so a partial round never produces
		/// a combined total.
		/// </summary>
		public long GetCombinedScore()
		{
			long combinedScore = 0;
			for( int i = 0; i < this.levels.Length; i++ )
			{
				long levelScore = this.levels[ i ].GetScore();
				if( levelScore <= 0 )
				{
					return 0L;
				}

				combinedScore += levelScore;
			}

			return combinedScore;
		}

		/// <summary>
		/// Boundaries: exactly at openTime the phase is OPEN, and exactly at closeTime it is
		/// CLOSED.
		/// </summary>
		public Phase GetPhaseFromCurrentTime()
		{
			DateTime serverTime = TimeUtil.serverTimeIfAvailable;
			if( serverTime < this.openTime )
			{
				return Phase.WAITING_TO_OPEN;
			}

			if( serverTime < this.closeTime )
			{
				return Phase.OPEN;
			}

			return Phase.CLOSED;
		}

		/// <summary>
		/// Cache for GetJamTimeText: the text is rebuilt only when the computed minute count
		/// differs from this field.
		/// </summary>
		private int minutesLeftInRound = -1;
		private string jamTimeText = string.Empty;
		public string GetJamTimeText( bool isCurrentRound )
		{
			if( !isCurrentRound )
			{
				return "This round has ended";
			}

			string prefix = string.Empty;
			DateTime endTime;

			DateTime serverTime = TimeUtil.serverTimeIfAvailable;
			if( serverTime < this.openTime )
			{
				prefix = "Next round will begin in";
				endTime = this.openTime;
			}
			else if( serverTime < this.closeTime )
			{
				prefix = "Next round will begin in";
				endTime = this.closeTime;
			}
			else
			{
				return "Waiting for next round to start...";
			}

			// The remaining time is rounded up to whole minutes and split into days, hours and
			// minutes, and at most the two largest non-zero units are shown. Example: 1590.2
			// minutes becomes 1591, which gives 1 day, 2 hours and 31 minutes, displayed as "1
			// days 2 hours".
			int minutesLeft = Mathf.CeilToInt( (float)( endTime - serverTime ).TotalMinutes );
			if( minutesLeft != this.minutesLeftInRound )
			{
				int days = minutesLeft / 1440;
				minutesLeft -= days * 1440;
				int hours = minutesLeft / 60;
				minutesLeft -= hours * 60;
				int minutes = minutesLeft % 60;

				if( days > 0 )
				{
					if( hours > 0 )
					{
						this.jamTimeText = string.Format( "{0}: {1} days {2} hours", prefix, days, hours );
					}
					else
					{
						this.jamTimeText = string.Format( "{0}: {1} days", prefix, days );
					}
				}
				else if( hours > 0 )
				{
					if( minutes > 0 )
					{
						this.jamTimeText = string.Format( "{0}: {1} hours {2} minutes", prefix, hours, minutes );
					}
					else
					{
						this.jamTimeText = string.Format( "{0}: {1} hours", prefix, hours );
					}
				}
				else
				{
					this.jamTimeText = string.Format( "{0}: {1} minutes", prefix, minutes );
				}

				this.minutesLeftInRound = minutesLeft;
			}

			return this.jamTimeText;
		}

		public override bool Equals( JamRound other )
		{
			bool result =
				( this.id == other.id )
				&& (this.name == other.name)
				&& (this.roundNumber == other.roundNumber)
				&& (this.previousRoundId == other.previousRoundId)
				&& (this.openTime == other.openTime)
				&& (this.boardId.id == other.boardId.id)
				&& (this.attempts == other.attempts)
				&& (this.userAttempts == other.userAttempts)
				&& (this.players == other.players)
				&& ( this.premiumRoundsLeft == other.premiumRoundsLeft )
				&& (this.starStreak == other.starStreak);

			// Level arrays have to match under IsContentEqual as well as the scalar fields.
			result &= this.levels.IsContentEqual( other.levels );

			return result;
		}
	}
}
