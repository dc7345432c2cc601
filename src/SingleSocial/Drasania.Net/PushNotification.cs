using System;
using UnityEngine;

// The sign showing a push notification that arrived in game, with the sender's avatar; tapping it runs buttonAction.
public class PushNotification : Notification
{
	[SerializeField] private UISprite avatarSprite;
	[SerializeField] private UITexture avatarTexture;

	public Action<PushNotification> buttonAction;

	public void SetPushNotification(string text, Action<PushNotification> buttonAction, Texture2D avatar)
	{
		this.buttonAction = buttonAction;
		title.text = text;
		if (avatar != null)
			AvatarManager.SetPicture(avatar, avatarSprite, avatarTexture);
	}

	// Sent by NGUI when the sign is tapped.
	void OnClick()
	{
		if (buttonAction != null)
			buttonAction(this);
	}
}
