/*
 * Lets the player edit a prefilled message and post it to Twitter, or follow an account. Empty
 * text posts nothing but still closes the popup. Following sets and saves a preference that hides
 * the follow button on later Init calls.
 */
using UnityEngine;
using System.Collections.Generic;

public class TweetPopup : Popup
{
	[SerializeField] UILabel messageLabel;
	[SerializeField] UIInput textInput;
	[SerializeField] PopupButton followButton;

	public void Init(string message)
	{
		textInput.value = message;

		followButton.gameObject.SetActive(!GamePrefs.isTwitterFollowed);
	}

	void OnClickTweet(MenuButton.ClickEvent e)
	{
		string message = textInput.value;

		if (message.Length > 0) 
		{
			TwitterSDK.ForcePostStatusUpdate(message);
		}

		OnClickBack();
	}

	void OnClickTwitterFollow(MenuButton.ClickEvent e)
	{
		TwitterSDK.PerformRequest("post", "/1.1/friendships/create.json", new Dictionary<string, string>() { {"screen_name", "examplegameaccount"}, {"follow", "true"} });

		GamePrefs.isTwitterFollowed = true;
		GamePrefs.Save();

		followButton.gameObject.SetActive(false);
	}
}
