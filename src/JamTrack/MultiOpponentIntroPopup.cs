using System;

// Explains racing several Jam opponents at once (a premium feature); OK runs onClickOK after closing.
public class MultiOpponentIntroPopup : Popup
{
	public Action onClickOK;

	/// <summary>
	/// The caller sets onClickOK on the returned instance after it has been pushed.
	/// </summary>
	public static MultiOpponentIntroPopup Show()
	{
		MultiOpponentIntroPopup popup = MessagePopup.Create<MultiOpponentIntroPopup>("MultiOpponentIntroPopup");
		PopupSystem.instance.Push(popup);
		return popup;
	}

	private void OnClickOK()
	{
		PopupSystem.instance.Pop();
		if (onClickOK != null)
			onClickOK();
	}
}
