/*
 * Tests the race time helpers: formatting a time directly must match formatting the score derived
 * from it, and a zero time must format as "N/A" and convert to a null score.
 */
using UnityEngine;

using SU = SharpUnit;

public class RaceTimeUtil_Test : SU.TestCase
{
	public RaceTimeUtil_Test() { }

	public override void SetUp() { }

	public override void TearDown() { }

	[SU.UnitTest]
	public void TestTimeToScoreConversion()
	{
		for (int i = 0; i < 1000; ++i) {
			// After the cast to float, times step by 0.00001 from about 61.0123 to 61.0223,
			// checking rounding across many nearby values; on a mismatch the formatted strings and
			// raw values are logged before the assertion fails.
			var time = (float)(61.0123456789 + 0.00001 * i);
			var score = RaceTimeUtil.TimeToScore(time);
			var formatTime = RaceTimeUtil.FormatTime(time);
			var formatScore = RaceTimeUtil.FormatScore(score);
			if (formatTime != formatScore) {
				Debug.LogError("BAH");
				Debug.Log(formatTime + " : " + formatScore);
				Debug.Log(time + " : " + time);
				Debug.Log(score + " : " + score);
			}
			SU.Assert.Equal(formatTime, formatScore, "Conversion between Time and Score failed");
		}
	}

	[SU.UnitTest]
	public void TestFormatTimeWithZero()
	{
		for (int i = 0; i < 1000; ++i) {
			var time = 0f;
			var formatTime = RaceTimeUtil.FormatTime(time);
			var expectedFormatTime = "N/A";
			SU.Assert.Equal(expectedFormatTime, formatTime);
		}
	}

	[SU.UnitTest]
	public void TestTimeToScoreWithNullScore()
	{
		for (int i = 0; i < 1000; ++i) {
			var time = 0f;
			var score = RaceTimeUtil.TimeToScore(time);
			SU.Assert.Null(score);
		}
	}
}
