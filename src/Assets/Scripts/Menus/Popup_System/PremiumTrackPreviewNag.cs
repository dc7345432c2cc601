/*
 * Nag popup like the jam teaser, but the analytics name it passes to PremiumJamPopup.Init can be
 * set. "Get it" swaps itself for that popup and hands it onFinished, while back pops, shows an
 * exit ad and calls onFinished.
 */
using UnityEngine;

public class PremiumTrackPreviewNag : Popup
{
	public System.Action onFinished;
	public string analyticsName = "track_preview_nag";

	protected override void Start()
	{
		base.Start();
	}

	protected void OnClickGetIt()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		popupSystem.Pop();
		var popup = popupSystem.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		popup.Init(analyticsName);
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
		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Premium");
		if(onFinished != null)
		{
			onFinished();
		}
	}
}
