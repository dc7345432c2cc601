/*
 * Keeps the game's tunable settings in static state: store purchase ids and pack sizes, PvP
 * options, popup texts, rate-us thresholds, ad pacing and ad waterfalls, and per-key bug-report
 * chances. The static constructor creates the premium pack objects and then calls
 * SetDefaultResources, which writes every default; in TURBO_DEBUG builds that step also rebuilds
 * the ad waterfalls from a debug setting. Readers query the shared state directly or through
 * helpers such as GetRewardPurchaseId, IsAdLocationEnabled and GetSendBugReportChance, each of
 * which falls back to a default when no entry exists.
 */
using System.Collections.Generic;
using UnityEngine;

public static class GameABTests
{
	public const string ChartboostAdManager = "chartboost";
	public const string FuseboxxAdManager = "fuseboxx";
	public const string AppLovinAdManager = "applovin";
	public const string UnityAdsManager = "unityads";

	private const string AdWaterfallPrioPrefix = "prio ";
	private const string EnabledAdLocationPostfix = " enabled";
	private const string RewardedVideoPrioPrefix = "rewarded video prio ";

	/// <summary>
	/// A purchase id paired with the number of rockets it grants; the copy constructor copies both
	/// fields.
	/// </summary>
	public class RocketPack
	{
		public string purchaseId;
		public int numRockets;

		public RocketPack()
		{
		}

		public RocketPack(RocketPack other)
		{
			this.purchaseId = other.purchaseId;
			this.numRockets = other.numRockets;
		}

		public void Set(string purchaseId, int numRockets)
		{
			this.purchaseId = purchaseId;
			this.numRockets = numRockets;
		}
	}

	public class TimeExtenderPack
	{
		public string purchaseId;
		public int numTimeExtenders;

		public TimeExtenderPack()
		{
		}

		public TimeExtenderPack(TimeExtenderPack other)
		{
			this.purchaseId = other.purchaseId;
			this.numTimeExtenders = other.numTimeExtenders;
		}

		public void Set(string purchaseId, int numTimeExtenders)
		{
			this.purchaseId = purchaseId;
			this.numTimeExtenders = numTimeExtenders;
		}
	}

	public class PVP
	{
		/// <summary>
		/// The three PvP time-extender packs are created here so that SetDefaultResources can call
		/// Set on them without null checks.
		/// </summary>
		public TimeExtenderPack timeExtenderPackSmall = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackMedium = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackLarge = new TimeExtenderPack();

		public string xpBoostPurchaseId;
		public string timeExtenderPopupTitle;
		public string timeExtenderPopupRefillTitle;
		public int matchesPlayedUntilFreeXPBoost;
		public bool facebookTagFriends;
		public bool facebookUseIosComposer;
		public bool alwaysAllowTaunt;
		public string xpBoostVideoDescription;
		public float xpBoostVideoMultiplier;
		public string xpBoostBuyDescription;
		public float xpBoostBuyMultiplier;
		public int nextLevelUpRewardNagInterval;
		/// <summary>
		/// Per-key overrides for PvP reward purchase ids; SetDefaultResources empties it.
		/// </summary>
		public Dictionary<string, string> rewardPurchaseIds = new Dictionary<string, string>();

		/// <summary>
		/// Returns the override for key when one is stored, and otherwise the id from
		/// PurchaseId.GetPvpRewardPurchaseId.
		/// </summary>
		public string GetRewardPurchaseId(string key)
		{
			if (rewardPurchaseIds.ContainsKey(key))
			{
				return rewardPurchaseIds[key];
			}
			return PurchaseId.GetPvpRewardPurchaseId(key);
		}
	}

	public class PremiumPack
	{
		public string purchaseId;
		public int numRounds;

		public void Set(string purchaseId, int numRounds)
		{
			this.purchaseId = purchaseId;
			this.numRounds = numRounds;
		}
	}

	public static bool hasLoadedTests = false;
	public static RocketPack rocketPackSmall = new RocketPack();
	public static RocketPack rocketPackMedium = new RocketPack();
	public static RocketPack rocketPackLarge = new RocketPack();
	public static PVP pvp = new PVP();
	/// <summary>
	/// The array starts with three null slots; the static constructor fills them before any Set
	/// call.
	/// </summary>
	public static PremiumPack[] premiumPacks = new PremiumPack[3];
	public static string rocketPopupTitle;
	public static string rocketPopupRefillTitle;
	public static bool rocketPopupRefillEnabled;
	public static string premiumPopupTitle;
	public static string premiumPopupText;

	// Career
	public static bool unlockCareerTracksOneByOne;

	// Rate Us
	public static int? rateUsJamAttemptsRequirement;
	/// <summary>
	/// Both rate-us values are nullable, and SetDefaultResources resets them to null.
	/// </summary>
	public static int? rateUsShownNumberOfTimes;

	public static bool enableAdsForBuyers;

	/// <summary>
	/// SetDefaultResources sets this to 300, which is five minutes.
	/// </summary>
	public static int secondsBetweenAds;
	public static int maxAdsPerDay;
	public static int minStartedRacesForAds;
	public static int minCompletedTracksForAds;
	/// <summary>
	/// Ad network names in priority order; filled only by DebugAdWaterfall in the shown code.
	/// </summary>
	public static List<string> adWaterfall = new List<string>();
	public static HashSet<string> enabledAdLocations = new HashSet<string>();

