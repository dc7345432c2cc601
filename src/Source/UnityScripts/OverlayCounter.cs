/*
 * Declares OverlayObject, a MonoBehaviour with no fields or methods.
 */
using UnityEngine;

public class OverlayObject : MonoBehaviour {
	
}
