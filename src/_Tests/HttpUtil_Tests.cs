/*
 * Checks HTTPUtil.ParseQueryString on well-formed, sloppy and empty query strings, judging by the
 * resulting dictionary's count and values.
 */
using System.Collections.Generic;
using Drasania.Net;
using SharpUnit;

public class HttpUtil_Test : TestCase
{
	public HttpUtil_Test()
	{
	}

	[UnitTest]
	public void TestParseQueryStrings()
	{
		Dictionary<string, string> qsDict = HTTPUtil.ParseQueryString("hatter=mad&hare=march&cards=52&dormouse=sleeping&raven=writing_desk");
		Assert.True(qsDict.Count == 5);
		Assert.Equal(qsDict["hatter"], "mad");
		Assert.Equal(qsDict["hare"], "march");
		Assert.Equal(qsDict["cards"], "52");
		Assert.Equal(qsDict["dormouse"], "sleeping");
		Assert.Equal(qsDict["raven"], "writing_desk");

		// A key with no '=' still becomes an entry; only its presence is checked.
		Dictionary<string, string> qsDict2 = HTTPUtil.ParseQueryString("hatter&hare=march&cards&dormouse&raven=writing_desk");
		Assert.True(qsDict2.Count == 5);
		Assert.True(qsDict2.ContainsKey("hatter"));
		Assert.Equal(qsDict2["hare"], "march");
		Assert.True(qsDict2.ContainsKey("cards"));
		Assert.True(qsDict2.ContainsKey("dormouse"));
		Assert.Equal(qsDict2["raven"], "writing_desk");

		// Runs of '&' and '=' are tolerated: "hatter==mad" still gives hatter=mad, and "cards===="
		// gives a key whose value is not checked. The empty pieces add nothing, which leaves three
		// keys.
		Dictionary<string, string> qsDict3 = HTTPUtil.ParseQueryString("&&&&====hatter==mad&&&&hare====march===&&&cards====");
		Assert.True(qsDict3.Count == 3);
		Assert.Equal(qsDict3["hatter"], "mad");
		Assert.Equal(qsDict3["hare"], "march");
		Assert.True(qsDict3.ContainsKey("cards"));

		// The expected six keys show '?' splitting pieces just as '&' does. For example,
		// "hare??=march??" yields both hare and march as keys, and "52??" is read as 52.
		Dictionary<string, string> qsDict5 = HTTPUtil.ParseQueryString("?hatter=mad&hare??=march??&?cards=52??&dormouse=sleeping&?raven=writing_desk");
		Assert.True(qsDict5.Count == 6);
		Assert.Equal(qsDict5["hatter"], "mad");
		Assert.True(qsDict5.ContainsKey("hare"));
		Assert.True(qsDict5.ContainsKey("march"));
		Assert.Equal(qsDict5["cards"], "52");
		Assert.Equal(qsDict5["dormouse"], "sleeping");
		Assert.Equal(qsDict5["raven"], "writing_desk");
		
		Dictionary<string, string> qsDict6 = HTTPUtil.ParseQueryString("?&=");
		Dictionary<string, string> qsDict7 = HTTPUtil.ParseQueryString("");
		// A null input gives an empty dictionary rather than an exception, as do "" and "?&=".
		Dictionary<string, string> qsDict8 = HTTPUtil.ParseQueryString(null);
		Assert.True(qsDict6.Count == 0);
		Assert.True(qsDict7.Count == 0);
		Assert.True(qsDict8.Count == 0);
	}
}
