using UnityEngine;

// Follows the device's tilt (or the mouse, for debugging) so menus can shift a little for a sense of depth.
public class DynamicPerspective : MonoSingleton<DynamicPerspective>
{
	private const float smoothing = 5f;

	// Smoothed tilt, each axis in -1..1.
	public Vector2 offset { get; private set; }

	public bool isSupported
	{
		get { return SystemInfo.supportsAccelerometer || DebugSettings.instance.useMouseAsDynamicPerspectiveInput; }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
	}

	void Update()
	{
		Vector2 target = Vector2.zero;
		if (DebugSettings.instance.useMouseAsDynamicPerspectiveInput)
			target = new Vector2(Input.mousePosition.x / Screen.width * 2f - 1f, Input.mousePosition.y / Screen.height * 2f - 1f);
		else if (SystemInfo.supportsAccelerometer)
			target = new Vector2(Input.acceleration.x, Input.acceleration.y);
		offset = Vector2.Lerp(offset, Vector2.ClampMagnitude(target, 1f), Mathf.Clamp01(smoothing * Time.deltaTime));
	}
}
