/*
 * Nag popup that, on "get it now", pops itself and pushes a PremiumJamPopup carrying the same
 * onFinished callback. Going back pops it and calls onFinished directly.
 */
using UnityEngine;

public class PremiumJamNagTeaser : Popup
{
	public System.Action onFinished;

	protected override void Start()
	{
		base.Start();
	}

	protected void OnClickGetItNow()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		popupSystem.Pop();
		var popup = popupSystem.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		popup.Init("nag_teaser");
		popup.onFinished = onFinished;
		popupSystem.Push(popup);
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if(onFinished != null)
		{
			onFinished();
		}
	}
}
