// Stand-in for GPGManager (Prime31 Play Game Services plug-in, not available here): the events the plug-in fires.
// Answers are queued and fired on the next frame's Update, as the device's answers would come.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GPGManager : MonoBehaviour
{
    public static event Action<string> authenticationSucceededEvent;
    public static event Action<string> authenticationFailedEvent;
    public static event Action<string, bool> unlockAchievementSucceededEvent;
    public static event Action<string, string> unlockAchievementFailedEvent;

    static readonly Queue<Action> pending = new Queue<Action>();
    static GPGManager instance;

    internal static void AuthenticationFailed(string error)
    {
        Later(() => authenticationFailedEvent?.Invoke(error));
    }

    internal static void UnlockAchievementFailed(string achievementId, string error)
    {
        Later(() => unlockAchievementFailedEvent?.Invoke(achievementId, error));
    }

    static void Later(Action answer)
    {
        pending.Enqueue(answer);
        if (instance == null)
        {
            instance = new GameObject("GPGManager").AddComponent<GPGManager>();
            DontDestroyOnLoad(instance.gameObject);
        }
    }

    void Update()
    {
        for (int count = pending.Count; count > 0; count--)
            pending.Dequeue()();
    }
}
