/*
 * Progress popup whose failure state lives only in the Animator's "failed" bool, which is reset to
 * false on Awake. Show creates and pushes one instance. The buttons and each frame's Update
 * forward to the public callbacks, and DoBack is empty, so Escape and the brake button do nothing
 * here.
 */
using UnityEngine;
using System;

public class SendToServerPopup : Popup
{
	public delegate void CancelDelegate(SendToServerPopup popup);

	public System.Action onTryAgain;
	public System.Action onCancel;
	public System.Action onUpdate;

	[SerializeField] UILabel label;
	[SerializeField] Animator animator;

	public bool isFailure
	{
		get
		{
			return animator.GetBool("failed");
		}
	}

	public static SendToServerPopup Show()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		var popup = popupSystem.CreatePopup<SendToServerPopup>("SendToServerPopup");
		popupSystem.Push(popup);
		return popup;
	}

	void Awake()
	{
		SetFailure(false);
	}

	public void SetText(string text)
	{
		label.text = text;
	}

	public void SetFailure(bool failure)
	{
		animator.SetBool("failed", failure);
	}

	void OnClickTryAgain()
	{
		if(onTryAgain != null) onTryAgain();
	}

	void OnClickCancel()
	{
		if (onCancel != null) onCancel();
	}

	protected override void Update() 
	{ 
		base.Update(); 
		if(onUpdate != null)
		{
			onUpdate();
		}
	}

	protected override void DoBack() 
	{ 
	}
}
