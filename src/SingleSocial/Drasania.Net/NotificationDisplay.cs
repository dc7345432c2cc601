/*
 * Singleton that queues achievement, daily rocket and push notification entries and shows them one
 * at a time on a shared UIPanel. Init creates one hidden sign per kind. Each Show method parents
 * its sign under this object on first use and enqueues an entry. Every frame, Update holds the
 * queue until a race scene is ready, fills the sign for the head entry, fades the panel in and out
 * over that entry's showForTime, and dequeues it when the time is up. currentNotificationShownFor
 * is null between entries and otherwise holds the head entry's elapsed seconds.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Drasania.Net;
using System.Collections;

public class NotificationDisplay : MonoSingleton<NotificationDisplay>
{
    /// <summary>
    /// Base of queued items; showForTime is how many seconds an entry stays on screen, 3 unless
    /// overridden.
    /// </summary>
    abstract class Entry
    {
		protected Entry() {}
		public virtual float showForTime {
			get {
				return 3;
			}
		}
	}

	class AchievementEntry : Entry
    {
		public Achievements.Achievement achievement;
		public AchievementEntry(Achievements.Achievement achievement) {
			this.achievement = achievement;
		}
	}

	class DailyRocketEntry : Entry
    {
		public string text;
		public string subText;
		public DailyRocketEntry(string text, string subText) {
			this.text = text;
			this.subText = subText;
		}
	}

	class PushNotificationEntry : Entry
    {
		public string text;
		public Texture2D avatar;
        public Action<PushNotification> buttonAction;
		public PushNotificationEntry(string text, 
                                     Action<PushNotification> buttonAction, 
	                                 Texture2D avatar = null) {
			this.text = text;
			this.avatar = avatar;
            this.buttonAction = buttonAction;
		}
		/// <summary>
		/// Push notifications stay for 5 seconds instead of the default 3.
		/// </summary>
		public override float showForTime {
			get {
				return 5;
			}
		}
	}

    UIPanel panel;
	
	AchievementNotification achievementSign;
	DailyRocket dailyRocketSign;
	PushNotification pushNotificationSign;
	
	Queue<Entry> notifications = new Queue<Entry>();
	
	/// <summary>
	/// Null means the head entry has not been set up yet; Update sets it to 0 on that entry's first
	/// frame.
	/// </summary>
	float? currentNotificationShownFor;
	
	/// <summary>
	/// Instantiates the named prefab, places it and leaves it inactive, so nothing shows until the
	/// sign is reset for an entry.
	/// </summary>
	T LoadSign<T>(string prefabName, Vector3 position) where T : Component
    {
        GameObject template = (GameObject)GameResources.LoadPrefab(prefabName);
        var instance = UnityEngine.Object.Instantiate(template) as GameObject;
        instance.transform.localPosition = position;
        instance.SetActive(false);
        T component = instance.GetComponent<T>();
        return component;
	}

    protected override void Init()
    {
        this.panel = GetComponent<UIPanel>();

        // All three signs use the same local position.
        dailyRocketSign = LoadSign<DailyRocket>("DailyRocket", new Vector3(0, 160, -20));
        achievementSign = LoadSign<AchievementNotification>("AchievementNotification", new Vector3(0, 160, -20));
        pushNotificationSign = LoadSign<PushNotification>("PushNotification", new Vector3(0, 160, -20));
    }

    public void ShowPushNotification(string text, Action<PushNotification> buttonAction = null, Texture2D avatar = null) 
    {
        // The sign is reparented only on the first call; later calls skip the move and just
        // enqueue.
        if (pushNotificationSign.transform.parent != transform)
        {
            GameObjectTools.AddChild(transform, pushNotificationSign.transform);
        }
        notifications.Enqueue(new PushNotificationEntry(text, buttonAction, avatar));
	}

    AvatarManager avatarManager;
	/// <summary>
	/// Fetches the user's avatar first and enqueues only when the callback arrives. Its place in
	/// the queue therefore follows when the avatar arrives, not when this was called. The
	/// AvatarManager is created on first use, and Update polls it every frame.
	/// </summary>
	public void ShowPushNotification(string text, string userId, Action<PushNotification> buttonAction) 
    { 
        if (avatarManager == null) avatarManager = new AvatarManager();

        avatarManager.GetAvatar(new Profile(userId), (Avatar avatar) => 
            { 
                ShowPushNotification(text, buttonAction, avatar.texture); 

                return;
            });
    }

	public void ShowAchievement(Achievements.Achievement achievement) 
    {
        if (achievementSign.transform.parent != transform)
        {
            GameObjectTools.AddChild(transform, achievementSign.transform);
        }
        notifications.Enqueue(new AchievementEntry(achievement));
    }
	
    public void ShowDailyRocket(string text, string subText) 
    {
        if (dailyRocketSign.transform.parent != transform)
        {
            GameObjectTools.AddChild(transform, dailyRocketSign.transform);
        }
        notifications.Enqueue(new DailyRocketEntry(text, subText));
	}
	
	void Update()
    {
		// Polled before the panel check, so avatar requests keep being polled even without a
		// panel.
		if (avatarManager != null) avatarManager.Poll();

		if (panel == null) return;
		
        // Outside Career mode this needs a LogicSystem plus either a running race clock or more
        // than 5 s since level load; in Career mode the wait is 3 s. For example, 4 s after load
        // with the clock stopped, Career is ready and other modes are not.
        var isRaceReady = (MonoSingleton<GameSystem>.hasInstance
                && MonoSingleton<GameSystem>.instance.gameMode != GameSystem.GameMode.Career)
            ? MonoSingleton<LogicSystem>.hasInstance
                 && (MonoSingleton<LogicSystem>.instance.isRaceClockRunning || Time.timeSinceLevelLoad > 5f)
            : MonoSingleton<LogicSystem>.hasInstance
                 && (MonoSingleton<LogicSystem>.instance.isRaceClockRunning || Time.timeSinceLevelLoad > 3f);

        // With no GameSystem instance, notifications are always allowed.
        var allowNotifications = !MonoSingleton<GameSystem>.hasInstance || isRaceReady;
		
		var hasNotifications = notifications.Count > 0;
        if (hasNotifications && allowNotifications)
        {
            var notification = notifications.Peek();

            // First frame for this entry: the timer starts at 0, the panel is enabled but fully
            // transparent, and the matching sign is filled. Any entry that is neither an
            // achievement nor a daily rocket is treated as a push entry.
            if (currentNotificationShownFor == null)
            {
                currentNotificationShownFor = 0;
                panel.enabled = true;
                panel.alpha = 0;
                var achievementEntry = notification as AchievementEntry;
                var dailyRocketEntry = notification as DailyRocketEntry;
                var pushNotificationEntry = notification as PushNotificationEntry;
                if (achievementEntry != null)
                {
                    achievementSign.SetAchievement(achievementEntry.achievement);
                    achievementSign.Reset();
                }
                else if (dailyRocketEntry != null)
                {
                    dailyRocketSign.SetText(dailyRocketEntry.text, dailyRocketEntry.subText);
                    dailyRocketSign.Reset();
                }
                else
                {
                    if (pushNotificationSign != null)
                        {
                        pushNotificationSign.SetPushNotification(pushNotificationEntry.text, 
                                                                 pushNotificationEntry.buttonAction, 
                                                                 pushNotificationEntry.avatar);
                        pushNotificationSign.Reset();
                    }
                }
            }
            else
            {
                currentNotificationShownFor += RealTime.deltaTime;
                // With showForTime 3 and a 0.5 s fade: t=0.25 gives alpha 0.5, t from 0.5 to 2.5
                // gives 1, t=2.75 gives (3-2.75)/0.5 = 0.5, and t of 3 or more gives 0.
                var fadeTime = 0.5f;
                var t = currentNotificationShownFor.Value;
                if (t <= 0)
                {
                    panel.alpha = 0;
                }
                else if (t < fadeTime)
                {
                    panel.alpha = t / fadeTime;
                }
                else if (t < notification.showForTime - fadeTime)
                {
                    panel.alpha = 1;
                }
                else if (t < notification.showForTime)
                {
                    panel.alpha = (notification.showForTime - t) / fadeTime;
                }
                else
                {
                    panel.alpha = 0;
                }
            }

            // The entry leaves only once elapsed time strictly exceeds showForTime. All three
            // signs are deactivated whichever was used. Resetting the timer to null makes the next
            // entry's setup run on the following frame.
            if (currentNotificationShownFor > notification.showForTime)
            {
                if (dailyRocketSign != null && dailyRocketSign.gameObject != null) dailyRocketSign.gameObject.SetActive(false);
                if (achievementSign != null && achievementSign.gameObject != null) achievementSign.gameObject.SetActive(false);
                if (pushNotificationSign != null && pushNotificationSign.gameObject != null) pushNotificationSign.gameObject.SetActive(false);
                currentNotificationShownFor = null;
                notifications.Dequeue();
            }
        }
        else
        {
            // The panel is hidden when the queue is empty or notifications are held. A head entry
            // caught mid-display keeps its timer unchanged and resumes once it is allowed again.
            panel.enabled = false;
        }
    }
        
}
