/*
 * Setup stores the three actions and fills the labels from the challenge results, skipping any
 * label that isn't assigned. Continue, watch and back each pop the popup system first and then run
 * their own action.
 */
using System;
using Drasania.Net;
using UnityEngine;

// The result of a finished challenge: both players' times and taunts; continue, watch the opponent's replay, or close.
public class PVPResultsPopup : Popup
{
	[SerializeField] private UILabel myNameLabel;
	[SerializeField] private UILabel myTimeLabel;
	[SerializeField] private UILabel opponentNameLabel;
	[SerializeField] private UILabel opponentTimeLabel;
	[SerializeField] private UILabel opponentTauntLabel;
	[SerializeField] private UILabel resultLabel;

	private Action onContinue;
	private Action onWatch;
	private Action onClose;

	public ChallengeResults results { get; private set; }

	public void Setup(ChallengeResults results, Profile me, Profile opponent, Action onContinue, Action onWatch, Action onClose)
	{
		this.results = results;
		this.onContinue = onContinue;
		this.onWatch = onWatch;
		this.onClose = onClose;
		SetText(myNameLabel, me.name);
		SetText(myTimeLabel, RaceTimeUtil.FormatScore(results.myScore.GetValueOrDefault(), "N/A"));
		// Without an opponent profile the name shows as "Random".
		SetText(opponentNameLabel, opponent != null ? opponent.name : "Random");
		SetText(opponentTimeLabel, RaceTimeUtil.FormatScore(results.opponentScore.GetValueOrDefault(), "N/A"));
		SetText(opponentTauntLabel, results.opponentTaunt ?? string.Empty);
		// Having no score of my own loses, a missing opponent score wins, equal scores draw, and
		// otherwise the lower score wins. For example, 61.2 against 63.0 gives true, which shows
		// "You won!".
		bool? won = !results.myScore.HasValue ? false : !results.opponentScore.HasValue ? true
			: results.myScore == results.opponentScore ? (bool?)null : results.myScore < results.opponentScore;
		SetText(resultLabel, won == null ? "Draw" : won.Value ? "You won!" : "You lost");
	}

	private static void SetText(UILabel label, string text)
	{
		if (label != null)
			label.text = text;
	}

	private void OnClickContinue()
	{
		PopupSystem.instance.Pop();
		onContinue();
	}

	private void OnClickWatch()
	{
		PopupSystem.instance.Pop();
		onWatch();
	}

	protected override void OnClickBack()
	{
		PopupSystem.instance.Pop();
		onClose();
	}

	protected override void DoBack()
	{
		OnClickBack();
	}
}
