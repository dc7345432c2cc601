/*
 * A MonoBehaviour that holds debug switches, each optionally tagged with a group label, and
 * exposes them through a lazily created singleton. The `instance` getter clones a resource prefab
 * named "DebugSettings" if one exists, or otherwise adds the component to a new empty object, and
 * then runs Init once. Init persists the object across scene loads, normalizes the server URL and,
 * when deferred-purchase testing is on, listens for deferred purchases. Update then applies the
 * time scale and completes such a purchase after five real seconds. Other members draw sound
 * toggles, unlock the next bike achievement and step through a chain of yes/no prompts for ad
 * managers.
 */
using System;
using Drasania;
using System.Collections.Generic;

using UnityEngine;
using Achievements;

public class DebugSettings : MonoBehaviour
{
  /// <summary>
  /// Asset-database path of the prefab; the instance getter loads by the Resources-relative name
  /// instead.
  /// </summary>
  public const string PrefabPath = "Assets/Resources/DebugSettings.prefab";

  /// <summary>
  /// Attaches a group label string to a field; the attribute only stores the label.
  /// </summary>
  public class GroupAttribute : System.Attribute
  {
    public string group;
    public GroupAttribute(string group)
    {
      this.group = group;
    }
  }

  public enum ScriptEditedType
  {
    DoNothing,
    Stop,
    StopAndRestart
  }
  [HideInInspector]
  public ScriptEditedType scriptEditedResponse = ScriptEditedType.Stop;

  [GroupAttribute("TurboNet")]
  public string turbonetUrl = string.Empty;

  [GroupAttribute("TurboNet")]
  public string turbonetGame = "madskillsmotocross2-debug";

  [GroupAttribute("Debug")]
  public bool showRidersLeftSide = true;

  [HideInInspector]
  public string startTrack = string.Empty;

  [GroupAttribute("Game")]
  public GameSystem.GameMode gameMode = GameSystem.GameMode.Career;

  [GroupAttribute("Game")]
  public int bikeClass = -1;

  [HideInInspector]
  public string environment = string.Empty;


  [GroupAttribute("Career")]
  public bool unlockAllTracks = true;


  public enum OverrideQuality
  {
    DontOverride,
    High,
    Medium,
    Low
  }

  public OverrideQuality graphicQualityOverride = OverrideQuality.DontOverride;


  [GroupAttribute("Debug")]
  public bool useRawUserFiles     = false;
  [GroupAttribute("Skins")]
  public bool editableBikeSkins   = false;
  [GroupAttribute("Game")]
  public bool showBikeSkeleton    = false;
  [GroupAttribute("Game")]
  public bool showOpponentArrowGizmo = false;
  [GroupAttribute("Game")]
  public bool saveAllReplays      = false;
  [GroupAttribute("Game")]
  public float winAfterTime       = 0.0f;
  [GroupAttribute("Game")]
  public float loseAfterTime      = 0.0f;
  [GroupAttribute("Debug")]
  public float menuAnimationSpeed = 1.0f;
  [GroupAttribute("Debug")]
  public float timeScale  = 1.0f;

  [GroupAttribute("TurboNet")]
  public string facebookAccessToken = string.Empty;

  [GroupAttribute("TurboNet")]
  public bool turboNetPollingEnabled = true;

  [GroupAttribute("TurboNet")]
  public bool autoLogin = true;

  [GroupAttribute("TurboNet")]
  public bool syncWithTurboCloud = true;

  [GroupAttribute("Purchases")]
  public bool freeInAppPurchases = false;

  [GroupAttribute("GameServices")]
  public string gameServicesPlayerId = "testare1";

  [GroupAttribute("GameServices")]
  public string gameServicesAlias = "testare1";

  [GroupAttribute("Career")]
  public bool alwaysUnlockNextDivision = false;

  [GroupAttribute("Debug")]
  public bool showPositionDiffs = false;

  [GroupAttribute("Debug")]
  public bool drawRestartDebugLines = false;
  [GroupAttribute("Debug")]
  public bool drawCameraDebugLines = false;
  [GroupAttribute("Debug")]
  public bool changeTimescale = false;
  [GroupAttribute("Debug")]
  public bool drawSpriteAABB = false;

