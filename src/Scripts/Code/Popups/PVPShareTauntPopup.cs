/*
 * Init builds the share sentence from the result and the taunt and shows it. Share opens a tweet
 * page with that text. Share, the back button and the back key all end in Close, which pops the
 * popup and then runs doAfterShare.
 */
using System;
using UnityEngine;

// Offers to share the taunt of a finished challenge with the opponent; either way doAfterShare runs when it closes.
public class PVPShareTauntPopup : Popup
{
	[SerializeField] private UILabel messageLabel;

	public string shareText { get; private set; }
	public string opponentFacebookId { get; private set; }

	private Action doAfterShare;

	public void Init(string taunt, string opponentName, string opponentFacebookName, string opponentFacebookId, string trackName, bool? won, string myTime, string timeDiff, Action doAfterShare)
	{
		this.opponentFacebookId = opponentFacebookId;
		this.doAfterShare = doAfterShare;
		// For example, won true, opponent "Rival" and diff "0.52" give "beat Rival by 0.52"; a
		// draw leaves the time difference out.
		string result = won == null ? "tied with " + opponentName : (won.Value ? "beat " : "lost to ") + opponentName + " by " + timeDiff;
		shareText = "I " + result + " on " + trackName + " (" + myTime + "): \"" + taunt + "\"";
		if (messageLabel != null)
			messageLabel.text = shareText;
	}

	private void OnClickShare()
	{
		Application.OpenURL("https://twitter.com/intent/tweet?text=" + Uri.EscapeDataString(shareText));
		Close();
	}

	private void Close()
	{
		PopupSystem.instance.Pop();
		doAfterShare();
	}

	protected override void OnClickBack()
	{
		Close();
	}

	protected override void DoBack()
	{
		Close();
	}
}
