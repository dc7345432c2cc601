/*
 * Adds nothing to Popup; TrackSelect pushes it by name for locked bonus tracks.
 */
using UnityEngine;

public class BonusTrackLockedPopup : Popup
{
	
}
