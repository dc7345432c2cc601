using UnityEngine;

/// <summary>
/// Relays StartCounting to pvpCollectPopup, which must be assigned.
/// </summary>
public class PVPCountUpExperience : MonoBehaviour
{
    public PVPCollect pvpCollectPopup;

    public void StartCounting()
    {
        pvpCollectPopup.GainExperience();
    }
}
