// Stand-in for Gametel (Gametel gamepad plug-in, not available here): the buttons of a Bluetooth gamepad.
// No gamepad is connected here, so no button is ever down or released.
public static class Gametel
{
    public static bool GetKey(int button)
    {
        return false;
    }

    public static bool GetKeyUp(int button)
    {
        return false;
    }
}
