/*
 * Plays push and pop menu transitions on a tree of GameObjects, with each object's MenuAnimation
 * choosing a clip, a direction and a delay for the requested Direction. The static PlayAnimations
 * walks an object and its active children recursively, starts every enabled MenuAnimation, and
 * returns the ActiveAnimation that ends last, so a single finished callback can be attached to it.
 * Each animation is held disabled while a coroutine waits out its delay in real time. If a
 * MenuAnimation is disabled mid-play, its pending finish callbacks run at once so that waiting
 * callers still get them.
 */
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// MenuAnimation can be used to manage a animation history stack.
/// Use the pop animations to backtrack along the stack
/// </summary>

[RequireComponent(typeof(Animation))]
public class MenuAnimation : MonoBehaviour
{
  public enum Direction
  {
    PushIn,
    PushOut,
    PopIn,
    PopOut
  }

  // These clips will be added to this animation automatically
  public AnimationClip pushInAnimation;
  public AnimationClip pushOutAnimation;
  public AnimationClip popInAnimation;
  public AnimationClip popOutAnimation;

  public bool reversePushIn;
  public bool reversePushOut;
  public bool reversePopIn;
  public bool reversePopOut;

  public float pushInDelay;
  public float pushOutDelay;
  public float popInDelay;
  public float popOutDelay;

  [SerializeField]
  [Obsolete("use push/pop delay instead")]
  private float delay = 0;
  public bool popIsReversedPushAnimation = true;

  public bool sameInAndOutDelay = true; // use only one delay field for either in or out animation

  void Awake()
  {
    // Clips play only through Play and never automatically.
    animation.playAutomatically = false;

    // The obsolete single delay is copied into all four delays only when none of them has been
    // set; it is then zeroed so it is not applied again.
    if (
      pushInDelay == 0 && pushOutDelay == 0
      && popInDelay == 0 && popOutDelay == 0
    )
    {
      pushInDelay = pushOutDelay = popInDelay = popOutDelay = delay;
    }

    delay = 0;
  }

  public void SetDelays(float pushDelay, float popDelay)
  {
    pushInDelay = pushOutDelay = pushDelay;
    popInDelay = popOutDelay = popDelay;
  }

  // callback: is called after all animations has been played
  public static ActiveAnimation PlayAnimations(GameObject objectToAnimate, Direction dir, float delay = 0f, EventDelegate onFinished = null)
  {
    return PlayAnimations(new GameObject[] { objectToAnimate }, dir, delay, onFinished);
  }

  // callback: is called after all animations has been played
  public static ActiveAnimation PlayAnimations(GameObject[] objectsToAnimate, Direction dir, float delay, EventDelegate onFinished = null)
  {
    float longestAnimLength;
    ActiveAnimation activeAnim = PlayAnimations(objectsToAnimate, dir, delay, out longestAnimLength);
    
    // If no animations were played, execute the finished-callback directly
    if (activeAnim == null)
    {
      // With nothing to animate, the callback runs at once so callers can rely on it firing.
      if (onFinished != null)
        onFinished.Execute();
      return null;
    }

    // The callback is attached to the longest animation because, with delays included in its
    // length, it ends last.
    if (onFinished != null)
      activeAnim.onFinished.Add(onFinished);

    return activeAnim;
  }

  public static ActiveAnimation PlayAnimations(GameObject objectToAnimate, Direction dir, float delay, out float longestAnimLength)
  {
    return PlayAnimations(new GameObject[] { objectToAnimate }, dir, delay, out longestAnimLength);
  }

  public static ActiveAnimation PlayAnimations(GameObject[] objectsToAnimate, Direction dir, float delay, out float longestAnimLength)
  {
    longestAnimLength = 0.0f;
    ActiveAnimation longestAnim = null;
    for (int o = 0; o < objectsToAnimate.Length; o++)
    {
      GameObject obj = objectsToAnimate[o];
      MenuAnimation anim = obj.GetComponent<MenuAnimation>();
      if (anim != null && anim.enabled)
      {
        float objAnimLength;
        ActiveAnimation objAnim = anim.Play(dir, delay, out objAnimLength);
        // Lengths include delays, so the chosen animation is the one that finishes last, not
        // necessarily the one with the longest clip.
        if (objAnim != null && objAnimLength > longestAnimLength)
        {
          longestAnimLength = objAnimLength;
          longestAnim = objAnim;
        }
      }
      Transform objTrans = obj.transform;
      for (int c = 0; c < objTrans.childCount; c++)
      {
        // An inactive child is skipped along with its whole subtree, since the subtree is only
        // reached through it.
        if (!objTrans.GetChild(c).gameObject.activeSelf)
          continue;
        float childAnimLength;
        ActiveAnimation childAnim = PlayAnimations(objTrans.GetChild(c).gameObject, dir, delay, out childAnimLength);
        if (childAnimLength > longestAnimLength)
        {
          longestAnimLength = childAnimLength;
          longestAnim = childAnim;
        }
      }
    }
    return longestAnim;
  }

