/*
 * Drives the options screen. Each click handler flips one flag on the shared Config instance and
 * then calls UpdateGraphics, which rebuilds the control-diagram preview and the button icons from
 * Config instead of tracking individual changes. Start caches five MenuButton references by
 * hierarchy path before the first UpdateGraphics call. Gamepad binding runs as a chain of prompts,
 * one per action name, each started from the previous one's completion. Both back paths save
 * PlayerPrefs before leaving.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Drasania;
using Drasania.Net;
using AssetBundles;

public class OptionsMenu : Menu
{
    [SerializeField]
    private GameObject go;
    [SerializeField]
    private GameObject throttle;
    [SerializeField]
    private GameObject brake;
    [SerializeField]
    private GameObject lean1;
    [SerializeField]
    private GameObject lean2;

    /// <summary>
    /// Assigned in Start. UpdateGraphics and UpdateButton read them, so UpdateGraphics only works
    /// once Start has run.
    /// </summary>
    MenuButton accelerometerButton;
    MenuButton autoThrottleButton;
    MenuButton soundButton;
    MenuButton rocketsButton;
    MenuButton gamepadButton;

    protected override void Start()
	{
		base.Start();

        accelerometerButton = FindTransform("Buttons/Bottom/Accelerometer").GetComponent<MenuButton>();
        autoThrottleButton = FindTransform("Buttons/Bottom/AutoThrottle").GetComponent<MenuButton>();
        soundButton = FindTransform("Buttons/Center/Sound").GetComponent<MenuButton>();
        rocketsButton = FindTransform("Buttons/Center/Rockets").GetComponent<MenuButton>();
        gamepadButton = FindTransform("Buttons/Center/Gamepad").GetComponent<MenuButton>();

        // The gamepad button is dimmed and made unclickable when no joystick is connected. This is
        // checked once, when the menu starts.
        var isGamepadConnected = (Config.instance as Config).isJoystickConnected;
        ActivateButton(gamepadButton, isGamepadConnected);

        EasterEggManager.State("OptionsMenu");

        // Brings the preview and icons in line with the stored Config before the first frame.
        UpdateGraphics();
	}

    /// <summary>
    /// Switches off both the collider and the UIButton so the button stops receiving clicks. Every
    /// child sprite drops to alpha 0.5 as the visual cue, or returns to 1 when the button is
    /// re-enabled.
    /// </summary>
    void ActivateButton(MenuButton button, bool activate)
    {
        button.collider.enabled = activate;
        button.GetComponent<UIButton>().enabled = activate;

        var normalSprite = button.GetComponentsInChildren<UISprite>();

        foreach (var sprite in normalSprite)
        {
            sprite.alpha = activate ? 1f : 0.5f;
        }

    }

	void OnClickFlipControls()
	{
		Config config = Config.instance;
		config.invertControls = !config.invertControls;
        // A HUD only exists while a race is running, so the inversion is pushed to it live only in
        // that case.
        if (GameSystem.hasInstance)
        {
            var hud = GameSystem.instance.hud;
            hud.InvertControls(config.invertControls);
        }
        UpdateGraphics();

	    EasterEggManager.State("FlipControls");
	}

	void OnClickToggleAccelerometerControls()
	{
		Config.instance.useAccelerometer = !Config.instance.useAccelerometer;
        UpdateGraphics();
	}

	void OnClickToggleAutoThrottle()
	{
		Config.instance.useAutoThrottle = !Config.instance.useAutoThrottle;
        UpdateGraphics();
	}

    void OnClickToggleSound()
    {
        Config.instance.enableSound = !Config.instance.enableSound;
        if (GameSystem.hasInstance)
        {
            // Volume is all or nothing: 1 when sound is enabled, 0 when it is disabled.
            GameSystem.instance.volume = Config.instance.enableSound ? 1 : 0;
        }
        UpdateGraphics();

	    EasterEggManager.State("ToggleSound");
	}

	void OnClickToggleMusic()
	{
		Config.instance.enableMusic = !Config.instance.enableMusic;
        UpdateGraphics();
	}

	void OnClickToggleRockets()
	{
		Config.instance.enableRockets = !Config.instance.enableRockets;
        UpdateGraphics();
	}

	void OnClickRestorePurchases()
	{
		// Only a successful restore shows an alert. A failure reports nothing to the player.
		Purchases.instance.RestorePurchases(delegate(bool success) {
            if(success)
            {
			    Alert.Show("All purchases restored!", Alert.Type.Ok, null);
            }
		});
	}

	void OnClickLegal()
	{
		// Shows a fixed trademark notice with a single OK button.
		Alert.Show("Northwind Energy's marks are registered trademarks of\nNorthwind Energy GmbH.", Alert.Type.Ok, null);
	}

    /// <summary>
    /// Exchanges local position and local rotation only. Parent, scale and active state stay with
    /// each transform.
    /// </summary>
    static void Swap(Transform lhs, Transform rhs)
    {
        {
            var t = lhs.localPosition;
            lhs.localPosition = rhs.localPosition;
            rhs.localPosition = t;
        }
        {
            var t = lhs.localRotation;
            lhs.localRotation = rhs.localRotation;
            rhs.localRotation = t;
        }
    }

    public void UpdateGraphics()
    {
        var config = Config.instance;

        // The sign of the brake's x marks which side the layout is currently on. Normal layout
        // expects x ≤ 0 and inverted layout expects x ≥ 0. The swap runs only on a mismatch, so
        // repeated calls are idempotent. For example, inverting with the brake at x = -100 swaps
        // once, and the next call with the brake now at +100 does nothing. At x == 0 no swap ever
        // happens.
        var pos = brake.transform.localPosition;
        if ( config.invertControls && pos.x < 0 ||
            !config.invertControls && pos.x > 0)
        {
            Swap(brake.transform, lean1.transform);
            Swap(throttle.transform, lean2.transform);

            Swap(accelerometerButton.transform, autoThrottleButton.transform);

            var pos2 = go.transform.localPosition;
            // Forces the go button to the positive x side when inverted and the negative side
            // otherwise, keeping its distance from centre.
            pos2.x = config.invertControls ? Mathf.Abs(pos2.x) : -Mathf.Abs(pos2.x);
            go.transform.localPosition = pos2;
        }

        // The accelerometer replaces the two lean buttons. Auto throttle replaces throttle and
        // brake with the single go button.
        lean1.SetActive(!config.useAccelerometer);
        lean2.SetActive(!config.useAccelerometer);
        go.SetActive(config.useAutoThrottle);
        throttle.SetActive(!config.useAutoThrottle);
        brake.SetActive(!config.useAutoThrottle);
        throttle.GetComponent<UISprite>().spriteName = config.useAutoThrottle ? "idle" : "throttle";
        UpdateButton(accelerometerButton, config.useAccelerometer, "icon_accel_on", "icon_accel_off");
        // Unlike the other buttons, auto throttle shows one of two text labels rather than
        // swapping its icon.
        UpdateButtonLabel(autoThrottleButton, config.useAutoThrottle, "自动", "常规");
        UpdateButton(soundButton, config.enableSound, "icon_volume_on", "icon_volume_off");
        UpdateButton(rocketsButton, config.enableRockets, "icon_rockets_on", "icon_rockets_off");
    }

    /// <summary>
    /// Both helpers look up a fixed child by name: "Label" here and "Icon" in UpdateButton. A null
    /// MenuButton is ignored.
    /// </summary>
    void UpdateButtonLabel(MenuButton menuButton, bool enabled, string on, string off)
    {
        if (menuButton == null)
            return;

        UILabel label = menuButton.transform.Find("Label").GetComponent<UILabel>();
        label.text = enabled ? on : off;
    }
    void UpdateButton(MenuButton menuButton, bool enabled, string on, string off)
    {
        if (menuButton == null)
            return;

        UISprite sprite = menuButton.transform.Find("Icon").GetComponent<UISprite>();
        sprite.spriteName = enabled ? on : off;
    }

    void OnClickBuyRockets()
    {
        var popupSystem = PopupSystem.instance;
        var popup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRockets");
        // The source tag tells the popup whether it was opened during a race or from the menus.
        popup.Init(false, GameSystem.hasInstance ? "options_race" : "options_menu");
        popupSystem.Push(popup);
    }

    void OnClickNotifications()
    {
        Alert.Show("NOT YET AVAILABLE!", Alert.Type.Ok, null);
    }

    void OnClickAccountSettings()
    {
        MenuSystem.instance.Push("AccountSettings");
    }

    /// <summary>
    /// Prompts for one action name, then recurses with the next index until the list is exhausted.
    /// If a button is assigned, the assignment callback pops the prompt and moves on. If the prompt
    /// is closed instead, its callback destroys the still-pending input listener and skips to the
    /// next name. Both lambdas capture the same currentIndex parameter.
    /// </summary>
    void BindRequest(List<string> names, int currentIndex)
    {
        var current = names[currentIndex];
        var senseInput = Drasania.Input.AssignButton(current, n => 
        {
            Debug.Log(current + " assigned to: " + n);
            PopupSystem.instance.Pop();
            currentIndex++;
            if(currentIndex < names.Count)
            {
                BindRequest(names, currentIndex);
            }
        });
        ActivityPopup.Show("Press " + current + " button",
            popup => {
                if (senseInput != null && senseInput.gameObject != null)
                {
                    GameObject.Destroy(senseInput.gameObject);
                    Debug.Log(current + " skipped");
                    currentIndex++;
                    if(currentIndex < names.Count)
                    {
                        BindRequest(names, currentIndex);
                    }
                }
            }
            );
    }

    public void OnClickGamepadSettings()
    {
        var names = new List<string>(new string[] { "Accelerate", "Brake", "UseRocket", "Restart" });
        var config = Config.instance as Config;

        // The default joystick type also binds Pause and both lean directions, seven actions in
        // all. Other types bind only the first four.
        if (config.joystickType == default(Config.JoystickType))
        {
            names.Add("Pause");
            names.Add("Lean Left");
            names.Add("Lean Right");
        }
        
        BindRequest(names, 0);
    }

    /// <summary>
    /// Called before the base back handling on both exit paths, so anything written to PlayerPrefs
    /// is flushed however the menu is left.
    /// </summary>
    private void MyBack()
    {
        PlayerPrefs.Save();
    }

    protected override void DoBack()
    {
        MyBack();
        base.DoBack();
    }

    protected override void OnClickBack()
    {
        MyBack();
        base.OnClickBack();
    }
}
