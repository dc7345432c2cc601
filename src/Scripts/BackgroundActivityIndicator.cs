/*
 * Shows or hides the indicator by playing optional reversed clips. Calls made before Start only
 * toggle the object and remember the state, and Start then replays a pending show with its
 * animation.
 */
using UnityEngine;

public class BackgroundActivityIndicator : MonoBehaviour
{
	[SerializeField]
	AnimationClip showAnimation;
	[SerializeField]
	AnimationClip hideAnimation;
	[SerializeField]
	bool reverseShowAnimation;
	[SerializeField]
	bool reverseHideAnimation;

	bool isShowing;
	bool started;

	void Start()
	{
		started = true;
		if(isShowing)
		{
			// Cleared so that Show(true) gets past its same-state check and plays the show clip.
			isShowing = false;
			Show(true);
		}
	}

	public void Show(bool show)
	{
		if(!started)
		{
			gameObject.SetActive(show);
			isShowing = show;
			return;
		}

		// A call with the current state is ignored, so a running clip is not restarted.
		if(show == isShowing)
		{
			return;
		}

		isShowing = show;
		// The object is activated even when hiding so the hide clip can play. BecameHidden
		// deactivates it when that clip finishes.
		gameObject.SetActive(true);

		AnimationClip clip = show ? showAnimation : hideAnimation;
		bool reverse = show ? reverseShowAnimation : reverseHideAnimation;
		AnimationOrTween.Direction direction = reverse ? AnimationOrTween.Direction.Reverse : AnimationOrTween.Direction.Forward;

		var active = ActiveAnimation.Play(gameObject.animation, clip.name, direction, AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
		active.Reset(); // apparently this doesn't happen automatically
		if(!show)  // if hiding, make sure the gameObject gets disabled after done.
		{
			active.onFinished.Add(new EventDelegate(BecameHidden));
		}
	}

	public void BecameHidden()
	{
		gameObject.SetActive(false);
	}
}
