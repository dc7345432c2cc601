// Stand-in for NGUI's UIProgressBar (NGUI UI library, not available here): keeps a progress value from 0 to 1.
using UnityEngine;

public class UIProgressBar : MonoBehaviour
{
	float mValue;

	public float value { get { return mValue; } set { mValue = Mathf.Clamp01(value); } }
}