  [GroupAttribute("HUD")]
  public bool diagonalControls = false;
  [GroupAttribute("HUD")]
  public float dpi = 0.0f;
  [GroupAttribute("Debug")]
  public bool printLoadedTextures = false;

  [GroupAttribute("Sound")]
  public float throttleInAirForSecounds = 0.5f;

  [GroupAttribute("Sound")]
  public bool engineSound = true;
  [GroupAttribute("Sound")]
  public bool wheelsSound = true;
  [GroupAttribute("Sound")]
  public bool wheelCrunchSound = true;
  [GroupAttribute("Sound")]
  public bool riderArgsSound = true;
  [GroupAttribute("Sound")]
  public bool riderImpactSound = true;
  [GroupAttribute("Sound")]
  public bool bikeJumpSound = true;
  [GroupAttribute("Sound")]
  public bool bikeImpactSound = true;
  [GroupAttribute("Sound")]
  public bool bikeRocketSound = true;
  [GroupAttribute("Sound")]
  public bool windSound = true;
  [GroupAttribute("Sound")]
  public bool ambientBackgroundSound = true;
  [GroupAttribute("Sound")]
  public float windVolume = 0.25f;
  [GroupAttribute("Sound")]
  public float bikeJumpVolume = 0.5f;
  [GroupAttribute("Sound")]
  public float engineVolume = 0.75f;
  [GroupAttribute("Sound")]
  public float ambientBackgroundVolume = 0.75f;
  [GroupAttribute("Sound")]
  public float menuWhooshVolume = 1.0f;
  [GroupAttribute("Sound")]
  public float menuClickVolume = 1.0f;

  public bool verboseTwitterLogging;

  public bool insertLeaderboardFacebookTestData;
  public bool insertLeaderboardTwitterTestData;
  [GroupAttribute("TurboNet")]
  public bool dummyFollowings;

  [GroupAttribute("TurboNet")]
  public bool httpBadResponseBody;
  [GroupAttribute("TurboNet")]
  public bool httpResponse500;
  [GroupAttribute("TurboNet")]
  public float httpFailureRate;
  [GroupAttribute("TurboNet")]
  public float httpDelay;

  public bool debugAssetBundleLoading = false;
  public bool useLocalAssetBundle = false;

  [GroupAttribute("Jam")]
  public bool premiumEnabled = false;

  public bool unlockNextBike = false;

  public bool verboseSwrveLog = false;

  public string unlockAchievement;

  [GroupAttribute("Purchases")]
  public bool testDeferredPurchases = false;

  PurchasableItem deferredPurchaseItem = null;
  float deferredPurchaseTime = 0.0f;

  [GroupAttribute("Localization")]
  public SystemLanguage myLanguage = SystemLanguage.English;

  [GroupAttribute("Game")]
  public bool alwaysShowDesertRV = false;
  [GroupAttribute("Screen Record")]
  public bool recordMovie = false;
  [GroupAttribute("Screen Record")]
  public bool saveWatchedReplays = false;
  [GroupAttribute("Screen Record")]
  public bool screenshotMode      = false;
  [GroupAttribute("Screen Record")]
  public int  screenshotSuperSize = 1;
  [GroupAttribute("Screen Record")]
  public bool landscapeScreenshot = false;

  [GroupAttribute("PvP")]
  public int pvpTimeAdded = 0;
  [GroupAttribute("PvP")]
  public int pvpTimeUsed = 0;

  [GroupAttribute("Sound")]
  public bool drawEngineSliders   = false;
  [GroupAttribute("Sound")]
  public bool showSoundToggler   = false;
  [GroupAttribute("Sound")]
  public float windCalmTime = 0.0f;

  [GroupAttribute("Debug")]
  public bool infiniteLeaderboards = false;

  public bool hideBikes          = false;

  public bool keyboardHidesButtons = false;

  [GroupAttribute("Advertisement")]
  public bool alwaysShowAds = false;
  [GroupAttribute("Advertisement")]
  public bool userSelectsAdManagers = false;
  [GroupAttribute("Advertisement")]
  public bool activateAllAdLocations = false;