  public ActiveAnimation Play(Direction dir, float startDelay, out float animLength)
  {
    AnimationClip clip = null;
    bool shouldReverse = false;
    float addedDelay = 0;
    switch (dir)
    {
      case Direction.PushIn:
        clip = pushInAnimation;
        shouldReverse = reversePushIn;
        addedDelay = pushInDelay;
        break;
      case Direction.PushOut:
        clip = pushOutAnimation;
        shouldReverse = reversePushOut;
        addedDelay = pushOutDelay;
        break;
      case Direction.PopIn:
        clip = popInAnimation;
        shouldReverse = reversePopIn;
        addedDelay = popInDelay;
        break;
      case Direction.PopOut:
        clip = popOutAnimation;
        shouldReverse = reversePopOut;
        addedDelay = popOutDelay;
        break;
    }

    // An unset clip for this direction means nothing plays, and a length of 0 keeps the caller
    // from picking this object.
    if (clip == null)
    {
      animLength = 0f;
      return null;
    }
    AddClip(clip);
    AnimationOrTween.Direction aotDir = shouldReverse ? AnimationOrTween.Direction.Reverse : AnimationOrTween.Direction.Forward;
    // For example, a startDelay of 0.2 plus a pushInDelay of 0.1 gives 0.3; with a 0.5 s clip,
    // animLength becomes 0.8.
    float delay = startDelay + addedDelay;
    // If no delay time is to be used, enforce it to something small
    if (delay == 0)
      delay = 0.0001f;
    // Because a zero delay was raised to 0.0001, the coroutine below yields at least once before
    // enabling the animation.
    ActiveAnimation anim = ActiveAnimation.Play(gameObject.animation, clip.name,
      aotDir,
      AnimationOrTween.EnableCondition.EnableThenPlay,
      AnimationOrTween.DisableCondition.DoNotDisable);
    anim.Reset();

    if (delay >= 0)
    {
      // Disable the ActiveAnimation component and start a coroutine that enables it once the delay has passed
      anim.enabled = false;

      StartCoroutine(PlayLater(anim, delay));
    }

    animLength = delay + clip.length;
    return anim;
  }

  IEnumerator PlayLater(ActiveAnimation anim, float animDelay)
  {
    // Real time is measured, so the wait ignores Time.timeScale; each yield resumes on the next
    // frame.
    float starttime = Time.realtimeSinceStartup;
    YieldInstruction yieldInstruction = new YieldInstruction();
    while ((Time.realtimeSinceStartup - starttime) < animDelay)
    {
      yield return yieldInstruction;
    }
    anim.enabled = true;
  }

  // Setup animation clip
  void AddClip(AnimationClip clip)
  {
    Animation anim = animation;
    // Each clip is registered under its own name only once, since it is looked up by clip.name
    // when played.
    if (clip != null && anim.GetClip(clip.name) == null)
    {
      anim.AddClip(clip, clip.name);
      anim.enabled = true;
    }
  }

  /// <summary>
  /// The Conditional attribute removes calls to this method from builds without UNITY_EDITOR, so
  /// the four clips are pre-registered only in the editor.
  /// </summary>
  [Conditional("UNITY_EDITOR")]
  public void AnimationsUpdated()
  {
    AddClip(pushInAnimation);
    AddClip(pushOutAnimation);
    AddClip(popInAnimation);
    AddClip(popOutAnimation);
  }

  void OnDisable()
  {
    // Nothing is reported or run while a scene is loading.
    if (SceneLoader.isLoading)
      return;

    ActiveAnimation aa = gameObject.GetComponent<ActiveAnimation>();
    if (aa != null && aa.mNotify && aa.onFinished.Count > 0)
    {
      Debug.LogError("MenuAnimation '" + gameObject.name + "' was disabled before it was finished.");
      aa.mNotify = false;
      // The callbacks are copied and the list cleared before running them, so each runs once even
      // if a callback changes onFinished.
      var onFinishedCopy = new System.Collections.Generic.List<EventDelegate>(aa.onFinished);
      aa.onFinished.Clear();
      for (int i = 0; i < onFinishedCopy.Count; i++)
        onFinishedCopy[i].Execute();
    }
  }

  /// <summary>
  /// Recurses through every child, active or not, and sets enabled on each MenuAnimation it finds.
  /// </summary>
  public static void EnableAnimationsInChildren(Transform transform, bool enable)
  {
    MenuAnimation anim = transform.GetComponent<MenuAnimation>();
    if (anim != null)
      anim.enabled = enable;

    for (int i = 0; i < transform.childCount; i++)
    {
      Transform child = transform.GetChild(i);
      EnableAnimationsInChildren(child, enable);
    }
  }
}
