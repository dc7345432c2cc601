using System;
using System.Globalization;

/// <summary>
/// Finds the player's country (an ISO code such as "SE") from the device's region setting. LocateNow locates it
/// on the next frame and then calls back, also when the device names no country; StopLocating drops the call.
/// </summary>
public class CountryDetection : MonoSingleton<CountryDetection>
{
	public string countryCode { get; private set; }

	private Action onLocated;

	public void LocateNow(Action onLocated)
	{
		this.onLocated = onLocated;
	}

	public void StopLocating()
	{
		onLocated = null;
	}

	/// <summary>
	/// Does its work on the first frame after LocateNow. The callback is cleared before it runs, so
	/// the callback may call LocateNow again without that call being dropped.
	/// </summary>
	private void Update()
	{
		if (onLocated == null)
			return;
		string code = RegionInfo.CurrentRegion.TwoLetterISORegionName;
		countryCode = code == "IV" ? null : code;   // "IV": the invariant culture, no country
		Action callback = onLocated;
		onLocated = null;
		callback();
	}
}