  public bool useMouseAsDynamicPerspectiveInput = false;

  [HideInInspector]
  public string  playerSkin   = null;
  [HideInInspector]
  public string  opponentSkin = null;

  [GroupAttribute("TurboNet")]
  public string currentUserId;

  [GroupAttribute("TurboNet")]
  public string currentPassword;
  [GroupAttribute("TurboNet")]
  public string storedUserId;
  [GroupAttribute("TurboNet")]
  public string storedPassword;
  [GroupAttribute("Advertisement")]
  public string adManager = string.Empty;

  /// <summary>
  /// Backing field; stays null until the first read of instance, and becomes null again after
  /// Destroy.
  /// </summary>
  static DebugSettings m_instance = null;

  /// <summary>
  /// Creates the singleton on first access and returns the same object afterwards; callers that
  /// must not cause creation should check hasInstance.
  /// </summary>
  public static DebugSettings instance
  {
    get
    {
      if (m_instance == null)
      {
        GameObject gameObject = null;

        // Resources.Load yields null when no such resource exists, and the fallback branch then
        // gives a component with the default field values declared here.
        GameObject prefab = Resources.Load("DebugSettings") as GameObject;
        if (prefab == null)
        {
          gameObject = new GameObject();
          m_instance = gameObject.AddComponent<DebugSettings>();
        }
        else
        {
          if (gameObject == null)
          {
            gameObject = Instantiate(prefab) as GameObject;
          }

          // Instantiate copies the prefab's serialized values, so values set on the prefab in the
          // inspector override the defaults above.
          m_instance = gameObject.GetComponent<DebugSettings>();
        }

        // Init runs once per created instance, after the component exists.
        m_instance.Init();
      }

      return m_instance;
    }
  }

  public static bool hasInstance
  {
    get
    {
      return m_instance != null;
    }
  }

  /// <summary>
  /// Recreates the settings from code defaults without loading the prefab, so any values from the
  /// prefab are dropped.
  /// </summary>
  public static void ClearAllSettings()
  {
    Destroy();

    GameObject gameObject = new GameObject();
    m_instance = gameObject.AddComponent<DebugSettings>();
    m_instance.Init();
  }

  void Init()
  {
    name = "DebugSettings";

    // Keeps the settings object, and the purchase listener it registers, alive across scene
    // changes.
    DontDestroyOnLoad(gameObject);

    // Remove trailing slash
    if (turbonetUrl.EndsWith("/")) {
      turbonetUrl = turbonetUrl.Substring(0, turbonetUrl.Length - 1);
    }

    // The listener is registered only if the flag is set when Init runs; setting the flag later
    // does not register it.
    if(testDeferredPurchases)
      MonoSingleton<Purchases>.instance.AddListeners(
          null, OnPurchaseDeferred, null, null);
  }

  /// <summary>
  /// Must be called from outside once the achievement system is available; it unlocks the named
  /// achievement with a notification and then saves.
  /// </summary>
  public void Startup()
  {
    if (!string.IsNullOrEmpty(unlockAchievement))
    {
      MonoSingleton<AchievementSystem>.instance.GetAchievement(unlockAchievement).Unlock(Achievements.DisplayMode.Notification);
      MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
    }
  }

  /// <summary>
  /// Keeps only the latest deferred item; a second deferral before completion replaces the first
  /// one and restarts its timer.
  /// </summary>
  void OnPurchaseDeferred(PurchasableItem item, bool background)
  {
    deferredPurchaseItem = item;
    deferredPurchaseTime = Time.realtimeSinceStartup;
  }

  void Update() {

    // When the flag is off, the last applied Time.timeScale is left in place rather than reset.
    if(changeTimescale)
      Time.timeScale = timeScale;

    // realtimeSinceStartup ignores Time.timeScale, so the delay holds even when the game is
    // paused. For example, an item deferred at 12.0 s completes on the first frame after 17.0 s.
    if(testDeferredPurchases && deferredPurchaseItem != null &&
        Time.realtimeSinceStartup - deferredPurchaseTime > 5.0f) {
      MonoSingleton<Purchases>.instance.DebugCompletePurchase(deferredPurchaseItem);
      deferredPurchaseItem = null;
    }
  }

