/*
 * Wraps one SendToServerPopup so callers can call Show repeatedly. The first call pushes the popup
 * and wires its buttons and per-frame update to this object; later calls only replace the stored
 * callbacks. Hide pops the popup and drops all callbacks.
 */
using UnityEngine;
using System;

public class SharedSendToServerPopup
{
	SendToServerPopup popup;
	public System.Action onTryAgain;
	public System.Action onCancel;
	public System.Action onUpdate;

	public bool isShowing { get { return popup != null; } }
	public bool isFailure { get { return popup != null && popup.isFailure; } }

	public void Show(Action retryAction=null, Action onCancel=null, Action closeAction=null)
	{
		this.onTryAgain = retryAction;
		this.onCancel = onCancel;
		this.onUpdate = closeAction;

		if(popup == null)
		{
			popup = SendToServerPopup.Show();
			popup.onTryAgain = TryAgain;
			popup.onCancel = Cancel;
			popup.onUpdate = Update;
		}
	}

	public void SetText(string text)
	{
		if(popup != null)
		{
			popup.SetText(text);
		}
	}

	public void Cancel()
	{
		// Captured before Hide clears onCancel, so the caller's cancel still runs after the popup
		// is popped.
		System.Action action = onCancel;
		Hide();
		if(action != null)
		{
			action();
		}
	}

	public void SetFailure()
	{
		if(popup != null)
		{
			popup.SetFailure(true);
		}
	}

	public void TryAgain()
	{
		if(popup != null)
		{
			popup.SetFailure(false);
		}
		if(onTryAgain != null)
		{
			onTryAgain();
		}
	}

	void Update()
	{
		if(onUpdate != null)
		{
			onUpdate();
		}
	}

	public void Hide()
	{
		if(popup != null)
		{
			MonoSingleton<PopupSystem>.instance.Pop();
			popup = null;
			onTryAgain = null;
			onCancel = null;
			onUpdate = null;
		}
	}
}
