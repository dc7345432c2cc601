using UnityEngine;

// Shown when a challenge's clock has run out: use a time extender to get another minute, buy some, or give up.
public class PVPUseOneClockPopup : Popup
{
	[SerializeField] private UILabel messageLabel;

	public override void OnEnter()
	{
		if (messageLabel != null)
		{
			long extenders = Purchases.instance.GetNumberOfAvailableTimeExtenders();
			messageLabel.text = extenders > 0 ? "Your time is up!\nUse one of your " + extenders + " clocks for another minute?" : "Your time is up!\nGet more time to keep racing.";
		}
	}

	private void OnClickUseClock()
	{
		if (Purchases.instance.UseTimeExtender())
		{
			PopupSystem.instance.Pop();
			return;
		}
		BuyTimePopup popup = PopupSystem.instance.CreatePopup<BuyTimePopup>("BuyTime");
		popup.Init(true, "time_up");
		PopupSystem.instance.Push(popup);
	}

	private void OnClickGiveUp()
	{
		PopupSystem.instance.Pop();
		ChallengeController.instance.FinishChallenge(null);
	}
}
