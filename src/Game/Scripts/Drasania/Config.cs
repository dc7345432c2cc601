/*
 * Lazily created singleton whose boolean settings read and write PlayerPrefs integers under
 * "Config:"-prefixed keys, saving on every set. CheckForJoysticks starts a coroutine on the given
 * starter that checks the joystick names once a second. On each new connection it records that a
 * joystick was connected, classifies it by name and reconfigures the controls.
 */
using System;
using System.Collections;
using UnityEngine;

// The player's settings (sound, controls, gamepad), kept in PlayerPrefs.
public class Config
{
    // None: a controller that is not recognised, so its buttons are bound by the player.
    public enum JoystickType { None, MFi, PS3, Unknown = None }

    private static Config m_instance;
    public static Config instance
    {
        get { return m_instance ?? (m_instance = new Config()); }
    }

    public bool enableSound { get { return Get("enableSound", true); } set { Set("enableSound", value); } }
    public bool enableMusic { get { return Get("enableMusic", true); } set { Set("enableMusic", value); } }
    public bool enableRockets { get { return Get("enableRockets", true); } set { Set("enableRockets", value); } }
    public bool invertControls { get { return Get("invertControls", false); } set { Set("invertControls", value); } }
    public bool useAccelerometer { get { return Get("useAccelerometer", false); } set { Set("useAccelerometer", value); } }
    public bool useAutoThrottle { get { return Get("useAutoThrottle", false); } set { Set("useAutoThrottle", value); } }
    public bool wasJoystickConnected { get { return Get("wasJoystickConnected", false); } private set { Set("wasJoystickConnected", value); } }

    public int jamOpponentCount
    {
        // Stored as an int under its own key and defaulting to 1. Unlike the boolean settings, it
        // is not saved right away.
        get { return PlayerPrefs.GetInt("Config:jamOpponentCount", 1); }
        set { PlayerPrefs.SetInt("Config:jamOpponentCount", value); }
    }

    public JoystickType joystickType { get; private set; }
    public bool isJoystickConnected { get; private set; }

    public void CheckForJoysticks(CoroutineStarter starter)
    {
        starter.StartCoroutine(PollJoysticks());
    }

    private IEnumerator PollJoysticks()
    {
        while (true)
        {
            // The first non-empty name counts as the connected joystick; empty entries are
            // ignored.
            string joystick = Array.Find(UnityEngine.Input.GetJoystickNames(), n => !string.IsNullOrEmpty(n));
            bool connected = joystick != null;
            // Acts only when the state changes, so controls are configured once per connection. A
            // disconnect just clears isJoystickConnected and keeps the last joystickType.
            if (connected != isJoystickConnected)
            {
                isJoystickConnected = connected;
                if (connected)
                {
                    wasJoystickConnected = true;
                    joystickType = TypeOf(joystick);
                    Drasania.Input.ConfigureControls(joystickType);
                }
            }
            yield return new WaitForSeconds(1f);
        }
    }

    private static JoystickType TypeOf(string joystickName)
    {
        string n = joystickName.ToUpperInvariant();
        // Matching is a case-insensitive substring test; a name containing "ps3" in any case gives
        // PS3, and anything unmatched gives None.
        if (n.Contains("PLAYSTATION") || n.Contains("PS3"))
            return JoystickType.PS3;
        if (n.Contains("MFI"))
            return JoystickType.MFi;
        return JoystickType.None;
    }

    private static bool Get(string key, bool defaultValue)
    {
        // Booleans are stored as 1 or 0, and any nonzero stored value reads as true.
        return PlayerPrefs.GetInt("Config:" + key, defaultValue ? 1 : 0) != 0;
    }

    private static void Set(string key, bool value)
    {
        PlayerPrefs.SetInt("Config:" + key, value ? 1 : 0);
        PlayerPrefs.Save();
    }
}
