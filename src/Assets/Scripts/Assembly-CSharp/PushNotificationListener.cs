/*
 * Queues incoming push-notification payloads and releases them when the game's state allows.
 * OnNotificationReceived and OnOpenedFromPushNotification both go through GotNotification, which
 * wraps the payload and records whether the app was launched from it. Update, which a caller must
 * call regularly, walks the queue and passes each entry that CanShowNotification accepts to
 * DoShowNotification. ShowNotification does the same for one entry without the checks.
 * HandleSwrveNotification shows a modal alert and sets isShowingNotificationAlert until it closes,
 * which holds back the whole queue, while HandlePvpPushNotification either opens a challenge
 * directly or shows a banner.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class PushNotificationListener
{
	/// <summary>
	/// Wraps a raw payload; isPvp is true only when the "ty" key equals "pvp".
	/// </summary>
	public class Notification
	{
		public Dictionary<string, object> json;

		/// <summary>
		/// Copied from the listener's flag at enqueue time, so it is true only for the payload that
		/// arrived through OnOpenedFromPushNotification.
		/// </summary>
		public bool startedFromNotification;

		public bool isPvp
		{
			get
			{
				string value = json.GetValue<string>("ty");
				return value == "pvp";
			}
		}
	}

	/// <summary>
	/// First-in, first-out queue; nextNotification and isNextNotificationPvp peek at index 0
	/// without removing it.
	/// </summary>
	private List<Notification> waitingNotifications = new List<Notification>();

	private static Dictionary<string, int> eventDispatchDelays;

	private bool isShowingNotificationAlert;

	private bool startedFromNotification;

	public bool isNextNotificationPvp => waitingNotifications.Count > 0 && waitingNotifications[0].isPvp;

	public Notification nextNotification => (waitingNotifications.Count > 0) ? waitingNotifications[0] : null;

	private bool canShowAlert => MonoSingleton<PopupSystem>.hasInstance;

	public void ShowNotification(Notification notification)
	{
		// Remove is a no-op for a notification that was never queued, so this also shows ones that
		// were not.
		waitingNotifications.Remove(notification);
		DoShowNotification(notification);
	}

	public void Update()
	{
		for (int i = 0; i < waitingNotifications.Count; i++)
		{
			Notification notification = waitingNotifications[i];
			if (CanShowNotification(notification.json))
			{
				DoShowNotification(notification);
				waitingNotifications.RemoveAt(i);
				// Steps back because RemoveAt shifts the next entry into slot i, which would
				// otherwise be skipped.
				i--;
			}
		}
	}

    private void DoShowNotification(Notification notification)
    {
        if (notification == null)
        {
            return;
        }

        Dictionary<string, object> json = notification.json;
        string value = json.GetValue<string>("text");
        string value2 = json.GetValue<string>("ty");
    }

    private void GotNotification(Dictionary<string, object> notificationJson)
    {
        Notification notification = new Notification();
        notification.json = notificationJson;
        notification.startedFromNotification = startedFromNotification;
        waitingNotifications.Add(notification);
        // Reset so that only this one notification is marked as the launch notification.
        startedFromNotification = false;
    }

	private bool CanShowNotification(Dictionary<string, object> notification)
	{
		string value = notification.GetValue<string>("ty");
		bool num = value == "pvp";
		// During gameplay, non-pvp payloads wait until the game is paused or the level is
		// finished, while pvp payloads skip this check; outside gameplay, the asset-install scene
		// blocks everything.
		if (MonoSingleton<GameSystem>.hasInstance && !num)
		{
			if (!MonoSingleton<GameSystem>.instance.isPaused && !MonoSingleton<LogicSystem>.instance.isLevelFinished)
			{
				return false;
			}
		}
		else if (Scenes.IsCurrentScene(Scenes.installAssets))
		{
			return false;
		}
		if (SceneLoader.isLoading)
		{
			return false;
		}
		if (MonoSingleton<MenuSystem>.hasInstance)
		{
			MenuSystem instance = MonoSingleton<MenuSystem>.instance;
			PopupSystem instance2 = MonoSingleton<PopupSystem>.instance;
			if (instance.IsTransitioning() || instance2.IsTransitioning())
			{
				return false;
			}
			// An ActivityPopup on top of the popup stack holds back every notification.
			Popup ipopup = instance2.Peek();
			if (ipopup is ActivityPopup)
			{
				return false;
			}
		}
		if (isShowingNotificationAlert)
		{
			return false;
		}
		return true;
	}

    private void HandlePvpPushNotification(Notification notification, bool wasInBackground)
    {
        Dictionary<string, object> json = notification.json;

        string value = json.GetValue<string>("text");
        string challengeId = json.GetValue<string>("cid");
        string value2 = json.GetValue<string>("uid");

        Debug.Log("Versus push notification challengeId=" + challengeId + " userId=" + value2);

        if (!MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            return;
        }

        // A challenge may open only outside gameplay and with no current challenge. For example,
        // launched from the push in a menu with no challenge, it opens directly; otherwise a
        // banner appears, and it is clickable only when this is true.
        bool canOpenChallenge = !MonoSingleton<GameSystem>.hasInstance && MonoSingleton<ChallengeController>.instance.currentChallenge == null;
        if ((notification.startedFromNotification || wasInBackground) && canOpenChallenge)
        {
            MonoSingleton<ChallengeController>.instance.OpenPushNotificationChallenge(challengeId);
        }
        else
        {
            if (MonoSingleton<NotificationDisplay>.hasInstance)
            {
                Action<PushNotification> onClick = null;
                if (canOpenChallenge)
                {
                    onClick = delegate (PushNotification pushNotification)
                    {
                        MonoSingleton<GameSoundManager>.instance.PlayMenuClick();
                        pushNotification.buttonAction = null;

                        MonoSingleton<ChallengeController>.instance.OpenPushNotificationChallenge(challengeId);
                    };
                }

                MonoSingleton<NotificationDisplay>.instance.ShowPushNotification(value, value2, onClick);
            }
            else
            {
                Debug.LogError("Trying to show pvp push notification without any notification display");
            }
        }
    }

	private void HandleSwrveNotification(Notification notification)
	{
		Dictionary<string, object> json = notification.json;
		// By default the alert is shown only if the app was already running, not when the push
		// launched it.
		bool flag = !notification.startedFromNotification;
		string value;
		string value2;
		string value3;
		string value4;
		string value5;
		string value6;
		// Any failed read is logged and the notification is dropped.
		try
		{
			value = json.GetValue<string>("a");
			value2 = json.GetValue<string>("text");
			value3 = json.GetValue<string>("q");
			value4 = json.GetValue<string>("n", "push_notification");
			value5 = json.GetValue<string>("t");
			value6 = json.GetValue<string>("s", "0");
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return;
		}
		bool hasAction = !string.IsNullOrEmpty(value);
		string text = value2 ?? string.Empty;
		if (!string.IsNullOrEmpty(value3))
		{
			text += $" {value3}";
		}
		// Having an action gives YesNo, otherwise Ok; a "t" of yesno, ok or okcancel overrides
		// this, and any other value keeps the default.
		Alert.Type type = hasAction ? Alert.Type.YesNo : Alert.Type.Ok;
		if (value5 == "yesno")
		{
			type = Alert.Type.YesNo;
		}
		else if (value5 == "ok")
		{
			type = Alert.Type.Ok;
		}
		else if (value5 == "okcancel")
		{
			type = Alert.Type.OkCancel;
		}
		// Later rules win. For example, launched from the push (flag false) with text "Hi" and no
		// "a" gives true; with an "a" and "s" left at "0" it stays false. Empty text always
		// suppresses.
		if (value6 == "1")
		{
			flag = true;
		}
		if (string.IsNullOrEmpty(text))
		{
			flag = false;
		}
		else if (!hasAction)
		{
			flag = true;
		}
		if (flag)
		{
			// Both are restored in the close callback, whatever button is pressed.
			MonoSingleton<AdManager>.instance.mayShowAds = false;
			isShowingNotificationAlert = true;
			Alert.Show(text, type, delegate(MessagePopup popup, string popupAction)
			{
				MonoSingleton<AdManager>.instance.mayShowAds = true;
				isShowingNotificationAlert = false;
			});
		}
    }

	public void OnNotificationReceived(Dictionary<string, object> notificationJson)
	{
		GotNotification(notificationJson);
	}

	public void OnOpenedFromPushNotification(Dictionary<string, object> notificationJson)
	{
		startedFromNotification = true;
		GotNotification(notificationJson);
	}
}
