/*
 * Checks the trimmed input against the allowed characters. On failure it shows an alert and keeps
 * the popup open; otherwise it pops the popup and passes the name on.
 */
using System;
using UnityEngine;

/// <summary>Login step where the player chooses a username: 3-15 letters a-z, digits, dashes or underscores.</summary>
public class LoginFlowUsername : Popup
{
	public Action<string> onClickDone;
	public Action onClickCancel;

	[SerializeField] private UIInput usernameInput;

	public void SetDefaultText(string text)
	{
		// A null default leaves the field empty.
		usernameInput.value = text ?? string.Empty;
	}

	private void OnClickDone()
	{
		string username = usernameInput.value.Trim();
		if (!FindFriend.ValidateString(username, "abcdefghijklmnopqrstuvwxyz-_0123456789"))
		{
			Alert.Show("Invalid username", "Enter a username of 3-15 characters: the letters a-z, numbers, dashes and underscores.", Alert.Type.Ok);
			return;
		}
		// The popup is removed before the callback runs.
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onClickDone != null)
		{
			onClickDone(username);
		}
	}

	private void OnClickCancel()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onClickCancel != null)
		{
			onClickCancel();
		}
	}

	protected override void OnClickBack()
	{
		OnClickCancel();
	}

	protected override void DoBack()
	{
		OnClickCancel();
	}
}
