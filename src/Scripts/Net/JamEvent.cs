using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>A sponsored Jam event: its texts, the files (art) it brings and when it runs. exists is false when there is none.</summary>
	public class JamEvent : CachedItem<JamEvent>
	{
		public string id;
		public bool exists;
		public Dictionary<string, string> texts = new Dictionary<string, string>();
		public Dictionary<string, string> fileUrls = new Dictionary<string, string>();
		public List<string> files = new List<string>();
		public DateTime? startDate;
		public DateTime? endDate;

		public override bool Equals(JamEvent other)
		{
			return other != null && id == other.id && exists == other.exists && startDate == other.startDate && endDate == other.endDate
				&& files.SequenceEqual(other.files) && texts.OrderBy(t => t.Key).SequenceEqual(other.texts.OrderBy(t => t.Key))
				&& fileUrls.OrderBy(f => f.Key).SequenceEqual(other.fileUrls.OrderBy(f => f.Key));
		}
	}
}
