// Stand-in for NGUI's RealTime (NGUI UI library, not available here): time that the time scale does not slow.
using UnityEngine;

public static class RealTime
{
	public static float deltaTime { get { return Time.unscaledDeltaTime; } }
}
