/*
 * Shows an accelerate hint through the Animator's "activate" bool while the player idles on a
 * loaded level. Idle means no throttle or brake, no crash, an unfinished level and no active
 * rocket. Update counts a timer down while idle and raises the hint when it runs out; any input or
 * blocking state drops it at once. Setup picks the delay once per track, and FixTransform shows
 * either the normal or the flipped widget set according to invertControls.
 */
using UnityEngine;

public class HUDHelperAccelerate : MonoBehaviour
{
    private float fadeInAfterTimeDefault = 5.0f;
    /// <summary>
    /// The shorter delay, used on track1 to track3 unless isRacingAce is set.
    /// </summary>
    private float fadeInAfterTimeFirstThreeLevels = 0.5f;
    /// <summary>
    /// The cap on the delay while the game is paused.
    /// </summary>
    private float fadeInAfterTimeForced = 1f;

    public UILabel helpText;
    public UISprite pointingFinger;
    public UISprite indicator;

    public UILabel helpTextFlip;
    public UISprite pointingFingerFlip;
    public UISprite indicatorFlip;

    private bool isSetup = false;
    private float fadeInAfterTime;
    private float timer;
    private Animator animator;
    private bool helperIsActive = false;

    void FixTransform()
    {
        bool invert = Config.instance.invertControls;

        // Exactly one of the two widget sets is active; the flipped set is used when controls are
        // inverted.
        pointingFinger.gameObject.SetActive(!invert);
        indicator.gameObject.SetActive(!invert);
        helpText.gameObject.SetActive(!invert);

        pointingFingerFlip.gameObject.SetActive(invert);
        indicatorFlip.gameObject.SetActive(invert);
        helpTextFlip.gameObject.SetActive(invert);
    }

    void Start()
    {
        this.FixTransform();
        this.animator = this.GetComponent<Animator>();
    }

    void Setup()
    {
        // Does its work once, and keeps returning early until a track descriptor exists, so the
        // delay is chosen only once the track is known.
        if (this.isSetup)
            return;
        GameSystem instance = MonoSingleton<GameSystem>.instance;

        if (instance.currentTrackDescriptor == null)
            return;

        string trackFilename = instance.currentTrackDescriptor.filename;
        if ((trackFilename == "track1" || trackFilename == "track2" || trackFilename == "track3") && !instance.isRacingAce)
            this.fadeInAfterTime = this.fadeInAfterTimeFirstThreeLevels;
        else
            this.fadeInAfterTime = this.fadeInAfterTimeDefault;

        this.timer = this.fadeInAfterTime;
        this.isSetup = true;
    }

    // Update is called once per frame
    void Update()
    {
        // Reapplied every frame while paused, so a change to invertControls made during the pause
        // shows at once.
        if (MonoSingleton<GameSystem>.instance.isPaused)
            FixTransform();

        GameSystem instance = MonoSingleton<GameSystem>.instance;

        if (!instance.isLevelLoaded)
            return;

        Setup();

        Controls.InputController input = instance.controls.state;
        PlayerBike playerBike = instance.playerBike;

        // Both bike checks allow for a missing bike; without one, only input and level state
        // decide.
        bool check =
                   !input.throttle
                && !input.brake
                && !(playerBike && playerBike.hasCrashed)
                && !MonoSingleton<LogicSystem>.instance.isLevelFinished
                && !(playerBike && playerBike.bikeNode.rocketEnabled);

        float fadeInTime = this.fadeInAfterTime;
        if (instance.isPaused)
            fadeInTime = this.fadeInAfterTimeForced;
        else
            fadeInTime =  this.fadeInAfterTime;
        // Clamps the remaining wait to the current limit, so pausing cuts a longer pending wait to
        // 1 s. E.g. 4 s left on a default track becomes 1 s.
        this.timer = Mathf.Min(this.timer, fadeInTime);
        if (check)
        {
            // Countdown and activation happen on different frames. With a 0.5 s delay the timer
            // drops below zero after about 0.5 s of idling, and the next idle frame turns the hint
            // on and refills the timer.
            if (this.timer <= 0 && !this.helperIsActive)
            {
                this.helperIsActive = true;
                this.timer = this.fadeInAfterTime;
            }
            else if (!this.helperIsActive)
            {
                this.timer -= Time.deltaTime;
            }
        }
        else
        {
            // Any input restarts the full wait while the hint is hidden.
            if (!this.helperIsActive)
                this.timer = fadeInTime;
        }

        if (!check)
        {
            // Hides the hint as soon as the player acts or a blocking state begins.
            this.helperIsActive = false;
        }

        this.animator.SetBool("activate", this.helperIsActive);
    }
}
