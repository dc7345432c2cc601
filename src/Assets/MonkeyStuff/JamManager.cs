/*
 * Keeps the jam-mode client state for one user: the current round cache, the division and premium
 * helpers, per-board score caches, on-disk folders, and score, email and attempt uploads. Each
 * Get*Cached* method creates its cache on the first request for a board id and returns that same
 * object afterwards. Callers flag new attempts with SetAttemptsDirty, and each Poll pushes them to
 * the server at most once every ten seconds, with one request in flight at a time. Poll also
 * drives the division, premium and attempt-upload clients, so it has to be called every tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	public class JamManager : Pollable
	{
		/// <summary>
		/// Minimum gap between attempt uploads, used as the throttle in SendAttemptsIfDirty.
		/// </summary>
		private const float secondsBetweenAttemptsUploads = 10f;

		private User user;
		public CachedJamRound cachedJamRound;
		/// <summary>
		/// Non-null only while an attempts upload is in flight; it doubles as the lock that stops a
		/// second upload from starting.
		/// </summary>
		private Client attemptsClient;
		/// <summary>
		/// These four maps hold one cache object per board id, created lazily and kept for the life
		/// of this manager.
		/// </summary>
		private Dictionary<string, CachedMultipleHighscores> cachedMultipleHighscores;
		private Dictionary<string, CachedBetterHighscore> cachedBetterHighscores;
		private Dictionary<string, CachedBoardRanks> cachedBoardRanks;
		private Dictionary<string, CachedBoardLeaders> cachedBoardLeaders;

		/// <summary>
		/// MinValue means no upload has happened yet, so the first dirty poll is never throttled.
		/// </summary>
		private DateTime lastAttemptsUpload = DateTime.MinValue;
		private bool attemptsDirty = false;

		public JamManager( string game, string platform, string protocolVersion, User user )
		{
			this.user = user;
			this.jamDivision = new JamDivision( this );
			// The round cache is rooted in this user's cache folder, so each user id keeps its own
			// cached round.
			this.cachedJamRound = new CachedJamRound( this.userCacheDirectory, !DebugSettings.instance.useRawUserFiles );
			this.cachedMultipleHighscores = new Dictionary<string, CachedMultipleHighscores>();
			this.cachedBetterHighscores = new Dictionary<string, CachedBetterHighscore>();
			this.cachedBoardRanks = new Dictionary<string, CachedBoardRanks>();
			this.cachedBoardLeaders = new Dictionary<string, CachedBoardLeaders>();
			this.premiumJam = new PremiumJam( this );
		}

		public JamRound jamRound { get { return this.cachedJamRound.Get(); } }
		public JamDivision jamDivision { get; private set; }
		public PremiumJam premiumJam { get; private set; }

		/// <summary>
		/// Root jam cache folder under the app's temporary data path. Each access calls
		/// Directory.CreateDirectory, which does nothing if the folder already exists, so callers
		/// can write into the returned path straight away.
		/// </summary>
		public static string CacheDirectory {
			get
			{
				string path = Path.Combine( Paths.AppTemporaryDataPath, "Jam" );
				Directory.CreateDirectory( path );
				return path;
			}
		}
		public static string TrackDirectory {
			get
			{
				string path = Path.Combine( JamManager.CacheDirectory, "Tracks" );
				Directory.CreateDirectory( path );
				return path;
			}
		}
		public static string ReplayDirectory {
			get
			{
				string path = Path.Combine( JamManager.CacheDirectory, "Replays" );
				Directory.CreateDirectory( path );
				return path;
			}
		}

		/// <summary>
		/// Per-user folder named after the user id with invalid path characters removed, so two ids
		/// that differ only in such characters share one folder.
		/// </summary>
		public string userCacheDirectory {
			get
			{
				string folder = Paths.RemoveInvalidCharacters( this.user.userId );
				string path = Path.Combine( JamManager.CacheDirectory, folder );
				Directory.CreateDirectory( path );
				return path;
			}
		}

		public string userPersistentDirectory {
			get
			{
				string folder = Paths.RemoveInvalidCharacters( this.user.userId );
				string path = Path.Combine( Paths.DocumentsPath, Path.Combine( "Jam", folder ) );
				Directory.CreateDirectory( path );
				return path;
			}
		}

		/// <summary>
		/// The better/worse counts matter only on the first call for a board id; later calls return
		/// the existing cache whatever counts they pass.
		/// </summary>
		public CachedMultipleHighscores GetCachedMultipleHighscore( string boardId, int betterCount, int worseCount )
		{
			CachedMultipleHighscores cached;
			if( this.cachedMultipleHighscores.TryGetValue( boardId, out cached ) )
			{
				return cached;
			}

			cached = new CachedMultipleHighscores( this, boardId, betterCount, worseCount );
			this.cachedMultipleHighscores.Add( boardId, cached );
			return cached;
		}

		public CachedBetterHighscore GetCachedBetterHighscore( string boardId )
		{
			CachedBetterHighscore cached;
			if( this.cachedBetterHighscores.TryGetValue( boardId, out cached ) )
			{
				return cached;
			}

			cached = new CachedBetterHighscore( this, boardId );
			this.cachedBetterHighscores.Add( boardId, cached );
			return cached;
		}

		public CachedBoardRanks GetCachedBoardRanks( string boardId )
		{
			CachedBoardRanks cached;
			if( this.cachedBoardRanks.TryGetValue( boardId, out cached ) )
			{
				return cached;
			}

			cached = new CachedBoardRanks( this, new string[] { boardId } );
			this.cachedBoardRanks.Add( boardId, cached );
			return cached;
		}

		public CachedBoardLeaders GetCachedBoardLeaders( string boardId )
		{
			CachedBoardLeaders cached;
			if( this.cachedBoardLeaders.TryGetValue( boardId, out cached ) )
			{
				return cached;
			}

			cached = new CachedBoardLeaders( this, new string[] { boardId } );
			this.cachedBoardLeaders.Add( boardId, cached );
			return cached;
		}

		/// <summary>
		/// Returns null if either id is null or empty. Example: board "b1" and user "u2" give
		/// ReplayDirectory/replay_b1_u2.msm2.
		/// </summary>
		public string GetCachedReplayPath( string boardId, string userId )
		{
			if( string.IsNullOrEmpty( boardId ) || string.IsNullOrEmpty( userId ) )
			{
				return null;
			}

			string cleanedBoardId = Paths.RemoveInvalidCharacters( boardId );
			string cleanedUserId = Paths.RemoveInvalidCharacters( userId );
			return Path.Combine( JamManager.ReplayDirectory, "replay_" + cleanedBoardId + "_" + cleanedUserId + ".msm2" );
		}

		public void SetAttemptsDirty()
		{
			this.attemptsDirty = true;
		}

		/// <summary>
		/// Returns early, in this order, if an upload is already running, if nothing is dirty, if
		/// the throttle window has not passed, or if no round is loaded.
		/// </summary>
		private void SendAttemptsIfDirty()
		{
			if( this.attemptsClient != null )
			{
				return;
			}

			if( !this.attemptsDirty )
			{
				return;
			}

			DateTime now = DateTime.UtcNow;
			if( TimeUtil.IsUpToDate( now, this.lastAttemptsUpload, JamManager.secondsBetweenAttemptsUploads ) )
			{
				return;
			}

			JamRound round = this.jamRound;
			if( round == null )
			{
				return;
			}

			// The timestamp is set before sending, so a failed request also waits the full
			// interval before the next try.
			this.lastAttemptsUpload = now;

			long[] attemptsSinceLastUpdate = new long[ round.levels.Length ];
			long defeatedPlayersSinceLastUpdate = 0;
			for( int i = 0; i < round.levels.Length; i++ )
			{
				// Snapshot of the attempts not yet uploaded for each level, indexed like
				// round.levels so the success callback can credit the same counts.
				attemptsSinceLastUpdate[ i ] = MonoSingleton< PrivateProfile >.instance.attempts.GetNotUploadedAttempts( round.levels[ i ].CreateTrackDescriptor() );
			}

			this.attemptsClient = MonoSingleton< TurboNet >.instance.InstantiateAuthenticatedClient();

			var parameters = new Dictionary< string, object >();
			parameters[ "roundId" ] = round.id;
			parameters[ "attemptsSinceLastUpdate" ] = attemptsSinceLastUpdate;
			parameters[ "defeatedPlayersSinceLastUpdate" ] = defeatedPlayersSinceLastUpdate;
			this.attemptsClient.SendRequest( "jam/updateroundstats", parameters, ( response, success, status ) =>
			{
				// Clearing the client lets the next poll start a new upload whether this one
				// succeeded or not.
				this.attemptsClient = null;

				if( success )
				{
					// Only on success are the snapshotted counts marked as uploaded and saved. The
					// dirty flag stays set on failure, so a later poll sends again.
					for( int i = 0; i < round.levels.Length; i++ )
					{
						MonoSingleton< PrivateProfile >.instance.attempts.IncreaseUploadedAttempts( round.levels[ i ].CreateTrackDescriptor(), attemptsSinceLastUpdate[ i ] );
					}

					MonoSingleton< PrivateProfile >.instance.Save();
					this.attemptsDirty = false;
				}
			} );
		}

		/// <summary>
		/// Throws if no round is loaded. It returns the client, which the caller has to poll so the
		/// request can finish. On failure, onFailed receives the server's errorMessage, or a fixed
		/// placeholder text if there is none.
		/// </summary>
		public Pollable RegisterEmail( string email, bool subscribeToSponsor, Action onSuccess = null, Action< string > onFailed = null )
		{
			var round = this.jamRound;
			if( round == null )
			{
				throw new Exception( "Unable to register email, no jamround available" );
			}

			AuthenticatedClient client = MonoSingleton< TurboNet >.instance.InstantiateAuthenticatedClient();

			var parameters = new Dictionary< string, object >();
			parameters[ "email" ] = email;
			parameters[ "roundId" ] = round.id;
			parameters[ "subscribeToSponsor" ] = subscribeToSponsor;
			client.SendRequest( "jam/registeremail", parameters, ( responseData, success, status ) =>
			{
				if( success )
				{
					if( onSuccess != null )
					{
						onSuccess();
					}
				}
				else if( onFailed != null )
				{
					onFailed( responseData.GetValue( "errorMessage", "MISSING ERROR MESSAGE!" ) );
				}
			} );

			return client;
		}

		/// <summary>
		/// Throws if there is no round or if the board id matches none of its levels. Otherwise it
		/// queues the level score on every board derived from the player's nation, region and
		/// division.
		/// </summary>
		public void SendHighscore( TrackDescriptor trackDesc, string blobPath, long score )
		{
			var round = this.jamRound;
			if( round == null )
			{
				throw new Exception( "Unable to send highscore, no jamround available" );
			}

			var level = this.jamRound.GetLevelByBoardId( trackDesc.boardId.id );
			if( level == null )
			{
				throw new Exception( string.Format( "Unable to send highscore, no jam level corresponds to boardId '{0}'", trackDesc.boardId ) );
			}

			var profile = PublicProfile.GetMe();
			Nation nation = profile.nation;
			Region region = profile.region;

			var customProperties = new Dictionary<string, string>();
			TurboNet.SetNationProperties( customProperties, nation, region );

			var levelBoardIds = level.boardId.GetBoardIdList( nation, region, this.jamDivision.division );
			var levelBoardNames = level.boardId.GetBoardNameList( level.name, nation, region, this.jamDivision.name );
			MonoSingleton< TurboNet >.instance.AddScore( levelBoardIds, levelBoardNames, blobPath, score, null, null, customProperties, false );

			// The combined round score is only submitted when every level has a positive score.
			// With level scores 100, 200 and 0 it is 0, so only the level boards get the new
			// score.
			long combinedScore = round.GetCombinedScore();
			if( combinedScore > 0L )
			{
				var roundBoardIds = round.boardId.GetBoardIdList( nation, region, this.jamDivision.division );
				var roundBoardNames = round.boardId.GetBoardNameList( round.name, nation, region, this.jamDivision.name );
				MonoSingleton< TurboNet >.instance.AddScore( roundBoardIds, roundBoardNames, null, combinedScore, null, null, customProperties, false );
			}

			// Saved once, after both AddScore calls have queued their entries.
			MonoSingleton< TurboNet >.instance.SaveScores();
		}

		/// <summary>
		/// SendAttemptsIfDirty runs before the client poll, so an upload created in this tick is
		/// also polled in this tick.
		/// </summary>
		public void Poll()
		{
			this.jamDivision.Poll();
			this.premiumJam.Poll();
			this.SendAttemptsIfDirty();

			if( this.attemptsClient != null )
			{
				this.attemptsClient.Poll();
			}
		}
	}
}
