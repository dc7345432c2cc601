using UnityEngine;

// Shifts a menu's contents against the device's tilt, by adjustmentScale units at full tilt.
public class AdjustDynamicPerspective : MonoBehaviour
{
	public Vector2 adjustmentScale = Vector2.one;

	private Vector3 originalLocalPosition;

	void Start()
	{
		originalLocalPosition = transform.localPosition;
	}

	void Update()
	{
		DynamicPerspective perspective = MonoSingleton<DynamicPerspective>.instance;
		if (!perspective.isSupported)
			return;
		Vector2 shift = Vector2.Scale(perspective.offset, adjustmentScale);
		transform.localPosition = originalLocalPosition - new Vector3(shift.x, shift.y, 0f);
	}
}
