/*
 * Yes/no prompt with a message and a privacy button that is shown only when a link is given.
 * Either answer pops the popup before calling its callback, while the privacy button opens the
 * link without closing the popup.
 */
using UnityEngine;

public class SubscribePopup : Popup
{
	private System.Action onYes;
	private System.Action onNo;
	private string privacyLink;

	[SerializeField] UILabel messageLabel;
	[SerializeField] GameObject privacyButton;

	public void Init(System.Action onYes, System.Action onNo, string privacyLink, string subscribeText)
	{
		messageLabel.text = subscribeText;
		privacyButton.SetActive(!string.IsNullOrEmpty(privacyLink));
		this.privacyLink = privacyLink;
		this.onNo = onNo;
		this.onYes = onYes;
	}

	void OnClickYes()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if(onYes != null)
		{
			onYes();
		}
	}

	void OnClickNo()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if(onNo != null)
		{
			onNo();
		}
	}

	void OnClickPrivacy()
	{
		Application.OpenURL(privacyLink);
	}
}
