/*
 * Holds build-wide constants for the game: its name, store and network identifiers, version
 * numbers, bundle versions and social sharing text. Most values are compile-time constants, while
 * the version string is built from the three version parts and the bundle-version properties
 * select the test values. GetBuildText joins the build number, Android version code and codename
 * into one display line.
 */
using UnityEngine;

public static class Game
{
	public enum AndroidPlatform
	{
		Google,
		Amazon,
	}

	public const string name = "Mad Skills Motocross 2";
	public const string turboNetGameRelease = "madskillsmotocross2-release";
	public const string turboNetGameDebug = "madskillsmotocross2-debug";
	public const AndroidPlatform androidPlatform = AndroidPlatform.Google;

	public const byte majorGameVersion = 2;
	public const byte minorGameVersion = 0;
	public const short buildGameVersion = 1;
	/// <summary>
	/// Matches major in the top byte, minor in the next byte and build in the low 16 bits: 2
	/// &lt;&lt; 24 | 0 &lt;&lt; 16 | 1 = 33554433. Nothing in the code derives it, so it must be
	/// changed together with the three parts above.
	/// </summary>
	public const int gameVersionCombined = 33554433;
	public const string releaseHighresBundleVersion = "release-2.0.1-rc-1";
	public const string releaseExtraBundlesVersion = "extra-006";
	public const string testHighresBundleVersion = "38";
	public const string testExtraBundlesVersion = "extra-006";

	public const string facebookPageId = "FACEBOOK_PAGE_ID";
	public const string twitterHashtag = "#madskillsmx2";
	public const string twitterDownloadLink = "download.example/app";

	/// <summary>
	/// Built once at type initialization from the constants, giving "2.0.1".
	/// </summary>
	public static string version = majorGameVersion + "." + minorGameVersion + "." + buildGameVersion;
	public static string storeId = "com.drasania.MadSkillsMotocross2";
	public static readonly string versionCodename = "Tsundere Sharks";
	public static readonly int androidVersionCode = 270;

	/// <summary>
	/// Both bundle-version properties return the test values, not the release ones.
	/// </summary>
	public static string highresBundleVersion { get { return testHighresBundleVersion; } }
	public static string extraBundlesVersion { get { return testExtraBundlesVersion; } }

	public static string GetBuildText()
	{
		// Starting from string.Empty makes the + chain string concatenation rather than numeric
		// addition, giving "1 (270)".
		var gameVersionString = string.Empty + buildGameVersion + " (" + androidVersionCode + ")";
		var buildTypeString = "Debug";
		// With the current values this yields "Debug 1 (270) Tsundere Sharks".
		return buildTypeString + " " + gameVersionString + " " + versionCodename;
	}
}
