/*
 * Keeps an ordered list of menus whose last entry is the top. Push and Pop first complete any
 * running transition. They then call OnExit and OnEnter, start animations and store a completion
 * action. Update runs that action once the longest animation length has passed, or StartTransition
 * runs it at once when that length is zero. After each completion, onFinishedTransition fires. If
 * the stack is then empty and idle, the object is hidden and onBecomeEmptyDelegate fires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/* A stack of menus under this game object: only the top one is shown. Pushing and popping play the
 * menus' MenuAnimations and report when they are done. The object is hidden while the stack is empty.
 */
public class MenuStack : MonoBehaviour
{
	public Action onFinishedTransition;
	public Action onBecomeEmptyDelegate;

	private readonly List<Menu> menus = new List<Menu>();
	/// <summary>
	/// Non-null only while a transition runs, which is what IsTransitioning reports.
	/// </summary>
	private Action finishTransition;
	private float transitionTimeLeft;

	public int Count { get { return menus.Count; } }

	public bool IsEmpty()
	{
		return menus.Count == 0;
	}

	public Menu Peek()
	{
		return menus.Count > 0 ? menus[menus.Count - 1] : null;
	}

	public bool IsTransitioning()
	{
		return finishTransition != null;
	}

	public List<Menu> GetMenus()
	{
		return new List<Menu>(menus);
	}

	public void Push(Action<Menu> onPushFinished, params Menu[] newMenus)
	{
		// The previous transition's completion runs before this push changes the stack.
		FinishTransition();
		if (newMenus.Length == 0)
			return;
		gameObject.SetActive(true);
		Menu previous = Peek();
		foreach (Menu menu in newMenus)
		{
			Attach(menu);
			// All pushed menus start hidden, and only the new top is shown again. Pushing A and B
			// over X leaves A hidden, animates B in and X out.
			menu.gameObject.SetActive(false);
			menus.Add(menu);
		}
		Menu top = Peek();
		float length = 0f;
		if (previous != null)
		{
			previous.OnExit();
			length = Animate(previous, MenuAnimation.Direction.PushOut, 0f);
		}
		top.gameObject.SetActive(true);
		top.OnEnter();
		// The transition lasts as long as the longer of the two animation lengths.
		length = Mathf.Max(length, Animate(top, MenuAnimation.Direction.PushIn, top.nextMenuAnimationDelay));
		StartTransition(length, () =>
		{
			// Peek is checked when the transition ends, so a previous menu that became top again
			// in the meantime stays active.
			if (previous != null && previous.deactivateOnPushOut && previous != Peek())
				previous.gameObject.SetActive(false);
			if (onPushFinished != null)
				onPushFinished(top);
		});
	}

	public void Pop(Action<Menu> onPopFinished = null)
	{
		FinishTransition();
		Menu top = Peek();
		if (top == null)
			return;
		// The top menu is removed before OnExit and onPop, so Peek inside them already returns the
		// next menu.
		menus.RemoveAt(menus.Count - 1);
		top.OnExit();
		if (top.onPop != null)
			top.onPop();
		float length = Animate(top, MenuAnimation.Direction.PopOut, 0f);
		Menu next = Peek();
		if (next != null)
		{
			next.gameObject.SetActive(true);
			next.OnEnter();
			length = Mathf.Max(length, Animate(next, MenuAnimation.Direction.PopIn, next.prevMenuAnimationDelay));
		}
		StartTransition(length, () =>
		{
			// The popped menu is destroyed or only hidden after its pop-out animation ends.
			if (top.destroyOnPopOut)
				Destroy(top.gameObject);
			else
				top.gameObject.SetActive(false);
			if (onPopFinished != null)
				onPopFinished(top);
		});
	}

	// Puts a menu into the stack below the top without showing it.
	public void Insert(Menu menu, int index)
	{
		Attach(menu);
		if (index < menus.Count)
			menu.gameObject.SetActive(false);
		// The index is clamped to 0..Count. With three menus, index 5 inserts at 3, and that menu
		// becomes the top and is shown without OnEnter or animation.
		menus.Insert(Mathf.Clamp(index, 0, menus.Count), menu);
		if (menu == Peek())
			menu.gameObject.SetActive(true);
	}

	// Takes a menu out of the stack and destroys it; the top one is popped.
	public void Remove(Menu menu)
	{
		// The top menu is removed through Pop, with its animation. Any other menu is removed and
		// destroyed at once, and a menu not in the stack is ignored.
		if (menu == Peek())
		{
			Pop();
		}
		else if (menus.Remove(menu))
		{
			Destroy(menu.gameObject);
		}
	}

	private void Attach(Menu menu)
	{
		Transform t = menu.transform;
		if (t.parent == transform)
			return;
		Vector3 position = t.localPosition;
		Vector3 scale = t.localScale;
		// Setting parent keeps the world position, so the local position and scale are restored
		// afterwards.
		t.parent = transform;
		t.localPosition = position;
		t.localScale = scale;
	}

	private float Animate(Menu menu, MenuAnimation.Direction direction, float delay)
	{
		// Menus with animations disabled count as zero length, which completes their transition
		// immediately.
		if (!menu.enableMenuAnimations)
			return 0f;
		float length;
		MenuAnimation.PlayAnimations(menu.gameObject, direction, delay, out length);
		return length;
	}

	private void StartTransition(float length, Action onDone)
	{
		finishTransition = onDone;
		transitionTimeLeft = length;
		if (length <= 0f)
			FinishTransition();
	}

	private void FinishTransition()
	{
		Action onDone = finishTransition;
		if (onDone == null)
			return;
		// Cleared before onDone, so onDone can start another transition. The empty check below
		// then sees it and doesn't hide the stack.
		finishTransition = null;
		onDone();
		if (onFinishedTransition != null)
			onFinishedTransition();
		if (menus.Count == 0 && finishTransition == null)
		{
			gameObject.SetActive(false);
			if (onBecomeEmptyDelegate != null)
				onBecomeEmptyDelegate();
		}
	}

	void Update()
	{
		if (finishTransition == null)
			return;
		// Counts down real frame time and completes the transition on the first frame at or past
		// zero.
		transitionTimeLeft -= Time.deltaTime;
		if (transitionTimeLeft <= 0f)
			FinishTransition();
	}
}
