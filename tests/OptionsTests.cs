/*
 * Drives the options menu through its buttons and checks that each toggle flips a Config setting,
 * writes it to PlayerPrefs under a "Config:" key, and updates icons, labels and the layout of the
 * on-screen controls. Helpers build the menu's child hierarchy from slash paths, attach
 * MenuButtons whose functionName names the handler a click dispatches to, and click them through
 * SendMessage. The three Config values the test changes are captured when the test object is built
 * and written back in Dispose, because Config.instance outlives the test.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

public class OptionsTests : GameTest
{
	readonly bool[] saved = { Config.instance.invertControls, Config.instance.useAutoThrottle, Config.instance.enableSound };

	public override void Dispose()
	{
		base.Dispose();
		Config.instance.invertControls = saved[0];
		Config.instance.useAutoThrottle = saved[1];
		Config.instance.enableSound = saved[2];
	}

	/// <summary>
	/// Each path segment reuses an existing child of that name, so buttons under "Buttons/Bottom"
	/// share one Bottom node; only the last node gets the x position.
	/// </summary>
	static GameObject Child(Component parent, string path, float x = 0f)
	{
		Transform t = parent.transform;
		foreach (string name in path.Split('/'))
		{
			Transform next = t.Find(name) ?? new GameObject(name).transform;
			next.parent = t;
			t = next;
		}
		t.localPosition = new Vector3(x, 0f, 0f);
		return t.gameObject;
	}

	/// <summary>
	/// Any part other than "Icon" or "Label" adds no child, which suits a button whose state the
	/// menu does not display.
	/// </summary>
	static MenuButton Button(Component menu, string path, string function, string part = null)
	{
		var button = Child(menu, path).AddComponent<MenuButton>();
		button.functionName = function;
		if (part == "Icon")
			Child(button, "Icon").AddComponent<UISprite>();
		else if (part == "Label")
			Child(button, "Label").AddComponent<UILabel>();
		return button;
	}

	static void Click(MenuButton button) { button.gameObject.SendMessage("OnClick"); }

	static string Icon(MenuButton button) { return button.transform.Find("Icon").GetComponent<UISprite>().spriteName; }

	[Fact]
	public void OptionsButtonsFlipTheSettingsKeptInPlayerPrefsAndRearrangeTheControls()
	{
		Config.instance.invertControls = false;
		Config.instance.useAutoThrottle = false;
		Config.instance.enableSound = true;
		var menus = MonoSingleton<MenuSystem>.instance;
		var options = menus.CreateMenu<OptionsMenu>("Options");
		options.addBackButton = false;
		var accelerometer = Button(options, "Buttons/Bottom/Accelerometer", "ToggleAccelerometerControls", "Icon");
		var autoThrottle = Button(options, "Buttons/Bottom/AutoThrottle", "ToggleAutoThrottle", "Label");
		var sound = Button(options, "Buttons/Center/Sound", "ToggleSound", "Icon");
		Button(options, "Buttons/Center/Rockets", "ToggleRockets", "Icon");
		var gamepad = Button(options, "Buttons/Center/Gamepad", "GamepadSettings");
		gamepad.gameObject.AddComponent<BoxCollider>();
		gamepad.gameObject.AddComponent<UIButton>();
		var names = new[] { "go", "throttle", "brake", "lean1", "lean2" };
		// Start x for each control, in the same order as names; after the flip, brake is expected
		// to go from -100 to 100 and go from -50 to 50.
		float[] x = { -50f, -100f, -100f, 100f, 100f };
		var controls = new GameObject[names.Length];
		for (int i = 0; i < names.Length; i++)
			typeof(OptionsMenu).GetField(names[i], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(options, controls[i] = Child(options, "Controls/" + names[i], x[i]));
		GameObject go = controls[0], throttle = controls[1], brake = controls[2], lean1 = controls[3];
		throttle.AddComponent<UISprite>();
		// The accelerometer button starts off centre, so the 0 asserted after the flip shows that
		// flipping moves it.
		accelerometer.transform.localPosition = new Vector3(-1f, 0f, 0f);
		menus.Push(options);
		// One frame lets the pushed menu run its setup, which sets the first icon states and the
		// gamepad collider.
		FrameLoop.RunFrame();
		Assert.Equal("icon_volume_on", Icon(sound));
		Assert.Equal(-100f, brake.transform.localPosition.x);
		Assert.False(gamepad.collider.enabled, "no gamepad is connected");

		// This button has no functionName, and the test expects the click to take effect through
		// the button's name alone.
		Click(Button(options, "FlipControls", null));
		Assert.Equal(1, PlayerPrefs.GetInt("Config:invertControls"));
		Assert.Equal(100f, brake.transform.localPosition.x);
		Assert.Equal(-100f, lean1.transform.localPosition.x);
		Assert.Equal(50f, go.transform.localPosition.x);
		Assert.Equal(0f, accelerometer.transform.localPosition.x);

		Click(sound);
		Click(autoThrottle);
		Assert.Equal((false, true), (Config.instance.enableSound, Config.instance.useAutoThrottle));
		// The default of 1 stops this assertion from passing when the key was never written.
		Assert.Equal(0, PlayerPrefs.GetInt("Config:enableSound", 1));
		Assert.Equal("icon_volume_off", Icon(sound));
		Assert.Equal("自动", autoThrottle.transform.Find("Label").GetComponent<UILabel>().text);
		// With auto throttle on, the throttle sprite shows idle and both the throttle and brake
		// controls are hidden.
		Assert.Equal("idle", throttle.GetComponent<UISprite>().spriteName);
		Assert.False(throttle.activeSelf || brake.activeSelf);

		// The back button pops the only menu, leaving the menu stack empty.
		Click(Button(options, "Back", null));
		Assert.True(menus.IsEmpty());
	}
}
