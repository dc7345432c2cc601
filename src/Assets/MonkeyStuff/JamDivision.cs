/*
 * Tracks the player's Jam division across rounds. Poll watches jamManager.jamRound. When the round
 * id changes, it calls NinjaUpdateDivision with the ranks kept from the previous round, clears
 * them and saves. It then keeps a CachedBoardRanks for the round's boards refreshed, and the
 * listener's ReadRanks copies the global, division, national and regional ranks into the last*
 * fields. AsDictionary and FromDictionary carry only the division state and the global rank and
 * count. That set is what the file, Merge and the user data hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The player's Jam division: 1 is the best, 11 the one everybody starts in. It follows the player's ranks in
	/// the current round, and when a new round opens the division is set from the global rank reached in the
	/// last one. Kept in a file and, as a Synchronizable, in the user data.
	/// </summary>
	public class JamDivision : Synchronizable, Pollable
	{
		public const int startingDivision = 11;

		private readonly JamManager jamManager;
		private string roundId;
		private CachedBoardRanks roundRanks;
		private FileCacheListener roundRanksListener;

		public int division { get; private set; }
		public int previousDivision { get; private set; }
		/// <summary>
		/// Only NinjaUpdateDivision sets this to true; apart from FromDictionary, this class never
		/// sets it back.
		/// </summary>
		public bool isNewDivision;

		public long? lastGlobalRank;
		public long? lastDivisionRank;
		public long? lastNationalRank;
		public long? lastRegionalRank;
		public long? lastGlobalNumScores;
		public long? lastDivisionNumScores;
		public long? lastNationalNumScores;
		public long? lastRegionalNumScores;

		public JamDivision(JamManager jamManager)
		{
			this.jamManager = jamManager;
			// These defaults apply before the file is read, so a missing or unreadable file leaves
			// the player in the starting division.
			division = previousDivision = startingDivision;
			string path = savePath;
			if (File.Exists(path))
			{
				try
				{
					// FromDictionary restores only the fields AsDictionary writes; the division,
					// national and regional ranks start as null.
					FromDictionary(JSON.LoadFromFile(path));
				}
				catch (Exception e)
				{
					Debug.LogWarning("Could not read the jam division: " + e.Message);
				}
			}
		}

		public string name { get { return "Division " + division; } }

		private string savePath { get { return Path.Combine(jamManager.userPersistentDirectory, "division.json"); } }

		/// <summary>Sets the division from the global rank of the last round: each tenth of the board is a division.</summary>
		public void NinjaUpdateDivision()
		{
			previousDivision = division;
			// Without a global rank, or with zero scores, division stays as it was. isNewDivision
			// is still set, and previousDivision ends up equal to division.
			if (lastGlobalRank.HasValue && lastGlobalNumScores.HasValue && lastGlobalNumScores.Value > 0)
			{
				// This is integer division. Rank 37 of 200 scores gives 10*37/200 = 1, so division
				// 2, and rank 0 gives division 1. Ranks below the count give at most 9, and the
				// clamp caps the result at 10, so this path never yields the starting division 11.
				int tenth = (int)(10 * lastGlobalRank.Value / lastGlobalNumScores.Value);
				division = Mathf.Clamp(1 + tenth, 1, 10);
			}
			isNewDivision = true;
		}

		public void Poll()
		{
			JamRound round = jamManager.jamRound;
			if (round == null)
				return;
			if (roundId != round.id)
			{
				// No update happens for the first round seen, when roundId is still null after a
				// fresh start or Wipe.
				if (roundId != null)
					NinjaUpdateDivision();
				roundId = round.id;
				// Ranks belong to one round, so they are cleared before saving. Setting roundRanks
				// to null makes the block below fetch the new round's ranks.
				lastGlobalRank = lastDivisionRank = lastNationalRank = lastRegionalRank = null;
				lastGlobalNumScores = lastDivisionNumScores = lastNationalNumScores = lastRegionalNumScores = null;
				roundRanks = null;
				Save();
			}
			if (roundRanks == null)
			{
				roundRanks = jamManager.GetCachedBoardRanks(round.boardId.id);
				// The list of boards to ask for comes from the round's board, the player's profile
				// and this JamDivision.
				roundRanks.SetBoardIds(round.boardId.GetBoardIdList(PublicProfile.GetMe(), this).ToArray());
				// The lambda captures this round's boardId, so ReadRanks reads that board even
				// when the listener fires later.
				roundRanksListener = new FileCacheListener((fileStatus, status, errorMessage) => ReadRanks(round.boardId));
			}
			// Refresh is requested with the listener on every Poll, and the listener is polled
			// right after.
			roundRanks.Refresh(roundRanksListener);
			roundRanksListener.Poll();
		}

		private void ReadRanks(BoardId board)
		{
			BoardRankList ranks = roundRanks.Get();
			if (ranks == null)
				return;
			PublicProfile me = PublicProfile.GetMe();
			// A board missing from the list yields a BoardRank with null values, so its rank
			// becomes null instead of throwing.
			BoardRank rank = ranks.GetRankByBoardId(board.id);
			lastGlobalRank = rank.rank;
			lastGlobalNumScores = rank.numberOfScores;
			// Uses the current division, which NinjaUpdateDivision changes only when a new round
			// is seen.
			rank = ranks.GetRankByBoardId(board.GetDivisionId(division));
			lastDivisionRank = rank.rank;
			lastDivisionNumScores = rank.numberOfScores;
			// Regional boards need a nation as well. Without a nation, neither the national nor
			// the regional rank is read, and their earlier values stay.
			if (me.nation != null)
			{
				rank = ranks.GetRankByBoardId(board.GetNationalId(me.nation));
				lastNationalRank = rank.rank;
				lastNationalNumScores = rank.numberOfScores;
				if (me.region != null)
				{
					rank = ranks.GetRankByBoardId(board.GetRegionalId(me.nation, me.region));
					lastRegionalRank = rank.rank;
					lastRegionalNumScores = rank.numberOfScores;
				}
			}
		}

		public string identifier { get { return "jam_division"; } }

		public bool isPublic { get { return true; } }

		public Dictionary<string, object> AsDictionary()
		{
			var dict = new Dictionary<string, object>();
			dict["division"] = (long)division;
			dict["previousDivision"] = (long)previousDivision;
			dict["isNewDivision"] = isNewDivision;
			dict["roundId"] = roundId;
			dict["lastGlobalRank"] = lastGlobalRank;
			dict["lastGlobalNumScores"] = lastGlobalNumScores;
			return dict;
		}

		public void FromDictionary(Dictionary<string, object> dict)
		{
			division = (int)dict.GetValue<long>("division", startingDivision);
			previousDivision = (int)dict.GetValue<long>("previousDivision", division);
			isNewDivision = dict.GetValue<bool>("isNewDivision", false);
			roundId = dict.GetValue<string>("roundId", null);
			lastGlobalRank = dict.GetValue<long?>("lastGlobalRank", null);
			lastGlobalNumScores = dict.GetValue<long?>("lastGlobalNumScores", null);
		}

		/// <summary>Takes the server's copy when it is from another round; true when ours has news for the server.</summary>
		public bool Merge(Dictionary<string, object> dict)
		{
			string remoteRoundId = dict.GetValue<string>("roundId", null);
			// A local copy with no round takes the remote copy whole and reports nothing to send
			// back.
			if (roundId == null && remoteRoundId != null)
			{
				FromDictionary(dict);
				return false;
			}
			// Otherwise the local copy is kept and the result is true when round or division
			// differ. Example: local round A in division 4 against remote round A in division 5
			// gives true.
			return roundId != remoteRoundId || division != (int)dict.GetValue<long>("division", startingDivision);
		}

		public void Save()
		{
			try
			{
				JSON.SaveToFile(savePath, AsDictionary());
			}
			catch (Exception e)
			{
				Debug.LogWarning("Could not save the jam division: " + e.Message);
			}
		}

		public void Wipe()
		{
			// The last* values and isNewDivision are left as they are, and nothing is saved here.
			Paths.DeleteSafely(savePath);
			division = previousDivision = startingDivision;
			roundId = null;
		}
	}
}
