/*
 * Shows one message of the messages array at a time, starting at index 0 when Start runs and
 * moving on one per Next click. A Next on the last message goes through Choose with "ok", which
 * passes the choice to the callback that Show stored, or pops the popup when no callback was
 * given.
 */
using UnityEngine;

// A popup that pages through several messages; after the last one it closes (or calls back instead).
public class MultiMessagePopup : MessagePopup
{
	[SerializeField]
	private string[] messages;

	private int index;

	public string[] Messages
	{
		get { return messages; }
		set { messages = value; }
	}

	public static MultiMessagePopup Show(string name, Alert.Callback callback = null)
	{
		MultiMessagePopup popup = Create<MultiMessagePopup>(name);
		popup.callback = callback;
		MonoSingleton<PopupSystem>.instance.Push(popup);
		return popup;
	}

	protected override void Start()
	{
		base.Start();
		ShowMessage(0);
	}

	private void ShowMessage(int i)
	{
		index = i;
		// A null array or an index past its end shows an empty message instead of throwing.
		SetMessage(title, messages != null && i < messages.Length ? messages[i] : string.Empty);
	}

	private void OnClickNext()
	{
		if (messages != null && index + 1 < messages.Length)
			ShowMessage(index + 1);
		else
			Choose("ok");
	}

	public override void Choose(string action)
	{
		if (callback != null)
			callback(this, action);
		else
			MonoSingleton<PopupSystem>.instance.Pop();
	}
}
