/*
 * Every frame, reads raw input from HUD touches, game-pad keys, a configured joystick and the
 * device tilt into separate InputController objects, then merges them into one composite that
 * callers read through `state`. Update must run once per frame: it refreshes the sources, clears
 * the composite and appends the sources in a fixed order. Nothing is merged when status is
 * Disabled or a popup blocks input, and OnlyRestart lets only the restart flag through. The define
 * enables the calls to the game-pad key reader, which is marked conditional on this symbol.
 */
#define SUPPORT_CONTROL_ICADE

using UnityEngine;

/// <summary>
/// This is the main class to read raw inputs into state
/// </summary>
public class Controls
{
#region Inner Types
  /// <summary>
  /// One snapshot of input: button flags plus a lean vector whose axes the readers keep within -1
  /// to 1.
  /// </summary>
  public class InputController
  {
    public bool throttle;
    public bool powerup;
    public bool brake;
    public bool idle;
    public bool pause;
    public bool restart;
    public bool go;
    public bool share;
    public Vector2 lean = Vector2.zero;

    /// <summary>
    /// Turns each lean axis into -1, 0 or 1 with a 0.66 cut-off: for example 0.7 gives 1, -0.7
    /// gives -1 and 0.5 gives 0, because the sign is multiplied by zero.
    /// </summary>
    public Vector2 digitalLean
    {
      get {
        float treshold = 0.66f;
        return new Vector2(Mathf.Sign(lean.x) * (Mathf.Abs(lean.x) / treshold >= 1.0f ? 1 : 0),
                           Mathf.Sign(lean.y) * (Mathf.Abs(lean.y) / treshold >= 1.0f ? 1 : 0));
      }
    }

    /// <summary>
    /// Determines whether any button is pressed
    /// </summary>
    /// <returns><c>true</c> if any button is pressed; otherwise, <c>false</c>.</returns>
    public bool IsAnyButtonPressed()
    {
      // The go and share flags are not counted here.
      return (lean.x != 0.0f || lean.y != 0.0f || throttle || powerup || brake || pause || restart || idle);
    }

    internal void Clear()
    {
      lean    = Vector2.zero;
      throttle = false;
      powerup = false;
      brake   = false;
      idle    = false;
      pause   = false;
      restart = false;
      go = false;
      share = false;
    }

    /// <summary>
    /// Combines another source into this one: flags are ORed, and each lean axis takes the other's
    /// value when it is nonzero. Later sources therefore win, so appending 0.3 and then -1 leaves
    /// -1. With onlyRestart set, only restart is merged.
    /// </summary>
    internal void Append(InputController other, bool onlyRestart = false)
    {
      if (!onlyRestart)
      {
        lean.x  = (other.lean.x != 0.0f ? other.lean.x : lean.x);
        lean.y  = (other.lean.y != 0.0f ? other.lean.y : lean.y);
        throttle |= other.throttle;
        powerup |= other.powerup;
        brake   |= other.brake;
        idle    |= other.idle;
        pause   |= other.pause;
        go      |= other.go;
        share   |= other.share;
      }

      restart |= other.restart;
    }
  }


  public enum Status
  {
    Enabled,
    OnlyRestart,
    Disabled
  }
#endregion

  /// <summary>
  /// Read by Update on every frame; it starts as Enabled, the enum's first value.
  /// </summary>
  public Status status;

  public Controls(HUD hud)
  {
    this.hud = hud;
  }

  public InputController state {
    get { return compositeController; }
  }


  /// <summary>
  /// Reads the raw keyboard source rather than the composite, so it ignores status and popup
  /// blocking.
  /// </summary>
  public bool isKeyboardThrottling {
    get { return keyboardController.throttle; }
  }


  // This is the main interface to call every frame,
  // composites all sources of input into one state
  public void Update()
  {
    // Touches are processed first so that hud.touchController is current before it is merged
    // below.
    hud.ProcessTouches();

    ReadICadeControls();
    ReadJoystickControls();
    ReadAccelerometer();

    // Clearing first stops the previous frame's input from carrying over; when input is blocked
    // the composite stays empty.
    compositeController.Clear();

    if (status != Status.Disabled && !MasterInput.popupBlocksAllInput) {
        bool onlyRestart  = (status == Status.OnlyRestart);
        // Append order sets precedence for lean: the joystick overrides the game-pad keys, which
        // override keyboard, then touch, then tilt.
        compositeController.Append(accelerometerController, onlyRestart);
        compositeController.Append(hud.touchController, onlyRestart);
        compositeController.Append(keyboardController,  onlyRestart);
        compositeController.Append(iCadeController,     onlyRestart);
        compositeController.Append(joystickController,  onlyRestart);
    }
  }

