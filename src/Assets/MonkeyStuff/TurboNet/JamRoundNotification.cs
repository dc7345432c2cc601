/*
 * Schedules one local notification for the round that follows the current one and records it in
 * GamePrefs, so that round is never announced twice. The alert is set for the current round's
 * close time, moved out of the night to 8:00 local time: 23:15 becomes 08:15 the next day and
 * 05:30 becomes 08:30.
 */
using System;

namespace Drasania.Net
{
	public static class JamRoundNotification
	{
		public static void CheckSendNotification( JamRound currentRound )
		{
			int roundNumberToNotify = (int) currentRound.roundNumber + 1;
			if( roundNumberToNotify > GamePrefs.lastNotifiedJamRound )
			{
				DateTime scheduleTime = currentRound.closeTime.ToLocalTime();
				if( scheduleTime.Hour >= 22 )
				{
					scheduleTime = scheduleTime.AddHours( 32 - scheduleTime.Hour );
				}
				else if( scheduleTime.Hour <= 7 )
				{
					scheduleTime = scheduleTime.AddHours( 8 - scheduleTime.Hour );
				}

				LocalNotification.Schedule( scheduleTime, "Jam week " + roundNumberToNotify + " has started", String.Empty );
				GamePrefs.lastNotifiedJamRound = roundNumberToNotify;
				GamePrefs.Save();
			}
		}
	}
}
