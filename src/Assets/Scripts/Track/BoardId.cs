using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The id of a track's leaderboard and of its filtered boards: with rockets, per jam division,
	/// per nation and per region. A score is sent to every board the player belongs to.
	/// </summary>
	public class BoardId
	{
		public string id { get; private set; }

		public BoardId(string id)
		{
			this.id = id;
		}

		public BoardId rocketId
		{
			get { return new BoardId(id + "-rockets"); }
		}

		public string GetDivisionId(int division)
		{
			return id + "-division-" + division;
		}

		public string GetNationalId(Nation nation)
		{
			return id + "-nation-" + nation.id;
		}

		public string GetRegionalId(Nation nation, Region region)
		{
			return GetNationalId(nation) + "-region-" + region.id;
		}

		public List<string> GetBoardIdList(PublicProfile profile, JamDivision division)
		{
			return GetBoardIdList(profile.nation, profile.region, division.division);
		}

		public List<string> GetBoardIdList(Nation nation, Region region, int? division = null)
		{
			var ids = new List<string> { id };
			if (division.HasValue)
				ids.Add(GetDivisionId(division.Value));
			if (nation != null)
			{
				ids.Add(GetNationalId(nation));
				if (region != null)
					ids.Add(GetRegionalId(nation, region));
			}
			return ids;
		}

		public List<string> GetBoardNameList(string name, Nation nation, Region region, string divisionName = null)
		{
			var names = new List<string> { name };
			if (divisionName != null)
				names.Add(name + " - " + divisionName);
			if (nation != null)
			{
				names.Add(name + " - " + nation.name);
				if (region != null)
					names.Add(name + " - " + region.name);
			}
			return names;
		}

		public override string ToString()
		{
			return id;
		}
	}
}
