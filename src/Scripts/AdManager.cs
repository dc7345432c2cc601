/*
 * Keeps one AdNetwork per name, started the first time that name is asked for. Rewarded videos
 * come from the first network, in the order of the rewarded-video waterfall, that has one ready.
 * Interstitials come from the first network in the list that has one. Startup either lets the
 * debug settings pick the networks or starts those of the ad waterfall. ShowAd runs
 * IsAllowedToShowAd's checks, adds one to the per-day count kept in GamePrefs and records the
 * time. Both show paths set the sound manager's adIsShowing flag while the ad is up.
 */
using System;
using System.Collections.Generic;
using Ads;
using UnityEngine;

// Shows interstitial ads at the enabled ad locations and rewarded videos, through the ad networks of the A/B-tested waterfalls.
public class AdManager : MonoSingleton<AdManager>
{
	private readonly List<AdNetwork> networks = new List<AdNetwork>();
	private DateTime lastAdTime = DateTime.MinValue;

	// False while something else (an alert) has the screen.
	public bool mayShowAds = true;
	public int numStartedRaces;

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
	}

	public void Startup()
	{
		if (DebugSettings.instance.userSelectsAdManagers)
			DebugSettings.instance.SelectAdManagers();
		else
			InitAdManagers(GameABTests.adWaterfall);
	}

	public void InitAdManagers(List<string> names)
	{
		foreach (string name in names)
			GetNetwork(name);
		// Only waterfall entries that are also in names load a rewarded video, so an entry missing
		// from names starts no network here.
		foreach (string name in GameABTests.rewardedVideoWaterfall)
			if (names.Contains(name))
				GetNetwork(name).LoadRewardedVideo();
	}

	private AdNetwork GetNetwork(string name)
	{
		AdNetwork network = networks.Find(n => n.name == name);
		if (network == null)
		{
			network = new AdNetwork(name);
			network.Start();
			networks.Add(network);
			Debug.Log("Started ad network " + name);
		}
		return network;
	}

	private AdNetwork rewardedVideoNetwork
	{
		get
		{
			foreach (string name in GameABTests.rewardedVideoWaterfall)
			{
				AdNetwork network = networks.Find(n => n.name == name);
				if (network != null && network.hasRewardedVideo)
					return network;
			}
			return null;
		}
	}

	public bool hasRewardedVideo
	{
		get { return rewardedVideoNetwork != null; }
	}

	public void LoadRewardedVideo()
	{
		foreach (string name in GameABTests.rewardedVideoWaterfall)
			GetNetwork(name).LoadRewardedVideo();
	}

	public void ShowRewardedVideo(Action<bool> onFinished)
	{
		AdNetwork network = rewardedVideoNetwork;
		if (network == null)
		{
			onFinished(false);
			return;
		}
		MonoSingleton<GameSoundManager>.instance.adIsShowing = true;
		network.ShowRewardedVideo(success => {
			MonoSingleton<GameSoundManager>.instance.adIsShowing = false;
			onFinished(success);
		});
	}

	// Shows an ad if this location may have one now; onDone runs when it closes, or at once if none was shown.
	public bool ShowAd(string location, Action onDone = null)
	{
		// When the location is refused or no interstitial is ready, onDone still runs at once and
		// the method returns false.
		AdNetwork network = IsAllowedToShowAd(location) ? networks.Find(n => n.hasInterstitial) : null;
		if (network == null)
		{
			if (onDone != null)
				onDone();
			return false;
		}

		int day, numAds;
		GamePrefs.GetNumAdsDuringDay(out day, out numAds);
		int today = DateTime.Now.DayOfYear;
		// The count restarts at 1 when the stored day isn't today. For example, stored day 40 with
		// 3 ads and today 41 stores (41, 1), while today 40 stores (40, 4).
		GamePrefs.SetNumAdsDuringDay(today, day == today ? numAds + 1 : 1);
		lastAdTime = DateTime.UtcNow;

		MonoSingleton<GameSoundManager>.instance.adIsShowing = true;
		network.ShowInterstitial(location, () => {
			MonoSingleton<GameSoundManager>.instance.adIsShowing = false;
			if (onDone != null)
				onDone();
		});
		return true;
	}

	private bool IsAllowedToShowAd(string location)
	{
		DebugSettings settings = DebugSettings.instance;
		if (settings.alwaysShowAds)
			return true;
		// alwaysShowAds above skips every check; from here each check below must pass.
		if (!mayShowAds || numStartedRaces < GameABTests.minStartedRacesForAds)
			return false;
		if (!settings.activateAllAdLocations && !GameABTests.IsAdLocationEnabled(location))
			return false;
		if (!GameABTests.enableAdsForBuyers && MonoSingleton<Purchases>.instance.HasBoughtAnything())
			return false;
		if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastAdTime, GameABTests.secondsBetweenAds))
			return false;

		int completedTracks, acedTracks;
		Divisions.instance.CountCompletedTracks(out completedTracks, out acedTracks);
		if (completedTracks < GameABTests.minCompletedTracksForAds)
			return false;

		int day, numAds;
		GamePrefs.GetNumAdsDuringDay(out day, out numAds);
		// A stored day other than today means no ads have been counted today, so the ad is allowed
		// without looking at numAds.
		return day != DateTime.Now.DayOfYear || numAds < GameABTests.maxAdsPerDay;
	}
}
