// Stand-in for NGUI's ActiveAnimation (NGUI UI library, not available here): plays one clip of an Animation
// forward or in reverse, moving the clip's time itself in real time while enabled (so disabling it holds the
// clip); at the clip's end it runs onFinished (with ActiveAnimation.current set) and deactivates the object
// if asked to.
using System.Collections.Generic;
using UnityEngine;
using AnimationOrTween;

public class ActiveAnimation : MonoBehaviour
{
	public static ActiveAnimation current;

	public List<EventDelegate> onFinished = new List<EventDelegate>();
	// True while a play has not finished and its onFinished is still to run.
	[HideInInspector] public bool mNotify;

	AnimationState mState;
	Direction mDirection = Direction.Forward;
	DisableCondition mDisableCondition = DisableCondition.DoNotDisable;

	public static ActiveAnimation Play(Animation anim, string clipName, Direction playDirection, EnableCondition enableBeforePlay, DisableCondition disableCondition)
	{
		GameObject go = anim.gameObject;
		if (!go.activeInHierarchy)
		{
			if (enableBeforePlay != EnableCondition.EnableThenPlay) return null;
			go.SetActive(true);
		}
		ActiveAnimation aa = go.GetComponent<ActiveAnimation>();
		if (aa == null) aa = go.AddComponent<ActiveAnimation>();
		aa.mDirection = playDirection;
		aa.mDisableCondition = disableCondition;
		aa.onFinished.Clear();
		aa.mState = anim.Play(clipName) ? anim[clipName] : null;
		if (aa.mState != null) aa.mState.speed = 0f;
		aa.Reset();
		aa.mNotify = true;
		aa.enabled = true;
		return aa;
	}

	// Back to the start of the play: the clip's start, or its end when reversed.
	public void Reset()
	{
		if (mState != null) mState.time = mDirection == Direction.Reverse ? mState.length : 0f;
	}

	void Update()
	{
		if (!mNotify)
		{
			enabled = false;
			return;
		}
		if (mState != null)
		{
			mState.time += Time.unscaledDeltaTime * (int)mDirection;
			if (mState.time > 0f && mState.time < mState.length) return;
			mState.time = Mathf.Clamp(mState.time, 0f, mState.length);
			mState.enabled = false;
			mState.speed = 1f;
		}

		mNotify = false;
		enabled = false;
		ActiveAnimation previous = current;
		current = this;
		List<EventDelegate> finished = new List<EventDelegate>(onFinished);
		onFinished.Clear();
		EventDelegate.Execute(finished);
		current = previous;
		if ((int)mDisableCondition == (int)mDirection) gameObject.SetActive(false);
	}
}
