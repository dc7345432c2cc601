/*
 * Lets the player step through Nation.nations with wrap-around buttons, then through the chosen
 * nation's regions, with a "no region" slot before the first. Done and Cancel both pop the popup
 * before calling the matching callback, and back input counts as Cancel.
 */
using System;
using Drasania.Net;
using UnityEngine;

/// <summary>Login step where the player picks a nation, first the detected country, and a region if it has any.</summary>
public class LoginFlowNation : Popup
{
	public Action<Nation, Region> onClickDone;
	public Action onClickCancel;

	[SerializeField] private UILabel nationLabel;
	[SerializeField] private UILabel regionLabel;

	private int nationIndex;
	private int regionIndex = -1;	// -1: no region

	private Nation nation { get { return Nation.nations[nationIndex]; } }
	private Region region { get { return regionIndex < 0 ? null : nation.regions[regionIndex]; } }

	protected override void Start()
	{
		string countryCode = MonoSingleton<CountryDetection>.instance.countryCode;
		// FindIndex gives -1 when the country is null or not a known nation, so the first nation
		// is used.
		nationIndex = Mathf.Max(0, Nation.nations.FindIndex(n => n.id == countryCode));
		UpdateLabels();
		base.Start();
	}

	// The button's argument is the step: "1" next, "-1" previous.
	private void OnClickNation(MenuButton.ClickEvent e)
	{
		int count = Nation.nations.Count;
		// % binds before +, so the step is reduced and then wrapped: with 10 nations, index 0 and
		// step -1 gives (0 + -1 + 10) % 10 = 9.
		nationIndex = (nationIndex + int.Parse(e.arguments[0]) % count + count) % count;
		// Region indices belong to the old nation, so the region goes back to none.
		regionIndex = -1;
		UpdateLabels();
	}

	private void OnClickRegion(MenuButton.ClickEvent e)
	{
		int count = nation.regions.Count + 1;
		// Shifts by one so that -1 becomes slot 0: with 3 regions (count 4), index 2 and step 1
		// gives (2 + 1 + 1 + 4) % 4 - 1 = -1, back to no region.
		regionIndex = (regionIndex + 1 + int.Parse(e.arguments[0]) % count + count) % count - 1;
		UpdateLabels();
	}

	private void UpdateLabels()
	{
		nationLabel.text = nation.name;
		regionLabel.text = region == null ? string.Empty : region.name;
	}

	private void OnClickDone()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onClickDone != null)
		{
			onClickDone(nation, region);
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
