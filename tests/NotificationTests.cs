/*
 * Tests two notification paths: a push notification that shows its message and hands itself to its
 * callback when clicked, and jam-round local notices scheduled once per new round and partly
 * removed by ClearBadge. The jam test saves GamePrefs.lastNotifiedJamRound first and restores it
 * at the end, because the value persists between tests.
 */
using System;
using System.Reflection;
using Drasania.Net;
using UnityEngine;
using Xunit;

public class NotificationTests : GameTest
{
	[Fact]
	public void TappingAPushNotificationRunsItsAction()
	{
		var sign = new GameObject("PushNotification").AddComponent<PushNotification>();
		var title = sign.gameObject.AddComponent<UILabel>();
		// The title label is a private field of the Notification base type, so it is set by
		// reflection; without it, Reset has no label to write the message into.
		typeof(Notification).GetField("title", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sign, title);
		PushNotification tapped = null;
		// The callback stores the notification it receives, so the click below can be checked to
		// pass back this same instance.
		sign.SetPushNotification("Bob raced your time!", n => tapped = n, null);
		sign.Reset();
		Assert.Equal("Bob raced your time!", title.text);

		// SendMessage reaches the same OnClick handler a tap on the UI would.
		sign.gameObject.SendMessage("OnClick");
		Assert.Same(sign, tapped);
	}

	[Fact]
	public void ANewJamRoundIsNotifiedOnceAtDaytimeAndClearBadgeDropsOnlyDueNotifications()
	{
		int lastNotified = GamePrefs.lastNotifiedJamRound;
		// Clearing the shared schedule gives the counts below a known starting point of zero.
		LocalNotification.scheduled.Clear();
		GamePrefs.lastNotifiedJamRound = 4;
		// The close time is late in the evening, and the expected week-5 notice falls on the next
		// morning at 8:30 rather than at the close itself.
		var lateNight = new DateTime(2030, 3, 6, 23, 30, 0, DateTimeKind.Local);

		JamRoundNotification.CheckSendNotification(new JamRound { roundNumber = 4, closeTime = lateNight.ToUniversalTime() });
		var week5 = Assert.Single(LocalNotification.scheduled);
		Assert.Equal("Jam week 5 has started", week5.title);
		Assert.Equal(new DateTime(2030, 3, 7, 8, 30, 0), week5.time);
		// The same round checked again must not add a second notice.
		JamRoundNotification.CheckSendNotification(new JamRound { roundNumber = 4, closeTime = lateNight.ToUniversalTime() });
		Assert.Single(LocalNotification.scheduled);

		// This close time is long past, so the notice for this round is already due when
		// ClearBadge runs.
		var pastNoon = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Local);
		JamRoundNotification.CheckSendNotification(new JamRound { roundNumber = 5, closeTime = pastNoon.ToUniversalTime() });
		Assert.Equal(2, LocalNotification.scheduled.Count);
		LocalNotification.ClearBadge();
		// Only the notice that is already due is dropped, and the future week-5 notice stays
		// scheduled.
		Assert.Same(week5, Assert.Single(LocalNotification.scheduled));
		Assert.Equal(6, GamePrefs.lastNotifiedJamRound);
		GamePrefs.lastNotifiedJamRound = lastNotified;
	}
}
