/*
 * Defines two data types: a cached pair of highscore lists and the table of nations.
 * MultipleHighscores holds the scores above and below the player. It compares equal when both
 * lists match entry by entry, and Score compares every field. Nation builds a static list and an
 * id lookup from a bundled CSV the first time nations or GetNation is used. Region.LoadRegions
 * then attaches each nation's regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using ModestTree;
using Drasania.Net;
using UnityEngine;

namespace Drasania.Net {
	public class MultipleHighscores : CachedItem<MultipleHighscores>
	{
		public class Score : IEquatable<Score>
		{
			public string facebookId { get; internal set; }
			public string twitterId { get; internal set; }
			public string twitterHandle { get; internal set; }
			public string userId { get; internal set; }
			public string opponentUserId { get; internal set; }
			public string name { get; internal set; }
			public string username { get; internal set; }
			public string firstName { get; internal set; }
			public string lastName { get; internal set; }
			public long score { get; internal set; }
			public long? secondaryScore { get; internal set; }
			public long attempts { get; internal set; }

			/// <summary>
			/// The profile's name is taken from username, not from name.
			/// </summary>
			public Profile ToProfile() {
				return new Profile {
					userId = userId,
					name = username,
					facebookId = facebookId,
					twitterId = twitterId,
					twitterHandle = twitterHandle
				};
			}

			/// <summary>
			/// Every stored field is compared, so two scores for the same user with different
			/// attempts are unequal.
			/// </summary>
			public bool Equals(Score other)
			{
				return facebookId == other.facebookId &&
					twitterId == other.twitterId &&
					twitterHandle == other.twitterHandle &&
					userId == other.userId &&
					opponentUserId == other.opponentUserId &&
					name == other.name &&
					username == other.username &&
					firstName == other.firstName &&
					lastName == other.lastName &&
					score == other.score &&
					secondaryScore == other.secondaryScore &&
					attempts == other.attempts;
			}
		}

		public List<Score> betterScores { get; internal set; }
		public List<Score> worseScores  { get; internal set; }

		/// <summary>
		/// Both lists are compared with IsContentEqual; the result is false if either pair differs.
		/// </summary>
		public override bool Equals(MultipleHighscores other) {
            bool equals = true;
            equals &= betterScores.IsContentEqual(other.betterScores);
            equals &= worseScores.IsContentEqual(other.worseScores);
            return equals;
		}
	}
	
	[Serializable]
	public class Nation {
		private Dictionary<string, Region> regionsById;

		private Nation(string id, string name, string nativeName) {
			LoadNations();
			this.id = id;
			this.name = name;
			this.nativeName = nativeName;
			this.regions = new List<Region>();
			this.regionsById = new Dictionary<string, Region>();
		}
		
		public string id {
			get;
			private set;
		}

		public string name {
			get;
			private set;
		}

		public string nativeName {
			get;
			private set;
		}
		
		public List<Region> regions {
			get;
			private set;
		}
		
		private static List<Nation> m_nations;
		public static List<Nation> nations {
			get {
				if (m_nations == null) {
					LoadNations();
				}
				return m_nations;
			}
		}

		private static string NationsPath {
			get {
				return Path.Combine(Paths.AppContentDataPath, "TurboNet/Nations.csv");
			}
		}
		
		/// <summary>
		/// A null or empty id returns null without logging; an unknown id logs an error and also
		/// returns null.
		/// </summary>
		public static Nation GetNation(string id) {
			LoadNations();
			Nation nation = null;
			if (!string.IsNullOrEmpty(id) && !nationsById.TryGetValue(id, out nation)) {
				Debug.LogError("Unknown nation id=" + id);
			}
			return nation;
		}
		
		/// <summary>
		/// Follows the same rule as GetNation, looked up among the regions added through AddRegion.
		/// </summary>
		public Region GetRegion(string id) {
			Region region = null;
			if (!string.IsNullOrEmpty(id) && !regionsById.TryGetValue(id, out region)) {
				Debug.LogError("Unknown region id=" + id);
			}
			return region;
		}

		public void AddRegion(Region region) {
			this.regions.Add(region);
			// Dictionary.Add throws when this nation already has a region with the same id.
			this.regionsById.Add(region.id, region);
		}
		
		private static Dictionary<string, Nation> nationsById;
		
		private static void LoadNations() {
			// Loading runs once; m_nations stays set afterwards, so later calls return at once.
			if (m_nations != null) {
				return;
			}
			
			Debug.Log("Loading Nations.");
			// 250 is only an initial capacity; the file may hold more or fewer rows.
			m_nations = new List<Nation>(250);
			nationsById = new Dictionary<string, Nation>(250);
			
			string[] componentsBuf = new string[3];
			
			using (var reader = new CSVReader(NationsPath)) {
				while (reader.ReadNextLine(componentsBuf)) {
					Nation nation = new Nation(/*id*/componentsBuf[0], /*name*/componentsBuf[1], /*native name*/componentsBuf[2]);
					m_nations.Add(nation);
					// A nation id repeated in the CSV throws here.
					nationsById.Add(nation.id, nation);
				}
			}
			// Regions are attached only after every nation exists, because each region row looks
			// up its nation by id.
			Region.LoadRegions(nationsById);
		}
		
		public override string ToString() {
			return name;
		}
	}
}