	public static List<string> rewardedVideoWaterfall = new List<string>();

	/// <summary>
	/// A key without an entry gets 1.0, so a report for an unlisted key is always sent.
	/// </summary>
	public static float GetSendBugReportChance(string key)
	{
		float chance;
		if (sendBugReportChance.TryGetValue(key, out chance))
		{
			return chance;
		}
		return 1.0f; // default to always send
	}
	/// <summary>
	/// Although it is declared after the method, this field initializer runs before the static
	/// constructor body, so the Clear in SetDefaultResources finds a dictionary.
	/// </summary>
	private static Dictionary<string, float> sendBugReportChance = new Dictionary<string, float>();

	static GameABTests()
	{
		// The packs must exist before SetDefaultResources calls Set on premiumPacks[0..2], or that
		// call would throw on a null slot.
		for (int i = 0; i < premiumPacks.Length; ++i)
		{
			premiumPacks[i] = new PremiumPack();
		}
		SetDefaultResources();
	}

	private static void SetDefaultResources()
	{
		rocketPackSmall.Set("com.drasania.madskillsmotocross2.rockets.n10", 10);
		rocketPackMedium.Set("com.drasania.madskillsmotocross2.rockets.n40", 40);
		rocketPackLarge.Set("com.drasania.madskillsmotocross2.rockets.n400", 400);
		rocketPopupRefillEnabled = true;

		pvp.timeExtenderPackSmall.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.pack", 5);
		pvp.timeExtenderPackMedium.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.big.pack", 12);
		pvp.timeExtenderPackLarge.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.huge.pack", 30);
		pvp.xpBoostPurchaseId = "com.drasania.madskillsmotocross2.pvp.xpboost.a";
		pvp.matchesPlayedUntilFreeXPBoost = 3;
		pvp.facebookTagFriends = false;
		pvp.facebookUseIosComposer = false;
		pvp.xpBoostVideoDescription = "+50% more XP this race";
		pvp.xpBoostVideoMultiplier = 0.5f;
		pvp.xpBoostBuyDescription = "+10% more XP forever!";
		pvp.xpBoostBuyMultiplier = 0.1f;
		pvp.nextLevelUpRewardNagInterval = 3;
		pvp.alwaysAllowTaunt = false;
		// With no overrides, every GetRewardPurchaseId call falls through to PurchaseId.
		pvp.rewardPurchaseIds.Clear();

		premiumPacks[0].Set("com.drasania.madskillsmotocross2.premium.n3", 3);
		premiumPacks[1].Set("com.drasania.madskillsmotocross2.premium.n10", 10);
		premiumPacks[2].Set("com.drasania.madskillsmotocross2.premium.n40", 40);

		rateUsJamAttemptsRequirement = null;
		rateUsShownNumberOfTimes = null;

		unlockCareerTracksOneByOne = false;

		enableAdsForBuyers = false;

		secondsBetweenAds = 300; // 5 min
		maxAdsPerDay = 5;
		minStartedRacesForAds = 0;
		minCompletedTracksForAds = 0;
		// Cleared, so IsAdLocationEnabled returns false for every location until entries are
		// added.
		enabledAdLocations.Clear();

		// Because of the Conditional attribute, this call is removed entirely when TURBO_DEBUG is
		// not defined, and the waterfalls keep their prior contents.
		DebugAdWaterfall();

		sendBugReportChance.Clear();
	}

	public static bool IsAdLocationEnabled(string location)
	{
		// Exact, case-sensitive match against the HashSet.
		return enabledAdLocations.Contains(location);
	}

	public static void OnResourcesUpdated()
	{
	}

	public static void SetPurchaseCounts()
	{
		Purchases purchases = Purchases.instance;
	}

	[System.Diagnostics.Conditional("TURBO_DEBUG")]
	private static void DebugAdWaterfall()
	{
		// An empty or null setting leaves both waterfalls untouched.
		var adPrio = DebugSettings.instance.adManager;
		if (!string.IsNullOrEmpty(adPrio))
		{
			adWaterfall.Clear();
			rewardedVideoWaterfall.Clear();

			// "all" loads a fixed order; the rewarded-video list leaves out the fuseboxx manager.
			if (adPrio == "all")
			{
				adWaterfall.Add(AppLovinAdManager);
				adWaterfall.Add(UnityAdsManager);
				adWaterfall.Add(FuseboxxAdManager);
				adWaterfall.Add(ChartboostAdManager);

				rewardedVideoWaterfall.Add(AppLovinAdManager);
				rewardedVideoWaterfall.Add(UnityAdsManager);
				rewardedVideoWaterfall.Add(ChartboostAdManager);
			}
			else
			{
				// Any other value is used verbatim as the single entry of both lists, for example
				// "applovin".
				adWaterfall.Add(adPrio);
				rewardedVideoWaterfall.Add(adPrio);
			}
		}
	}
	
	private static bool IsValidPurchaseId(string purchaseId)
	{
		// An unknown id is logged as an error and reported as false, not thrown.
		if (Purchases.instance.GetPurchasableItem(purchaseId) == null)
		{
			Debug.LogError("Unknown purchase id: " + purchaseId);
			return false;
		}
		return true;
	}
}
