// Stand-in for the device's local notification service (iOS/Android, not available here): notifications the device
// shows while the game is closed. With no OS here to hand them to, they are kept in a list:
// scheduling a notification with the same title replaces it, ClearBadge drops the ones already due.
using System;
using System.Collections.Generic;

public static class LocalNotification
{
	public class Scheduled
	{
		public DateTime time;
		public string title;
		public string text;
	}

	public static readonly List<Scheduled> scheduled = new List<Scheduled>();

	public static void Schedule(DateTime time, string title, string text)
	{
		scheduled.RemoveAll(n => n.title == title);
		scheduled.Add(new Scheduled { time = time, title = title, text = text });
	}

	public static void ClearBadge()
	{
		scheduled.RemoveAll(n => n.time <= DateTime.Now);
	}
}
