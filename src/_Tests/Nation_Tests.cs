/*
 * Checks the nation data, which is loaded without any explicit call: there is at least one nation,
 * "SE" is named Sweden and has regions, and unknown nation or region codes give null.
 */
using System;
using Drasania.Net;
using SharpUnit;

public class Nation_Test : TestCase
{
	public Nation_Test()
	{
	}
	
	public override void SetUp()
	{
	}
	
	public override void TearDown()
	{
	}
	
	[UnitTest]
	public void TestLoadingNations()
	{
		Assert.True(Nation.nations.Count > 0);

		Nation swe = Nation.GetNation("SE");
		Assert.True(swe.name.ToLower() == "sweden");
		Assert.True(swe.regions.Count > 0);
	}

	[UnitTest]
	public void TestGettingUnknownNation()
	{
		Assert.True(Nation.GetNation("Foo") == null);
		Assert.True(Nation.GetNation("SE").GetRegion("Bar") == null);
	}
}
