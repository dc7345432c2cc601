/*
 * Holds one board's in-memory scores, with at most one Highscore per user id. A new score replaces
 * a user's existing entry only if Highscore.CompareTo orders it before that entry. Enumeration
 * yields a sorted copy, so callers never iterate the dictionary directly. lastFetched uses
 * DateTime.MinValue to mean the board has never been fetched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	public partial class Leaderboard : IEnumerable< Highscore >
	{
		public Leaderboard( string boardId )
		{
			this.boardId = boardId;
			this.lastFetched = DateTime.MinValue;
			this.highscores = new Dictionary< string, Highscore >();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		private Dictionary< string, Highscore > highscores;
		public string boardId { get; private set; }
		public DateTime lastFetched { get; set; }

		/// <summary>
		/// Builds a new list on each call and sorts it with Highscore's CompareTo, so changing the
		/// result does not affect the board.
		/// </summary>
		public IList< Highscore > GetSortedList()
		{
			List< Highscore > list = new List< Highscore >( this.highscores.Values );
			list.Sort();
			return list;
		}

		public Highscore GetScore( string userId )
		{
			return this.highscores.ContainsKey( userId ) ? this.highscores[ userId ] : null;
		}

		public void AddScore( Highscore score )
		{
			// A score that compares equal to or after the user's current entry is dropped, so ties
			// keep the older entry.
			if( this.highscores.ContainsKey( score.userId ) && ( score.CompareTo( this.highscores[ score.userId ] ) >= 0 ) )
			{
				return;
			}

			this.highscores[ score.userId ] = score;
		}

		/// <summary>
		/// Logs an error and returns null if the local score does not belong to this board. It also
		/// returns null when the score would not replace the user's entry. Otherwise it stores a
		/// Highscore built from the user's profile and returns it.
		/// </summary>
		public Highscore AddScore( User user, LocalScores.Score score )
		{
			if( !score.boardIds.Contains( this.boardId ) )
			{
				UnityEngine.Debug.LogError( "Wrong boardId" );
				return null;
			}

			if( this.highscores.ContainsKey( user.userId ) && ( score.CompareTo( this.highscores[ user.userId ] ) >= 0 ) )
			{
				return null;
			}

			// Social ids stay null when the user has no Facebook or Twitter credentials.
			string facebookId = user.GetCredentials< FacebookCredentials >() != null ? user.GetCredentials< FacebookCredentials >().facebookId : null;
			string twitterId = user.GetCredentials< TwitterCredentials >() != null ? user.GetCredentials< TwitterCredentials >().twitterId : null;
			string twitterHandle = user.GetCredentials< TwitterCredentials >() != null ? user.GetCredentials< TwitterCredentials >().twitterHandle : null;
			this.highscores[ user.userId ] = new Highscore( user.userId, facebookId, twitterId, twitterHandle, user.name, user.username, score.score, score.secondaryScore );
			return this.highscores[ user.userId ];
		}

		public bool RemoveScore( string userId )
		{
			return this.highscores.Remove( userId );
		}

		public IEnumerator< Highscore > GetEnumerator()
		{
			return this.GetSortedList().GetEnumerator();
		}

		public int Count { get { return this.highscores.Count; } }

		public bool isFetched { get { return this.lastFetched != DateTime.MinValue; } }
		public string cursor;
		public bool didInsertLocalScore;
	}
}
