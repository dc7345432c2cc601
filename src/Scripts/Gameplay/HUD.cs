/*
 * Drives the in-race touch overlay: it picks the button layout for the platform, scales it to the
 * screen, mirrors it for inverted controls, and turns touches into presses on an InputController.
 * Start chooses the straight or diagonal pedals and the phone or tablet restart control, destroys
 * the other set and nulls its references, scales what remains, then records baseline positions
 * that InvertControls mirrors from. Each frame, ProcessTouches raycasts touches into press and
 * release events, and Update refreshes the restart animation, the challenge timer, the
 * auto-throttle buttons, the opponent arrow and the rocket button. Taunt bubbles are timed with
 * Invoke and tracked over the opponent's head in LateUpdate.
 */
using static Controls;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HUD : MonoBehaviour
{
    /// <summary>
    /// Created in Awake and passed to every HUDButton press, so buttons write their state into this
    /// one shared controller.
    /// </summary>
    public InputController touchController { get; private set; }

    /// <summary>
    /// Last value given to ShowRaceButtons; Update reads it to keep the auto-throttle, idle and
    /// brake buttons in step with it.
    /// </summary>
    public bool isShowingRaceButtons { get; private set; }

    /// <summary>
    /// Objects that were held as of the end of the last ProcessTouches call; an object gets a press
    /// when it enters this list and a release when it leaves.
    /// </summary>
    readonly List<GameObject> touchedGameObjects = new List<GameObject>();

    /// <summary>
    /// Holds the set of objects hit by live touches during a single ProcessTouches call, with no
    /// duplicates, and is emptied before that call returns.
    /// </summary>
    readonly List<GameObject> newlyTouchedGameObjects = new List<GameObject>();

    /// <summary>
    /// Scratch list for held objects that no live touch hit this call; it is filled and emptied
    /// inside ProcessTouches.
    /// </summary>
    readonly List<GameObject> newlyReleasedGameObjects = new List<GameObject>();

    UIRoot uiRoot;
    [SerializeField] UICamera uiCamera;
    [SerializeField] Material lineMaterial;
    [SerializeField] OpponentArrow opponentArrowTemplate;
    [SerializeField] GameObject accelerateAndBrake;
    [SerializeField] GameObject accelerate;
    [SerializeField] GameObject brake;
    [SerializeField] GameObject idle;
    [SerializeField] GameObject accelerateAndBrakeDiagonal;
    [SerializeField] GameObject accelerateDiagonal;
    [SerializeField] GameObject brakeDiagonal;
    [SerializeField] GameObject idleDiagonal;
    [SerializeField] GameObject lean;
    [SerializeField] GameObject leanLeft;
    [SerializeField] GameObject leanRight;
    [SerializeField] GameObject rocket;
    [SerializeField] UISprite rocketSprite;
    [SerializeField] UIAnchor rocketAnchor;
    [SerializeField] GameObject pauseAndShare;
    [SerializeField] GameObject restart;
    [SerializeField] GameObject restartTablet;
    [SerializeField] GameObject restartTabletButton;
    [SerializeField] GameObject restartTabletTimer;
	[SerializeField] UIAnchor restartTabletAnchor;
    public GameObject freerockets;
	
	public static HUD aa;
    [SerializeField] GameObject pauseIcon;
    [SerializeField] GameObject exitIcon;
    [SerializeField] GameObject[] restartButtons;
    [SerializeField] PVPTimer pvpTimerPhone;
    [SerializeField] PVPTimer pvpTimerTablet;
    PVPTimer pvpTimer;
    [SerializeField] BoxCollider[] bikeControlButtons;
    [SerializeField] BoxCollider rocketButton;
    [SerializeField] MultiVsStrip stripMultiVs;
    [SerializeField] OneVsOneStrip stripOneVsOne;
    [SerializeField] LapStrip stripLap;
    [SerializeField] StoppieDisplay stoppieDisplay;
    Animator restartAnimator;
    /// <summary>
    /// Race clock at the latest frame the player bike was seen crashed; zero means no crash is
    /// pending.
    /// </summary>
    float crashTime;

    [SerializeField] UILabel numberOfRocketsLabel;

    [SerializeField] GameObject autoThrottleButton;
    [SerializeField] UIAnchor autoThrottleAnchor;

    // Initial positions
    GameObject brakeButton;
    GameObject idleButton;
    OpponentArrow[] opponentArrows;

    /// <summary>
    /// Baseline x values and transforms recorded by StoreButtonPositions after scaling;
    /// InvertControls negates or restores these rather than the current values, so repeated calls
    /// never stack a mirror.
    /// </summary>
    float accelerateColliderX;
    float brakeColliderX;
    float accelerateImageX;
    float brakeImageX;
    Vector3 accelerateDiagonalPos;
    Vector3 brakeDiagonalPos;
    float accelerateDiagonalRotation;
    float brakeDiagonalRotation;

    Vector3 leanLeftPos;
    Vector3 leanRightPos;
    float leanLeftRotation;
    float leanRightRotation;

    float rocketX;
	float freerocketsx;

    float restartTabletButtonX;
    float restartTabletTimerXRight;
    float restartTabletTimerXLeft;
    [SerializeField] GameObject tauntNode;
    [SerializeField] UILabel tauntLabel;
    [SerializeField] Animation tauntAnimation;

    /// <summary>
    /// Update only drives the restart button's crash animation while this is true.
    /// </summary>
    bool isShowingHUD = true;
    /// <summary>
    /// Runs before Start, so touchController exists before anything can call Reset or
    /// ProcessTouches.
    /// </summary>
    void Awake()
    {
        this.uiRoot = this.GetComponent<UIRoot>();
        this.touchController = new InputController();
        this.stripOneVsOne.gameObject.SetActive(false);
    }

    /// <summary>
    /// Drops all held-button state so that no release events fire for touches from before the
    /// reset.
    /// </summary>
    public void Reset()
    {
        this.touchController.Clear();
        this.touchedGameObjects.Clear();
        this.newlyTouchedGameObjects.Clear();
        this.newlyReleasedGameObjects.Clear();
    }

    /// <summary>
    /// Shows the exit icon in place of the pause icon; LevelLoaded passes true while a replay is
    /// being watched.
    /// </summary>
    void ChangePauseIcon(bool showExit)
    {
        pauseIcon.SetActive(!showExit);
        exitIcon.SetActive(showExit);
    }
    /// <summary>
    /// The restart and share objects are null-checked because Start destroys whichever restart
    /// variant this platform does not use.
    /// </summary>
    void ShowButtons(bool show)
    {
        if (this.pauseAndShare != null)
        {
            this.pauseAndShare.SetActive(show);
        }

        if (this.restartTablet != null)
        {
            this.restartTablet.SetActive(show);
        }

        if (this.restart != null)
        {
            this.restart.SetActive(show);
        }

        var isWatchingReplay = GameSystem.instance.isWatchingReplay;
        // While a replay is watched, race buttons and opponent arrows stay hidden even when show
        // is true.
        ShowRaceButtons(show && !isWatchingReplay);
        if (opponentArrows != null)
        {
            for (int i = 0; i < opponentArrows.Length; ++i)
            {
                opponentArrows[i].gameObject.SetActive(show && !isWatchingReplay);
            }
        }
    }

    /// <summary>
    /// Disabling uiCamera stops NGUI rendering and input for the HUD; the one-versus-one strip is
    /// paused whenever the HUD is hidden.
    /// </summary>
    public void ShowHUD(bool show)
    {
        isShowingHUD = show;
        this.uiCamera.enabled = show;
        ShowButtons(show);
        UpdateRocketCount();
        this.stripOneVsOne.isPaused = !show;
    }

    /// <summary>
    /// Schedules a taunt method only in Challenge mode outside replays and only when the challenge
    /// has a non-empty taunt. Pending show, hide and final-hide calls are cancelled first, so only
    /// the newest schedule fires.
    /// </summary>
    void InvokeTauntAnimation(string methodName, float time)
    {
        var gameSystem = GameSystem.instance;
        if (gameSystem.gameMode != GameSystem.GameMode.Challenge || gameSystem.isWatchingReplay)
        {
            return;
        }
        var taunt = ChallengeController.instance.currentChallenge.opponentTaunt;
        if (string.IsNullOrEmpty(taunt))
        {
            return;
        }

        CancelInvoke("ShowTauntAnimated");
        CancelInvoke("HideTauntAnimated");
        CancelInvoke("HideTaunt");
        Invoke(methodName, time);
    }

    /// <summary>
    /// Activates the bubble, restarts the intro clip and sets the text from the current challenge's
    /// taunt.
    /// </summary>
    void ShowTauntAnimated()
    {
        var taunt = ChallengeController.instance.currentChallenge.opponentTaunt;
        tauntNode.SetActive(true);
        tauntAnimation.Stop();
        tauntAnimation.Play("Ingame Taunt In");
        tauntLabel.text = taunt;
    }

    /// <summary>
    /// Waits out the full length of the outro clip before HideTaunt deactivates the node, so the
    /// animation is not cut off.
    /// </summary>
    void HideTauntAnimated()
    {
        tauntAnimation.Stop();
        tauntAnimation.Play("Ingame Taunt Out");
        var taunteState = tauntAnimation["Ingame Taunt Out"];
        Invoke("HideTaunt", taunteState.length);
    }

    void HideTaunt()
    {
        tauntNode.SetActive(false);
    }

    /// <summary>
    /// Turning off uiCamera's mouse and touch input leaves ProcessTouches as the only route from
    /// touches to buttons.
    /// </summary>
    void Start()
    {
        Debug.Log("start________________________________");
        this.uiCamera.useMouse = false;
        this.uiCamera.useTouch = false;
        // The unused pedal layout is destroyed and its references nulled. Later code such as
        // SetActiveIfNotNull, StoreButtonPositions and InvertControls tests these fields for null
        // to know which layout is present.
        if (Platform.hasDiagonalControls)
        {
            accelerateAndBrakeDiagonal.SetActive(true);
            // brakeButton and idleButton point at the surviving layout so that Update can toggle
            // them without checking the platform again.
            brakeButton = brakeDiagonal;
            idleButton = idleDiagonal;

            Destroy(accelerateAndBrake);
            accelerateAndBrake = null;
            accelerate = null;
            brake = null;
        }
        else
        {
            accelerateAndBrake.SetActive(true);
            brakeButton = brake;
            idleButton = idle;

            Destroy(accelerateAndBrakeDiagonal);
            accelerateAndBrakeDiagonal = null;
            accelerateDiagonal = null;
            brakeDiagonal = null;
        }
        if (Platform.isTablet)
        {
            restartTablet.SetActive(true);
            restart.SetActive(false);
            Destroy(restart);
            restart = null;

            // When several restart buttons are active, the last one's Animator wins.
            for (var i = 0; i < restartButtons.Length; ++i)
            {
                if (restartButtons[i].activeSelf)
                {
                    restartAnimator = restartButtons[i].GetComponent<Animator>();
                }
            }
            // Keeps the chosen timer in pvpTimer. Both serialized timers start hidden and their
            // fields are cleared, so only pvpTimer refers to the timer from here on.
            pvpTimer = pvpTimerTablet;
        }
        else
        {
            restartTablet.SetActive(false);
            restart.SetActive(true);
            Destroy(restartTablet);
            restartTablet = null;
            restartTabletButton = null;
            restartTabletTimer = null;
            restartTabletAnchor = null;

            for (var i = 0; i < restartButtons.Length; ++i)
            {
                if (restartButtons[i].activeSelf)
                {
                    restartAnimator = restartButtons[i].GetComponent<Animator>();
                }
            }
            bikeControlButtons = bikeControlButtons.Where(
                button => button.gameObject != restartTablet).ToArray();
            pvpTimer = pvpTimerPhone;
        }
        pvpTimerTablet.gameObject.SetActive(false);
        pvpTimerPhone.gameObject.SetActive(false);
        pvpTimerPhone = null;
        pvpTimerTablet = null;

        // Hides the taunt bubble at the start so it only appears when an Invoke schedules it.
        HideTaunt();

        // Scale stays 1 unless Platform.dpi is positive and the computed height is over maxDpi.
        // For example, with Screen.height 1080 and dpi 200: inchHeight is 5.4, smallest is 2.7,
        // which is over 2.1, so scale is 2.1 / 2.7, about 0.78.
        float scale = 1.0f;
        float maxDpi = 2.1f;
        if (Platform.dpi > 0.0f)
        {
            const float MIN_DPI = 2.0f;
            float inchHeight = Screen.height / Platform.dpi;
            float smallest = inchHeight / MIN_DPI;
            if (smallest > maxDpi)
            {
                scale = maxDpi / smallest;
            }

            // Maps smallest onto 0..1 across the range 1 to maxDpi. In the example, (2.7 - 1) /
            // 1.1 is about 1.55, which clamps to 1.
            float delta = Mathf.Clamp01((smallest - 1.0f) / (maxDpi - 1.0f));
            const float maximumYDelta = 0.0f;
            float deltaY = maximumYDelta * delta;
            for (int i = 0; i < this.bikeControlButtons.Length; ++i)
            {
                Vector3 pos = this.bikeControlButtons[i].transform.localPosition;
                pos.y += deltaY;
                this.bikeControlButtons[i].transform.localPosition = pos;
            }

            const float maximumRocketDelta = 0.0f;
            float rocketDeltaY = maximumRocketDelta * delta;
            Vector3 rocketPos = this.rocketButton.transform.localPosition;
            rocketPos.y += rocketDeltaY;
            this.rocketButton.transform.localPosition = rocketPos;
            if (this.restartTablet != null)
            {
                Vector3 restartTabletPos = this.restartTablet.transform.localPosition;
                restartTabletPos.y += rocketDeltaY;
                this.restartTablet.transform.localPosition = restartTabletPos;
            }

            // Every BoxCollider under the HUD, including inactive ones, plus the chosen PVP timer,
            // has its local position and scale multiplied by scale, so the layout shrinks toward
            // its parent's origin.
            var buttonArray = this.GetComponentsInChildren<BoxCollider>(true);
            var buttons = new List<Component>();
            foreach (var button in buttonArray) buttons.Add(button);
            if (this.pvpTimer != null) buttons.Add(this.pvpTimer);
            for (int i = 0; i < buttons.Count; ++i)
            {
                Vector3 pos = buttons[i].transform.localPosition;
                pos.x *= scale;
                pos.y *= scale;
                buttons[i].transform.localPosition = pos;
                buttons[i].transform.localScale = new Vector3(scale, scale, scale);
            }
        }
        // Must run after scaling, because InvertControls mirrors from these stored values and must
        // see the scaled positions.
        StoreButtonPositions(scale);
        InvertControls(Config.instance.invertControls);
        UpdateRocketCount();
		Debug.Log("________________ RecvAndroidMessage.trackname="+RecvAndroidMessage.trackname);
		// On tracks whose name contains "bonus", a one-time reward is handled through PlayerPrefs
		// flags. For "bonus1" and "bonus3", the flag of the same name is set so the popup shows
		// once, and "addfreerockets" is set to 10 unless "timerocketsok" is 1. Update reads
		// "addfreerockets" to choose which rocket button to show.
		if(RecvAndroidMessage.trackname.Contains("bonus"))
		{
			Debug.Log(" ___________________ \t2222222222222222222222222 ");
	        if(RecvAndroidMessage.trackname=="bonus1")
			{
			    if (PlayerPrefs.GetInt("bonus1") != 1 )
		        {
			        PlayerPrefs.SetInt("bonus1",1);
					if(PlayerPrefs.GetInt("timerocketsok")!=1)
			        {
				        PlayerPrefs.SetInt("addfreerockets",10);
					}
					
				    var popupSystemTest4 = MonoSingleton<PopupSystem>.instance;
					var popup524 = popupSystemTest4.CreatePopup<BuyRocketsPopup>("AddFreeRockets");
			        popup524.Initpopup(Language.Get("AddFreeRockets"), null, Language.Get("AddFreeRockets_desc_2"), null, null, null, null);
				    popupSystemTest4.Push(popup524);
				}
			}
			else if(RecvAndroidMessage.trackname=="bonus3")
			{
			    if (PlayerPrefs.GetInt("bonus3") != 1 )
		        {
			        PlayerPrefs.SetInt("bonus3",1);
					if(PlayerPrefs.GetInt("timerocketsok")!=1)
			        {
				        PlayerPrefs.SetInt("addfreerockets",10);
					}
					
				    var popupSystemTest4 = MonoSingleton<PopupSystem>.instance;
					var popup524 = popupSystemTest4.CreatePopup<BuyRocketsPopup>("AddFreeRockets");
			        popup524.Initpopup(Language.Get("AddFreeRockets"), null, Language.Get("AddFreeRockets_desc_2"), null, null, null, null);
				    popupSystemTest4.Push(popup524);
				}
			}
			else
			{
				// Each gift popup is pushed only while its "Success" PlayerPrefs flag is not 1.
				// The first one also needs both RecvAndroidMessage flags, and both popups can be
				// queued in one Start.
				if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 
					&& RecvAndroidMessage.twogiftshow
					&& RecvAndroidMessage.cmsim)
				{
					var popupSystemTest = MonoSingleton<PopupSystem>.instance;
				    var popup52 = popupSystemTest.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
			        popupSystemTest.Push(popup52);
				}
				if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1 )
				{
			        var popupSystemTest = MonoSingleton<PopupSystem>.instance;
				    var popup52 = popupSystemTest.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
			        popup52.Initpopup(Language.Get("19RMBGIFT"), null, Language.Get("19RMBGIFT_desc_2"), null, null, Language.Get("19RMBGIFT_desc_3"), null);
			        popupSystemTest.Push(popup52);
				}
			}
		}
    }

    /// <summary>
    /// Shows the versus strips again, clears the stoppie and taunt, schedules a fresh taunt one
    /// second later, and resets the restart button out of its crashed state.
    /// </summary>
    public void RestartLevel()
    {
        ShowVersus();
        stoppieDisplay.Hide();
        HideTaunt();
        InvokeTauntAnimation("ShowTauntAnimated", 1.0f);

        if (restartAnimator && restartAnimator.gameObject.activeInHierarchy)
            restartAnimator.SetBool("crashed", false);
    }

    public void RaceStarted()
    {
        this.stripMultiVs.RaceStarted();
        this.stripOneVsOne.RaceStarted();

        // Hides the taunt three seconds after the race starts, replacing any pending show.
        InvokeTauntAnimation("HideTauntAnimated", 3.0f);
    }

    public void ShowLap(int lap, int maxLaps)
    {
        this.stripLap.gameObject.SetActive(true);
        this.stripLap.ShowLap(lap, maxLaps);
    }

    /// <summary>
    /// Race buttons appear only when there is a player bike. The first lap banner waits three
    /// seconds when a versus strip is shown, so the two do not overlap.
    /// </summary>
    public void LevelLoaded()
    {
        var showingVersus = this.ShowVersus();
        var gameSystem = GameSystem.instance;
        ShowRaceButtons(gameSystem.playerBike != null);

        ChangePauseIcon(MonoSingleton<GameSystem>.instance.isWatchingReplay);
        Invoke("ShowFirstLap", showingVersus ? 3 : 0);

        // stoppie
        var playerBike = gameSystem.playerBike;
        if (playerBike != null)
        {
            this.stoppieDisplay.Init(playerBike);
        }

        InvokeTauntAnimation("ShowTauntAnimated", 1.0f);
    }

    public void ShowStoppie(float stoppie)
    {
    }

    /// <summary>
    /// The lap banner is shown only when there are opponents.
    /// </summary>
    void ShowFirstLap()
    {
        var gameSystem = GameSystem.instance;
        if (gameSystem.opponents.Any())
        {
            ShowLap(1, gameSystem.currentTrackDescriptor.laps);
        }
    }

    /// <summary>
    /// With auto-throttle off, accelerate and brake show. With it on and engaged, idle and brake
    /// show. With it on but not engaged, only the auto-throttle button shows among these. Lean
    /// arrows are hidden when the accelerometer steers.
    /// </summary>
    public void ShowRaceButtons(bool show)
    {
        isShowingRaceButtons = show;

        var config = Config.instance;
        var useAutoThrottle = config.useAutoThrottle;
        var isAutoThrottleEnabled = GameSystem.instance.isAutoThrottleEnabled;
        var showReleaseButton = show && (!useAutoThrottle || isAutoThrottleEnabled);
        var showIdleButton = show && useAutoThrottle && isAutoThrottleEnabled;

        SetActiveIfNotNull(accelerateAndBrake, show);
        SetActiveIfNotNull(accelerateAndBrakeDiagonal, show);
        SetActiveIfNotNull(accelerate, show && !useAutoThrottle);
        SetActiveIfNotNull(accelerateDiagonal, show && !useAutoThrottle);
        SetActiveIfNotNull(brake, showReleaseButton);
        SetActiveIfNotNull(brakeDiagonal, showReleaseButton);

        SetActiveIfNotNull(lean, show);
        SetActiveIfNotNull(leanLeft, show && !config.useAccelerometer);
        SetActiveIfNotNull(leanRight, show && !config.useAccelerometer);
        SetActiveIfNotNull(idle, showIdleButton);
        SetActiveIfNotNull(idleDiagonal, showIdleButton);

        SetActiveIfNotNull(autoThrottleButton, (this.isShowingRaceButtons && useAutoThrottle && !isAutoThrottleEnabled));
    }

    void SetActiveIfNotNull(GameObject gameObject, bool setActive)
    {
        if (gameObject != null)
        {
            gameObject.SetActive(setActive);
        }
    }

    /// <summary>
    /// Career mode never shows a strip. Otherwise, with a player bike, two or more opponents show
    /// the multi strip and exactly one shows the one-versus-one strip. The return value tells the
    /// caller whether either strip is now visible.
    /// </summary>
    bool ShowVersus()
    {
        var showMultiVs = false;
        var showOneVsOne = false;
        var gameSystem = GameSystem.instance;
        if (gameSystem.gameMode != GameSystem.GameMode.Career && gameSystem.opponents.Any() && gameSystem.playerBike != null)
        {
            if (gameSystem.opponents.Length > 1)
            {
                showMultiVs = true;
            }
            else
            {
                showOneVsOne = true;
            }
        }

        if (showMultiVs)
        {
            this.stripMultiVs.gameObject.SetActive(true);
            this.stripMultiVs.Init(PublicProfile.GetMe(), gameSystem.opponents);
        }
        else
        {
            this.stripMultiVs.gameObject.SetActive(false);
        }

        if (showOneVsOne)
        {
            this.stripOneVsOne.gameObject.SetActive(true);
            var profile = PublicProfile.GetMe();
            this.stripOneVsOne.Init(profile, gameSystem.opponent);
        }
        else
        {
            this.stripOneVsOne.gameObject.SetActive(false);
        }

        return showMultiVs || showOneVsOne;
    }

    /// <summary>
    /// Records each control's unscaled-by-inversion x values, positions and z rotations for
    /// InvertControls. For the tablet timer, the left-side x is its right-side x plus 60 times
    /// scale, so the offset grows and shrinks with the layout.
    /// </summary>
    void StoreButtonPositions(float scale)
    {
        if (accelerateAndBrake != null)
        {
            accelerateColliderX = accelerate.GetComponent<BoxCollider>().center.x;
            accelerateImageX = accelerate.transform.GetChild(0).localPosition.x;
            brakeColliderX = brake.GetComponent<BoxCollider>().center.x;
            brakeImageX = brake.transform.GetChild(0).localPosition.x;
        }

        if (accelerateAndBrakeDiagonal != null)
        {
            accelerateDiagonalPos = accelerateDiagonal.transform.localPosition;
            brakeDiagonalPos = brakeDiagonal.transform.localPosition;
            accelerateDiagonalRotation = accelerateDiagonal.transform.localRotation.eulerAngles.z;
            brakeDiagonalRotation = brakeDiagonal.transform.localRotation.eulerAngles.z;
        }

        leanLeftPos = leanLeft.transform.localPosition;
        leanRightPos = leanRight.transform.localPosition;
        leanLeftRotation = leanLeft.transform.localRotation.eulerAngles.z;
        leanRightRotation = leanRight.transform.localRotation.eulerAngles.z;

        rocketX = rocket.transform.localPosition.x;
		freerocketsx = freerockets.transform.localPosition.x;
        restartTabletButtonX = restartTablet == null ? 0.0f : restartTabletButton.transform.localPosition.x;
        restartTabletTimerXRight = restartTablet == null ? 0.0f : restartTabletTimer.transform.localPosition.x;
        restartTabletTimerXLeft = restartTablet == null ? 0.0f : restartTabletTimer.transform.localPosition.x + 60.0f * scale;
    }

    /// <summary>
    /// The pause and restart flags are cleared on every call, so buttons must set them again for
    /// the flags to stay true.
    /// </summary>
    public void ProcessTouches()
    {
        touchController.pause = false;
        touchController.restart = false;

        RaycastHit hit = new RaycastHit();
        int touchCount = Input.touchCount;
        for (int i = 0; i < touchCount; ++i)
        {
            Touch touch = Input.GetTouch(i);
            Vector2 touchPhasePosition = touch.position;
            bool eventCanAffectButton = false;
            // Ended and Canceled touches are left out, so lifting a finger drops its object from
            // this call's set and yields a release below.
            if (touch.phase == TouchPhase.Began ||
                touch.phase == TouchPhase.Moved ||
                touch.phase == TouchPhase.Stationary)
            {
                eventCanAffectButton = true;
            }
            GameObject gameObject = (UICamera.Raycast(touchPhasePosition, out hit)) ? hit.collider.gameObject : null;
            if (eventCanAffectButton
                && gameObject != null
                && !newlyTouchedGameObjects.Contains(gameObject))
            {
                newlyTouchedGameObjects.Add(gameObject);
            }
        }

        // Press edge: an object hit now but not held before is added and pressed once. For
        // example, a finger on A in one call presses A; if it slides onto B in the next call, B is
        // pressed and A is released.
        for (int f = 0; f < newlyTouchedGameObjects.Count; ++f)
        {
            GameObject gameObject = newlyTouchedGameObjects[f];
            if (!touchedGameObjects.Contains(gameObject))
            {
                touchedGameObjects.Add(gameObject);
                HandleButton(gameObject.GetComponent<HUDButton>(), true);
            }
        }

        // Release edge: any held object that no touch hit in this call is collected first, then
        // removed and released. Collecting first avoids changing touchedGameObjects while looping
        // over it.
        newlyReleasedGameObjects.Clear();
        for (int f = 0; f < touchedGameObjects.Count; ++f)
        {
            GameObject gameObject = touchedGameObjects[f];
            if (!newlyTouchedGameObjects.Contains(gameObject))
            {
                newlyReleasedGameObjects.Add(gameObject);
            }
        }
        newlyTouchedGameObjects.Clear();

        for (int f = 0; f < newlyReleasedGameObjects.Count; ++f)
        {
            GameObject gameObject = newlyReleasedGameObjects[f];
            if (touchedGameObjects.Contains(gameObject))
            {
                touchedGameObjects.Remove(gameObject);
                HandleButton(gameObject.GetComponent<HUDButton>(), false);
            }
        }
        newlyReleasedGameObjects.Clear();

        // While the powerup flag is set on the controller, brake is forced off, overriding
        // whatever the buttons wrote.
        if (touchController.powerup)
        {
            touchController.brake = false;
        }
    }

    /// <summary>
    /// Objects without a HUDButton, such as other colliders under the UI camera, are ignored.
    /// </summary>
    void HandleButton(HUDButton button, bool pressed)
    {
        if (button)
        {
            button.OnButtonPress(pressed, touchController);
        }
    }
	
	/// <summary>
	/// Sends a pause to the HUDButton on this same GameObject, using the shared touchController.
	/// </summary>
	public void failuregame()
    {
        gameObject.GetComponent<HUDButton>().OnbuttonPause(touchController);
    }

    /// <summary>
    /// At most one arrow is made, as a clone placed under the template's parent, and only when
    /// there are replay bikes and a player bike. The template is always hidden afterwards.
    /// </summary>
    public void CreateOpponentArrow(PlayerBike playerBike, int replayBikeCount)
    {
        if (replayBikeCount > 0 && playerBike != null)
        {
            opponentArrows = new OpponentArrow[1];
            opponentArrows[0] = Instantiate(opponentArrowTemplate) as OpponentArrow;
            opponentArrows[0].transform.parent = opponentArrowTemplate.transform.parent;
            opponentArrows[0].transform.localScale = Vector3.one;
            opponentArrows[0].gameObject.SetActive(true);
        }
        opponentArrowTemplate.gameObject.SetActive(false);
    }

    /// <summary>
    /// Counts above 999 are shown as "999+" to keep the label short.
    /// </summary>
    public void UpdateRocketCount()
    {
        var rockets = LogicSystem.instance.availableRockets;
        if (rockets > 999)
        {
            this.numberOfRocketsLabel.text = "999+";
        }
        else
        {
            this.numberOfRocketsLabel.text = rockets.ToString();
        }
    }

    /// <summary>
    /// Runs after the bikes have moved so the bubble tracks the current head position. It projects
    /// a point 0.7 units above the first replay bike's head to the screen, then rescales by
    /// manualHeight / Screen.height into NGUI units. It then subtracts half the virtual screen
    /// size, because the node's local origin is the screen centre. For example, at 1920x1080 with
    /// manualHeight 720, the screen centre (960, 540) becomes (640, 360), minus the half size (640,
    /// 360), giving (0, 0).
    /// </summary>
    void LateUpdate()
    {
        var gameSystem = GameSystem.instance;
        if (tauntNode.activeSelf && gameSystem.opponent != null)
        {
            var aspectRatio = (float)Screen.width/(float)Screen.height;
            var manualHeight = uiRoot.manualHeight;

            var position = gameSystem.replayBikes[0][BikePart.Head].spriteTransform.position + new Vector3(0.0f, 0.7f);
            var screenPointPortable = Camera.main.WorldToScreenPoint(position);
            var screenPoint = (Vector2)screenPointPortable;
            var screenPointNgui = screenPoint / Screen.height * manualHeight;

            var size = new Vector2(aspectRatio * manualHeight, manualHeight);
            var halfSize = size/2.0f;
            var tauntNodePos = screenPointNgui - halfSize;
            tauntNode.transform.localPosition = tauntNodePos;
        }
    }

    void Update()
    {
        var gameSystem = GameSystem.instance;
        var logicSystem = LogicSystem.instance;
        var config = Config.instance;
        // In Challenge mode, the restart buttons are hidden once the finish line is crossed; in
        // other modes they stay visible.
        bool revealSkipButton = true;
        if (gameSystem.gameMode == GameSystem.GameMode.Challenge)
        {
            revealSkipButton = !logicSystem.hasCrossedFinishLine;
        }
        if (gameSystem.playerBike != null && restartAnimator && ( revealSkipButton ) && this.isShowingHUD)
        {
            // crashTime is refreshed on every frame the bike stays crashed, so the four seconds
            // count from the last crashed frame.
            if (gameSystem.playerBike.hasCrashed)
            {
                restartAnimator.SetBool("crashed", true);
                this.crashTime = logicSystem.raceClock;
            }
            // More than four race seconds after a crash, the crashed animation is cleared as soon
            // as the player is ahead in x of any single replay bike.
            if (this.crashTime > 0.0f && logicSystem.raceClock - this.crashTime > 4.0f)
            {
                for (int i = 0; i < gameSystem.replayBikeCount; ++i)
                {
                    if (gameSystem.playerBike.bikePos.x > gameSystem.replayBikes[i].bikePos.x)
                    {
                        restartAnimator.SetBool("crashed", false);
                        this.crashTime = 0.0f;
                        break;
                    }
                }
            }
        }

        // The timer shows the challenge's remaining time only in Challenge mode when not watching
        // a replay.
        if (this.pvpTimer != null)
        {
            if (gameSystem.gameMode == GameSystem.GameMode.Challenge && !gameSystem.settings.isWatchingReplay)
            {
                this.pvpTimer.gameObject.SetActive(true);
                this.pvpTimer.SetTime(ChallengeController.instance.currentChallenge.timeLeft);
            }
            else
            {
                this.pvpTimer.gameObject.SetActive(false);
            }
        }

        for (int i = 0; i < restartButtons.Length; ++i)
        {
            if (restartButtons[i] != null) restartButtons[i].SetActive(revealSkipButton);
        }

        // Update auto throttle
        if (config.useAutoThrottle)
        {
            var isAutoThrottleEnabled = gameSystem.isAutoThrottleEnabled;
            this.autoThrottleButton.SetActive(this.isShowingRaceButtons && !isAutoThrottleEnabled);
            this.idleButton.SetActive(this.isShowingRaceButtons && isAutoThrottleEnabled);
            this.brakeButton.SetActive(this.isShowingRaceButtons && isAutoThrottleEnabled);
        }

        var playerBike = gameSystem.playerBike;
        if (opponentArrows != null)
        {
            // The arrow tracks whichever replay bike has the largest rider x, meaning the leading
            // opponent, starting from bike 0.
            var replayBike = gameSystem.GetReplayBike(0);
            for (var i = 1; i < gameSystem.replayBikeCount; ++i)
            {
                var newReplayBike = gameSystem.GetReplayBike(i);
                if (newReplayBike.riderPos.x > replayBike.riderPos.x)
                {
                    replayBike = newReplayBike;
                }
            }
            opponentArrows[0].Set(replayBike, playerBike);
        }
        //////*****************rocket campaign
		if(PlayerPrefs.GetInt("addfreerockets")>0)
		{
			if(freerockets!=null)
			{
			    freerockets.SetActive(true);
			    rocket.SetActive(false);
			}
		}
		else
		{
			freerockets.SetActive(false);
            rocket.SetActive(true);
		}
    }
	

    /// <summary>
    /// Mirrors controls across the horizontal centre by negating stored x values. Pedal and
    /// auto-throttle anchors move to the bottom right, while the lean and tablet restart anchors
    /// move the other way. Passing false restores the stored layout.
    /// </summary>
    public void InvertControls(bool invert)
    {
        if (accelerateAndBrake != null)
        {
            AnchorLeft(accelerateAndBrake.GetComponent<UIAnchor>(), invert);
            InvertBoxColliderX(accelerate, invert, accelerateColliderX);
            InvertPositionX(accelerate.transform.GetChild(0), invert, accelerateImageX);
            InvertBoxColliderX(idle, invert, accelerateColliderX);
            InvertPositionX(idle.transform.GetChild(0), invert, accelerateImageX);
            InvertBoxColliderX(brake, invert, brakeColliderX);
            InvertPositionX(brake.transform.GetChild(0), invert, brakeImageX);
        }

        if (accelerateAndBrakeDiagonal != null)
        {
            AnchorLeft(accelerateAndBrakeDiagonal.GetComponent<UIAnchor>(), invert);
            if (invert)
            {
                // Diagonal pedals are mirrored in x and turned an extra -90 degrees. The idle
                // button shares the accelerate button's position and angle.
                Vector3 newAccelerateDiagonalPos = new Vector3(-accelerateDiagonalPos.x, accelerateDiagonalPos.y,
                    accelerateDiagonalPos.z);
                Vector3 newBrakeDiagonalPos = new Vector3(-brakeDiagonalPos.x, brakeDiagonalPos.y,
                    brakeDiagonalPos.z);
                SetPositionAndRotation(accelerateDiagonal, newAccelerateDiagonalPos,
                    accelerateDiagonalRotation - 90.0f);


                SetPositionAndRotation(idleDiagonal, newAccelerateDiagonalPos,
                    accelerateDiagonalRotation - 90.0f);


                SetPositionAndRotation(brakeDiagonal, newBrakeDiagonalPos, brakeDiagonalRotation - 90.0f);
            }
            else
            {
                SetPositionAndRotation(accelerateDiagonal, accelerateDiagonalPos, accelerateDiagonalRotation);
                SetPositionAndRotation(idleDiagonal, accelerateDiagonalPos, accelerateDiagonalRotation);
                SetPositionAndRotation(brakeDiagonal, brakeDiagonalPos, brakeDiagonalRotation);
            }
        }

        AnchorLeft(autoThrottleAnchor, invert);
        Vector3 autoThrottlePos = autoThrottleButton.transform.localPosition;
        // Taking the absolute value forces the sign from invert alone, so calling this again with
        // the same value leaves the position unchanged.
        autoThrottlePos.x = Mathf.Abs(autoThrottlePos.x) * (invert ? -1 : 1);
        autoThrottleButton.transform.localPosition = autoThrottlePos;

        AnchorLeft(lean.GetComponent<UIAnchor>(), !invert);
        InvertPositionX(rocket.transform, invert, rocketX);
		InvertPositionX(freerockets.transform, invert, freerocketsx);

        if (restartTablet != null)
        {
            AnchorLeft(restartTabletAnchor, !invert);
            InvertPositionX(restartTabletButton.transform, invert, restartTabletButtonX);
            InvertPositionX(restartTabletTimer.transform, invert, invert ? restartTabletTimerXLeft : restartTabletTimerXRight);
        }

        // When inverted, the two lean buttons swap sides: each takes the other's mirrored
        // position, and both use the left button's rotation minus 90 degrees.
        if (invert)
        {
            Vector3 leanRightInvPos = new Vector3(-leanRightPos.x, leanRightPos.y, leanRightPos.z);
            Vector3 leanLeftInvPos = new Vector3(-leanLeftPos.x, leanLeftPos.y, leanLeftPos.z);
            SetPositionAndRotation(leanLeft, leanRightInvPos, leanLeftRotation - 90.0f);
            SetPositionAndRotation(leanRight, leanLeftInvPos, leanLeftRotation - 90.0f);
        }
        else
        {
            SetPositionAndRotation(leanLeft, leanLeftPos, leanLeftRotation);
            SetPositionAndRotation(leanRight, leanRightPos, leanRightRotation);
        }
    }

    /// <summary>
    /// true anchors to the bottom right and false to the bottom left. The anchor is re-enabled so
    /// it repositions.
    /// </summary>
    void AnchorLeft(UIAnchor anchor, bool invert)
    {
        anchor.side = invert ? UIAnchor.Side.BottomRight : UIAnchor.Side.BottomLeft;
        anchor.enabled = true;
    }

    /// <summary>
    /// Only the collider's centre x moves, so the touch area is mirrored without moving the
    /// GameObject itself.
    /// </summary>
    void InvertBoxColliderX(GameObject gameObject, bool invert, float x)
    {
        var boxCollider = gameObject.GetComponent<BoxCollider>();
        Vector3 center = boxCollider.center;
        center.x = invert ? -x : x;
        boxCollider.center = center;
    }

    void InvertPositionX(Transform transform, bool invert, float x)
    {
        Vector3 pos = transform.localPosition;
        pos.x = invert ? -x : x;
        transform.localPosition = pos;
    }

    /// <summary>
    /// Sets local z rotation directly in degrees, replacing any x and y rotation.
    /// </summary>
    void SetPositionAndRotation(GameObject gameObject, Vector3 pos, float rotation)
    {
        Transform transform = gameObject.transform;
        transform.localPosition = pos;
        transform.localRotation = Quaternion.Euler(0.0f, 0.0f, rotation);
    }
}
