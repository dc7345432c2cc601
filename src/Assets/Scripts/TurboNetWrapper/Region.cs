/*
 * Describes a region within a nation and loads every region from a bundled CSV file into its
 * nation.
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
	[Serializable]
	public class Region {
		public Region (string id, string name, string nativeName) {
			this.id = id;
			this.name = name;
			this.nativeName = nativeName;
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

		private static string RegionsPath {
			get {
				return Path.Combine(Paths.AppContentDataPath, "TurboNet/Regions.csv");
			}
		}

		/// <summary>
		/// Reads rows of country code, id, name and native name. Consecutive rows for the same
		/// country reuse the last nation and skip the lookup. An unknown country code throws
		/// KeyNotFoundException from the indexer, and a region id repeated within one nation throws
		/// from AddRegion.
		/// </summary>
		public static void LoadRegions(Dictionary<string, Nation> nations) {
			Debug.Log("Loading Regions.");
			
			Nation lastNationAdded = null;
			string[] componentsBuf = new string[4];
			
			using (var reader = new CSVReader(RegionsPath)) {
				while (reader.ReadNextLine(componentsBuf)) {
					string countryCode = componentsBuf[0];
					Region region = new Region(/*id*/componentsBuf[1], /*name*/componentsBuf[2], /*native name*/componentsBuf[3]);
					Nation nation;
					if (lastNationAdded != null && lastNationAdded.id == countryCode) {
						nation = lastNationAdded;
					} else {
						nation = nations[countryCode];
						lastNationAdded = nation;
					}
					nation.AddRegion(region);
				}
			}
		}

		public override string ToString() {
			return name;
		}
	}
}
