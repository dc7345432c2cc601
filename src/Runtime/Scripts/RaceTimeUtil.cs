/*
 * Converts race times in seconds to and from integer scores in microseconds (seconds × 1,000,000)
 * and formats them as minutes:seconds.milliseconds. Null, NaN and non-positive values are invalid.
 */
using System;
using UnityEngine;

public class RaceTimeUtil
{
    private static readonly long timeScoreFactor = 1000000L;

    public static string FormatTime(float? time, string invalidScoreText = "N/A")
    {
        return FormatScore(TimeToScore(time), invalidScoreText);
    }

	public static string FormatScore(long? score, string invalidScoreText = "N/A")
	{
		if( score == null || (score != null && score <= 0))
			return invalidScoreText;
		
		int milli = Convert.ToInt32(timeScoreFactor / 1000L);
		// Example: 83.456 s is score 83,456,000; dividing by 1000 gives 83,456 ms, so 83 s and 456
		// ms, formatted "1:23.456".
		int mi = Convert.ToInt32(score / milli);
		
		int sec   = mi / 1000;
		int milis = Convert.ToInt32(mi % 1000);
		int min   = Convert.ToInt32(sec / 60);
		int secs  = Convert.ToInt32(sec % 60);

		return string.Format("{0}:{1:D2}.{2:D3}", min, secs, milis);
	}
	
	public static bool IsValid(float? time)
	{
		return time != null && !Single.IsNaN((float)time) && ( time != null && time > 0);
	}
	
	public static bool IsValid(long? score)
	{
		return score != null && ( score != null && score > 0 && score < Int64.MaxValue);
	}
	
	public static long? TimeToScore(float? time)
	{
		if(IsValid(time))
			return Convert.ToInt64(time*timeScoreFactor);
		
		return null;
	}
	
	public static float? ScoreToTime(long? score)
	{
		if(IsValid(score))
			return ((float)score / timeScoreFactor);
		
		return null;
	}

	public static string FormatTimeDiff(long score1, long score2) {

		float? diff = ScoreToTime(score1) - ScoreToTime(score2);
		var sign = diff != null && diff <= 0 ? string.Empty : "+";

		// Uses the fewest decimals from 2 to 6 at which the rounded positive difference is
		// nonzero, so 0.0004 prints "+0.0004". Negative or zero differences keep F2, for example
		// "-0.50", and an invalid score leaves diff null and prints only "+".
		for (int i = 2; diff != null && i < 7; ++i) {
			int round = Mathf.RoundToInt((float)(diff * Mathf.Pow(10, i)));
			if (round > 0)
				return string.Format("{0}{1:F" + i + "}", sign, diff);
		}

		return string.Format("{0}{1:F2}", sign, diff);
	}
}
