// Stand-in for the native plug-in that plays the device's own key click (Android's system sound effect; not available
// here): this player has no system click, so PlayClick says so and the game plays its own menu click instead.
public static class SystemSound
{
    public static bool PlayClick()
    {
        return false;
    }
}
