/*
 * Reuses one ActivityPopup across repeated Show calls, updating its message and cancel delegate
 * instead of pushing a new popup. A cancel delegate is passed only when a callback is given.
 * Cancel clears the stored callback before invoking it, so a nested cancel cannot run it twice.
 */
using UnityEngine;
using System;

public class SharedActivityPopup
{
	ActivityPopup popup;
	Action onCancel;

	public void Show(string message, Action onCancel = null)
	{
		this.onCancel = onCancel;
		ActivityPopup.CancelDelegate cancel = Cancel;
		if(onCancel == null)
		{
			cancel = null;
		}
		if(popup == null)
		{
			popup = ActivityPopup.Show(message, cancel);
		}
		else
		{
			popup.SetMessage(message);
			popup.SetCancelDelegate(cancel);
		}
	}

	public void Cancel(ActivityPopup p)
	{
		popup = null;
		if(onCancel != null)
		{
			var tmp = onCancel;
			onCancel = null;
			tmp();
		}
	}

	public void Hide()
	{
		if(popup != null)
		{
			MonoSingleton<PopupSystem>.instance.Pop();
			popup = null;
			onCancel = null;
		}
	}
}
