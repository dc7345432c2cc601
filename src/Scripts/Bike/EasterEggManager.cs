using System.Collections.Generic;

// Watches the menu steps the player takes; the secret sequence switches the Aracuan bike (rider without a bike) on or off.
public static class EasterEggManager
{
    private static readonly string[] aracuanSequence = { "OptionsMenu", "FlipControls", "FlipControls", "ToggleSound", "ToggleSound", "FlipControls" };
    private static readonly List<string> recentStates = new List<string>();

    public static bool useAracuanBike { get; private set; }

    public static void State(string state)
    {
        recentStates.Add(state);
        if (recentStates.Count > aracuanSequence.Length)
        {
            recentStates.RemoveAt(0);
        }
        if (recentStates.Count == aracuanSequence.Length && Matches())
        {
            useAracuanBike = !useAracuanBike;
            recentStates.Clear();
        }
    }

    private static bool Matches()
    {
        for (int i = 0; i < aracuanSequence.Length; i++)
        {
            if (recentStates[i] != aracuanSequence[i])
            {
                return false;
            }
        }
        return true;
    }
}