  /// <summary>
  /// DestroyImmediate removes the object within this call, which is what lets ClearAllSettings
  /// build its replacement straight away.
  /// </summary>
  public static void Destroy()
  {
    if(m_instance != null)
    {
      DestroyImmediate(m_instance.gameObject);
      m_instance = null;
    }
  }

  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  void OnGUI()
  {
    // Lays out 100×100 buttons: four across from x=100 in the first row, then x is reset and y
    // moves down to 200 for a second row of three.
    if(showSoundToggler)
    {
      float x = 100.0f;
      float y = 100.0f;
      float width = 100.0f;
      float height = 100.0f;
      DrawDebugButton(ref x, ref y, width, height, ref engineSound, "engine");
      DrawDebugButton(ref x, ref y, width, height, ref wheelsSound, "wheels");
      DrawDebugButton(ref x, ref y, width, height, ref wheelCrunchSound, "wheelCrunch");
      DrawDebugButton(ref x, ref y, width, height, ref riderArgsSound, "riderArgs");
      x = 100.0f;
      y = y + height;
      DrawDebugButton(ref x, ref y, width, height, ref riderImpactSound, "riderImpact");
      DrawDebugButton(ref x, ref y, width, height, ref bikeJumpSound, "bikeJump");
      DrawDebugButton(ref x, ref y, width, height, ref bikeImpactSound, "bikeImpact");
    }
  }

  /// <summary>
  /// Each click inverts the referenced flag, and the label shows the flag's value before that
  /// click; x moves right by one width so consecutive calls form a row, while y is left unchanged.
  /// </summary>
  void DrawDebugButton(ref float x, ref float y, float width, float height, ref bool variable, string name)
  {
    if(GUI.Button(new Rect(x, y, width, height), name + "\n" + (variable ? "on" : "off")))
    {
      variable = !variable;
    }
    x = x + width;
  }

  /// <summary>
  /// Checks "bike1" through "bike7" in order and silently unlocks the first one that exists and is
  /// still locked, then stops; if none qualifies, nothing happens.
  /// </summary>
  [System.Diagnostics.Conditional("TURBO_DEBUG")]
  public void UnlockNextBike()
  {
    var system = MonoSingleton<AchievementSystem>.instance;
    for (int number = 1; number < 8; ++number)
    {
      Achievement achievement = system.GetAchievement("bike" + number);
      if (achievement != null && !achievement.unlocked)
      {
        achievement.Unlock(Achievements.DisplayMode.None);
        break;
      }
    }
  }

  /// <summary>
  /// The order of this array is the order of the prompts.
  /// </summary>
  private string[] selectableAdManagers = new string[] { "applovin", "chartboost", "unityads", "fuseboxx" };
  /// <summary>
  /// Grows with each accepted choice, and the whole list is passed on every initialization call.
  /// </summary>
  private List<string> selectedAdManagers = new List<string>();

  public void SelectAdManagers()
  {
    AskToSelectAdManager(0);
  }

  /// <summary>
  /// Each prompt's callback opens the next one, so the prompts appear one at a time; the chain ends
  /// once the index passes the last entry.
  /// </summary>
  private void AskToSelectAdManager(int index)
  {
    if (index >= selectableAdManagers.Length)
    {
      return;
    }

    // This local shadows the adManager field and is captured by the callback, so each callback
    // sees its own name.
    string adManager = selectableAdManagers[index];
    Alert.Show("Initialize " + adManager + "?", Alert.Type.YesNo, (MessagePopup popup, string action) =>
    {
      // On that action string the name is added and all chosen managers are reinitialized. For
      // example, accepting the first and third names calls InitAdManagers first with one entry and
      // then with two.
      if (action == "是")
      {
        Debug.Log("User selected to initialize " + adManager);
        selectedAdManagers.Add(adManager);
        MonoSingleton<AdManager>.instance.InitAdManagers(selectedAdManagers);
      }
      // Moves to the next prompt whether or not this one was accepted.
      this.AskToSelectAdManager(index + 1);
    });
  }
}