  /// <summary>
  /// Uses a 0.1 dead zone on tilt x; beyond it, the excess times 10 is clamped to ±1. For example,
  /// x=0.15 gives 0.5, and any x of at least 0.2 gives full lean. Replays and a disabled config
  /// both force 0.
  /// </summary>
  private void ReadAccelerometer()
  {
  if (!MonoSingleton<GameSystem>.instance.isWatchingReplay && Config.instance.useAccelerometer)
    {
    float threshold = 0.1f;
    var accel = Input.acceleration;

    float lean = accel.x;
    if(Mathf.Abs(lean) > threshold)
    {
      float s = lean/Mathf.Abs(lean);
      float dragThreshold = -(lean - threshold * s);
      float sensitivity = 0.5f;
      float sens = sensitivity * 20.0f;
      float l = dragThreshold * sens;
      l = Mathf.Clamp(l, -1.0f, 1.0f);

      accelerometerController.lean.x = -l;
    }
    else
    {
      accelerometerController.lean.x = 0.0f;
    }


    }
    else
    {
      accelerometerController.lean.x = 0.0f;
    }
  }

  /// <summary>
  /// The accelerometer source is not cleared here, but ReadAccelerometer rewrites it on every
  /// Update.
  /// </summary>
  public void Reset()
  {
    keyboardController.Clear();
    iCadeController.Clear();
    joystickController.Clear();
    compositeController.Clear();
    hud.Reset();
  }

#region State Controlling Sources

  [System.Diagnostics.Conditional("SUPPORT_CONTROL_KEYBOARD")]
  private void ReadKeyboardControls()
  {
    // Pressing both lean buttons cancels to 0.
    keyboardController.lean.x  = (Input.GetButton("LeanRight") ? 1 : 0) - (Input.GetButton("LeanLeft") ? 1 : 0);
    keyboardController.lean.y  =  Input.GetAxis("LeanY");
    keyboardController.brake   =  Input.GetButton("Brake");
    keyboardController.pause   =  Input.GetButton("Pause");
    keyboardController.powerup =  Input.GetButton("UseRocket");
    keyboardController.throttle =  Input.GetButton("Accelerate");
    keyboardController.restart =  Input.GetButton("Restart");
  }

  [System.Diagnostics.Conditional("SUPPORT_CONTROL_ICADE")]
  private void ReadICadeControls()
  {
    // Opposite keys are summed, so holding both cancels out on that axis.
    Vector2 lean = Vector2.zero;
    // ICade controls
    lean.x += (Gametel.GetKey(3) ? 1 : 0);
    lean.x += (Gametel.GetKey(2) ? -1 : 0);
    lean.y += (Gametel.GetKey(0) ? 1 : 0);
    lean.y += (Gametel.GetKey(1) ? -1 : 0);
    iCadeController.lean = lean;
    // Pause and restart use key-up, so each fires only on the frame the key is released.
    iCadeController.pause = Gametel.GetKeyUp (7);
    iCadeController.restart = Gametel.GetKeyUp (6);
    iCadeController.brake = Gametel.GetKey(9);
    iCadeController.powerup = Gametel.GetKey(10);
    iCadeController.throttle = Gametel.GetKey(8);
  }

  private void ReadJoystickControls()
  {
    Config config = Config.instance;

    if (!config.isJoystickConnected)
    {
      // Clearing on disconnect stops the last joystick values from being merged.
      joystickController.Clear();
      return;
    }

    switch (config.joystickType)
    {
      case Config.JoystickType.MFi:
        float leanValue = Input.GetAxis("Joystick Axis 1");
        joystickController.lean.x = leanValue;
        // Buttons override the analog axis, and button 5 wins when both are held.
        if (Input.GetButton("Joystick Button 5"))
        {
          joystickController.lean.x = 1.0f;
        }
        else if (Input.GetButton("Joystick Button 7"))
        {
          joystickController.lean.x = -1.0f;
        }
      break;

      case Config.JoystickType.PS3:
        leanValue = Drasania.Input.GetAxis("Joystick Axis 1", 0.4f, 3.0f);
        joystickController.lean.x = leanValue;

        // PS3 triggers
        if (Input.GetButton("Joystick Button 5"))
        {
          joystickController.lean.x = 1.0f;
        }
        else if (Input.GetButton("Joystick Button 7"))
        {
          joystickController.lean.x = -1.0f;
        }
      break;

      case Config.JoystickType.Unknown:
        leanValue = Input.GetAxis("Joystick Axis 1");
        joystickController.lean.x = leanValue;

        // Left is checked first, so it wins when both are held.
        if (Drasania.Input.GetButton("Lean Left"))
        {
          joystickController.lean.x = -1.0f;
        }
        else if (Drasania.Input.GetButton("Lean Right"))
        {
          joystickController.lean.x = 1.0f;
        }
      break;
    }

    // Pause and restart fire on release, matching the game-pad key handling.
    joystickController.pause    = Drasania.Input.GetButtonUp("Pause");
    joystickController.brake    = Drasania.Input.GetButton("Brake");
    joystickController.powerup  = Drasania.Input.GetButton("UseRocket");
    joystickController.throttle = Drasania.Input.GetButton("Accelerate");
    joystickController.restart  = Drasania.Input.GetButtonUp("Restart");
  }
#endregion

#region Private Members

  /// <summary>
  /// One controller per source plus the merged composite; each reader writes only its own
  /// controller.
  /// </summary>
  InputController keyboardController    = new InputController();
  InputController iCadeController  = new InputController();
  InputController joystickController    = new InputController();
  InputController compositeController  = new InputController();
  InputController accelerometerController  = new InputController();

  HUD hud;

#endregion
}
