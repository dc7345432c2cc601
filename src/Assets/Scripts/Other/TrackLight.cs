/*
 * Holds the ambient colour that track setup applies to the scene.
 */
using UnityEngine;

public class TrackLight : MonoBehaviour
{
    public Color ambientLight;
}
