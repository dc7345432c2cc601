/*
 * A popup that shows a message with a looping activity animation. Show creates, fills and pushes
 * it in one call. The cancel label appears only when a cancel delegate is given, and back or
 * cancel does nothing without one.
 */
using UnityEngine;

public class ActivityPopup : Popup
{
	public delegate void CancelDelegate(ActivityPopup popup);

	[SerializeField]
	private Animation activityIndicator;
	
	[SerializeField]
	private float animationSpeed;
	
	[SerializeField]
	private UILabel messageLabel;
	
	[SerializeField]
	private UILabel cancelLabel;
	
	private CancelDelegate cancelDelegate;
	private float animationTime;
	
	public static ActivityPopup Show(string message, CancelDelegate cancelDelegate = null)
	{
		PopupSystem popupSystem = PopupSystem.instance;

		ActivityPopup activityPopup = popupSystem.CreatePopup<ActivityPopup>("ActivityPopup");

		activityPopup.SetMessage(message);
		activityPopup.SetCancelDelegate(cancelDelegate);

		popupSystem.Push(activityPopup);

		return activityPopup;
	}
	
	public void SetMessage(string message)
	{
		messageLabel.text = message;
	}

	public void SetCancelDelegate(CancelDelegate cancelDelegate = null)
	{
		this.cancelDelegate = cancelDelegate;
		
		// With a null delegate the cancel label is hidden, and OnClickCancel returns early.
		cancelLabel.gameObject.SetActive(cancelDelegate != null);
	}

	#region Event Handlers

	private void OnClickCancel()
	{
		if (cancelDelegate == null)
		{
			return;
		}
	
		// The popup is popped before the delegate runs, so the callback sees the stack without it.
		PopupSystem.instance.Pop(null);
	
		cancelDelegate.Invoke(this);
	}

	#endregion
	
	#region Overrides
	
	protected override void Update()
	{
		base.Update();
	
		// The speed is set every frame, so changes to animationSpeed take effect while the popup
		// is open.
		activityIndicator["Activity Indicator"].speed = animationSpeed;
	}
	
	protected override void DoBack()
	{
		OnClickCancel();
	}
	
	#endregion
}
