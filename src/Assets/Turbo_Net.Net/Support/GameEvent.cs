/*
 * Data types for time-limited game events, fetched from "getcurrentgameevents" and cached as JSON
 * under "current.msm2" in the user's cache directory. CachedGameEvents maps the response into
 * GameEvents and turns server millisecond timestamps into DateTime values. The Equals methods
 * compare contents field by field. GameEventAtlasDefinition pairs an event category and name with
 * optional sprite names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Drasania.Net
{
	public class GameEvent: IEquatable<GameEvent>
	{
		public string id;
		public string category;
		public DateTime startDate;
		public DateTime endDate;

		[OptionalField]
		public Dictionary<string, string> texts = new Dictionary<string, string>();

		[OptionalField]
		public Dictionary<string, string> fileUrls = new Dictionary<string, string>();

		[OptionalField]
		public List<string> files = new List<string>();

		public bool Equals(GameEvent other)
		{
			// Compares every field, and other must be non-null. Texts, file URLs and the file list
			// are compared by content through IsContentEqual.
			var isIdEqual = this.id == other.id;
			var isCategoryEqual = this.category == other.category;
			var isTextsEqual = this.texts.IsContentEqual(other.texts);
			var isFileUrlsEqual = this.fileUrls.IsContentEqual(other.fileUrls);
			var isFilesEqual = this.files.IsContentEqual(other.files);
			var isDatesEqual = this.startDate.Equals(other.startDate) && this.endDate.Equals(other.endDate);

			return isIdEqual && isCategoryEqual && isTextsEqual && isFileUrlsEqual && isFilesEqual && isDatesEqual;
		}
	}

	public class GameEvents : CachedItem<GameEvents>
	{
		[OptionalField]
		public List<GameEvent> events = new List<GameEvent>();

		public override bool Equals(GameEvents other)
		{
			// Events are compared pairwise in list order, so the same events in a different order
			// count as different.
			if (events.Count != other.events.Count) return false;

			var isEqual = true;
			// The loop body is empty on purpose: the comparison happens in the increment, and the
			// condition stops the loop at the first mismatch.
			for (var i = 0; i < this.events.Count && isEqual; isEqual &= this.events[i].Equals(other.events[i]), i++) {}

			return isEqual;
		}
	}

	public class CachedGameEvents : FileCached<GameEvents>
	{
		public int updateCount = 0;

		public CachedGameEvents(string userCacheDirectory) : base(FileCacheType.JSON, Path.Combine(userCacheDirectory, "current.msm2"), true, false, "getcurrentgameevents") {
			// Sets the stale interval to 600 seconds and the retry interval to 7 seconds.
			staleAfterSeconds = 600;
			retryAfterSeconds = 7;
		}

		protected override GameEvents CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
		{
			GameEvents events;

			// Let's convert Server time millisecond values (e.g., startDate and endDate) into
			// DateTime instances
			events = responseData.Map<GameEvents>(
				new CustomMapRule(
					typeof(long),
					typeof(DateTime),
					(o) => TimeUtil.ServerMillisToDateTime((long)o)
				)
			);

			return events;
		}
	}

	public class GameEventAtlasDefinition
	{
		/// <summary>
		/// This constructor leaves spriteNames null. Calls that pass sprite names use the params
		/// overload instead.
		/// </summary>
		public GameEventAtlasDefinition(string category, string name) {
			this.category = category;
			this.name = name;
		}

		public GameEventAtlasDefinition(string category, string name, params string[] spriteNames) {
			this.category = category;
			this.name = name;
			this.spriteNames = spriteNames;
		}

		public string category { get; private set; }
		public string name { get; private set; }
		public string[] spriteNames;
	}
}
