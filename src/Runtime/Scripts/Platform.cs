/*
 * Chooses a device profile and a rendering quality level, and offers helpers that scale menus and
 * textures to that level. Reset looks the device model up in a table and derives a wanted quality
 * when the profile gives none, from the editor's current level or from screen height capped by the
 * GPU texture limit. It then demotes High to Medium until the high-res bundle is loaded, applies
 * any debug override, and pushes level and frame rate into Unity. Awake runs Reset once; later
 * Reset calls also refresh the jam event's textures. The texture helpers map Unity's current level
 * 0, 1 and 2 onto the parallel scale arrays and anything else onto the last entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Platform 
{
	//Defining the device class and there extensions to the standard unity qualitySetting defined by the unity engine
	public class Device
	{
		public string model;
		/// <summary>
		/// -1 (Unity_UnknownQuality) makes Reset derive the level; once derived it is stored here
		/// and reused by later Reset calls.
		/// </summary>
		public int wantedQuality;
		public int frameRate;
		/// <summary>
		/// Int32.MaxValue unless a profile gives a smaller count.
		/// </summary>
		public int maxParticlesSelf;
		public int maxParticlesOthers;
		public bool shouldUpdateDustColor;
		public float doodadSpacingMultiplier;

		public static class Quality
		{
			public const int Low = Unity_LowQuality, Medium = Unity_MediumQuality, High = Unity_HighQuality;
		}
		
		public Device()
		{
			wantedQuality = -1;
			frameRate = 60;
			maxParticlesSelf = Int32.MaxValue;
			maxParticlesOthers = Int32.MaxValue;
			shouldUpdateDustColor = true;
			doodadSpacingMultiplier = 1f;
		}
		
		/// <summary>
		/// Chains to the parameterless constructor, then overwrites every field with the given
		/// values.
		/// </summary>
		public Device(string model, int wantedQuality, int frameRate, int maxParticlesSelf = Int32.MaxValue, int maxParticlesOthers = Int32.MaxValue,
			bool shouldUpdateDustColor = true, float doodadSpacingMultiplier = 1f) : this()
		{
			this.model = model;
			this.wantedQuality = wantedQuality;
			this.frameRate = frameRate;
			this.maxParticlesSelf = maxParticlesSelf;
			this.maxParticlesOthers = maxParticlesOthers;
			this.shouldUpdateDustColor = shouldUpdateDustColor;
			this.doodadSpacingMultiplier = doodadSpacingMultiplier;
		}
	}	
	/// <summary>
	/// Values 0 to 2 line up with the indexes of scaleSuffixes, scales and scaleValues.
	/// </summary>
	public enum Scales { Low = 0, Medium = 1, High = 2 };
	/// <summary>
	/// Null until Reset runs, so Reset or Awake must come before SetHalfFrameRate and
	/// SetFullFrameRate.
	/// </summary>
	public static Platform.Device device { get; private set; }
	
	public static string platform = "android";
	
	public static float dpi { get { return Screen.dpi; } }
	public const int Unity_UnknownQuality = -1;
	public const int Unity_LowQuality = 0;
	public const int Unity_MediumQuality = 1;
	public const int Unity_HighQuality = 2;

	
	//Platform Global Constants and Variables
	private static bool initialized = false;
	/// <summary>
	/// Parallel arrays indexed by quality level: low, medium, high.
	/// </summary>
	public static readonly string[] scaleSuffixes = new string[]{"low", "medium", "high"};
	public static readonly string[] scales = new string[]{ "0.25", "0.5", "0.75" };
	public static readonly double[] scaleValues = new double[]{0.25, 0.5, 0.75};
	public static readonly int maxMenuHeight = 768;
	public static readonly int minMenuHeight = 650;
		
	/// <summary>
	/// The level actually applied, which can sit below device.wantedQuality while the high-res
	/// bundle is missing.
	/// </summary>
	public static int quality { get; private set; }
	
	//Methods for the Platform class
	
	public static void Reset()
	{
		// The profile is looked up only once; an unmatched model gets the default Device with
		// unknown wanted quality.
		if (device == null) {
			device = FindDevice(GetAndroidDevices());
		}

		if (device == null) {
			device = new Platform.Device();
		}


		int maxTextureSize = SystemInfo.maxTextureSize;

		if (DebugSettings.instance.debugAssetBundleLoading) {
			device.wantedQuality = Unity_HighQuality;
		}

		if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor) {
			if (device.wantedQuality == Unity_UnknownQuality) {
				device.wantedQuality = UnityEngine.QualitySettings.GetQualityLevel();
			}
			quality = device.wantedQuality;
			if (DebugSettings.instance.debugAssetBundleLoading) {
				if (GameResources.isHighresPackLoaded) {
					quality = Unity_HighQuality;
				} else {
					quality = Unity_LowQuality;
				}
			}
		} else {

			// Example: Screen.height 1200 picks High, but maxTextureSize 2048 caps it at Medium;
			// height 720 gives Medium unless maxTextureSize of 1024 or less lowers it to Low.
			if (device.wantedQuality == Unity_UnknownQuality) {
				if (Screen.height < 400) {
					device.wantedQuality = Unity_LowQuality;
				} else if (Screen.height < 1000) {
					device.wantedQuality = Unity_MediumQuality;
				} else {
					device.wantedQuality = Unity_HighQuality;
				}

				if (maxTextureSize <= 1024) {
					device.wantedQuality = Mathf.Min(device.wantedQuality, Unity_LowQuality);
				} else if (maxTextureSize <= 2048) {
					device.wantedQuality = Mathf.Min(device.wantedQuality, Unity_MediumQuality);
				} else {
					device.wantedQuality = Mathf.Min(device.wantedQuality, Unity_HighQuality);
				}

			}

			quality = device.wantedQuality;
			// wantedQuality stays High, so a Reset after the high-res bundle loads can raise the
			// applied quality.
			if (quality == Unity_HighQuality) {
				if (!GameResources.isHighresPackLoaded) {
					quality = Unity_MediumQuality;
				}
			} 
		}

		if (DebugSettings.instance.graphicQualityOverride != DebugSettings.OverrideQuality.DontOverride) {
			switch(DebugSettings.instance.graphicQualityOverride) {
			case DebugSettings.OverrideQuality.High:
				quality = device.wantedQuality = Unity_HighQuality;
				break;
			case DebugSettings.OverrideQuality.Medium:
				quality = device.wantedQuality = Unity_MediumQuality;
				break;
			case DebugSettings.OverrideQuality.Low:
				quality = device.wantedQuality = Unity_LowQuality;
				break;
			}
		}

		Debug.Log("Quality: " + GetNameFromQuality(quality) + " Wanted Quality: " + GetNameFromQuality(device.wantedQuality));
		
		QualitySettings.SetQualityLevel(quality, false);

		Application.targetFrameRate = device.frameRate;

		// initialized becomes true only after the first Reset in Awake, so this refresh runs only
		// on later calls.
		if(initialized)
		{
			Drasania.Net.JamEventManager jam = MonoSingleton<TurboNet>.instance.jamEventManager;
			jam.DiscardAllTextures();
			jam.DownloadMissingFiles(jam.cachedCurrentEvent.Get(), false);
		}
	}
	
	/// <summary>
	/// Repeated calls do nothing once initialized is set.
	/// </summary>
	public static void Awake()
	{
		if(initialized)
			return;

		string configString = "TURBO_DEBUG";
		configString += " TURBO_GOOGLE";

		Debug.Log("Compiler configuration: " + configString);
		Reset();
		initialized = true;
	}
	
	public static bool hasDiagonalControls {
		get {
			bool result = false;

			string deviceModel = UnityEngine.SystemInfo.deviceModel;
			// Matches models by lowercased substring; the debug setting can force the result to
			// true.
			if (deviceModel != null) {
				deviceModel = deviceModel.ToLower();
				result = deviceModel.Contains("iphone5") || deviceModel.Contains("iphone6") || deviceModel.Contains("iphone7");
			}

			result |= DebugSettings.instance.diagonalControls;

			return result;
		}
	}
	
	public static bool isTablet {
		get {
			// Unity reports 0 when it cannot determine dpi, and no tablet is detected then.
			// Example: 1280×800 at 160 dpi gives a 1509-pixel diagonal, about 9.4 inches, so true.
			if( dpi == 0 )
				return false;
			
			float diagonal = Mathf.Sqrt(Convert.ToSingle(Screen.width*Screen.width + Screen.height*Screen.height));
			float diagonalInches = diagonal / dpi;
			return diagonalInches > 4.5f;
		}
	}

	public static int CalcMenuHeight()
	{
		return CalcMenuHeight(Screen.width, Screen.height);
	}

	public static int CalcMenuHeight(int screenWidth, int screenHeight) {

		// 1024/768 ≈ 1.333: ratios at or below it get 768, ratios at or above 1.5 get 650, and the
		// height between them is interpolated and truncated. Example: 1400×1000 has ratio 1.4 and
		// t = 0.4, so 768 − 47.2 = 720.8, returned as 720.
		float kMaxHeightAtWidthRatio = 1024.0f / maxMenuHeight;
		float kMinHeightAtWidthRatio = 1.5f;
		float ratio = (float)screenWidth / screenHeight;
		
		if (ratio <= kMaxHeightAtWidthRatio) {
			return maxMenuHeight;
		} 
		if (ratio >= kMinHeightAtWidthRatio) {
			return minMenuHeight;
		}

		float adjustedHeight = Mathf.Lerp((float)maxMenuHeight, (float)minMenuHeight, (ratio - kMaxHeightAtWidthRatio)/(kMinHeightAtWidthRatio - kMaxHeightAtWidthRatio)); 
		return (int)adjustedHeight;
	}
		
	public static int GetOriginalTextureSize(int size) 
	{
		// Divides by the scale to recover the unscaled size: 256 at medium (0.5) gives 512, and at
		// high 100 / 0.75 = 133.3 rounds to 133.
		switch (UnityEngine.QualitySettings.GetQualityLevel()) 
		{
		case Unity_LowQuality: return (int)Math.Round(size / scaleValues[0]);
		case Unity_MediumQuality: return (int)Math.Round(size / scaleValues[1]);
		default: return (int)Math.Round(size / scaleValues[2]); 
		}
	}
	
	public static float GetOriginalTextureSize(float size) 
	{
		switch (UnityEngine.QualitySettings.GetQualityLevel()) 
		{
		case Unity_LowQuality: 		return (float)(size / scaleValues[0]);
		case Unity_MediumQuality: 	return (float)(size / scaleValues[1]);
		default: 					return (float)(size / scaleValues[2]); 
		}
	}
	
	public static int GetMenuWidgetSize(int size) 
	{
		// Half of the unscaled size: 100 at medium becomes 200, then 100.
		return Convert.ToInt32(GetOriginalTextureSize(size) * 0.5f);
	}

	public static void SetHalfFrameRate() {
		// Integer division, so a frame rate of 45 becomes 22.
		Application.targetFrameRate = device.frameRate/2;
	}

	public static void SetFullFrameRate() {
		Application.targetFrameRate = device.frameRate;
	}

	public static float textureScale 
	{
		get {
			switch(UnityEngine.QualitySettings.GetQualityLevel()) 
			{
			case Unity_LowQuality: return (float)scaleValues[0];
			case Unity_MediumQuality: return (float)scaleValues[1];
			default: return (float)scaleValues[2];
			}
		}
	}
	
	public static string GetTextureQualitySuffix()
	{
		// Gives "_medium" at quality level 1; LoadTextureIfExists appends it to texture paths.
		return "_" + GetTextureQualityText();
	}
	
	public static string GetTextureQualityText() 
	{
		switch (UnityEngine.QualitySettings.GetQualityLevel()) {
		case Unity_LowQuality: return scaleSuffixes[0];
		case Unity_MediumQuality: return scaleSuffixes[1];
		default: return scaleSuffixes[2];
		}
	}
	
	public static bool isIOS5OrOlder() 
	{
		string os = UnityEngine.SystemInfo.operatingSystem;
		
		if (os == null) {
			return false;
		}
		os = os.ToLower();
		
		// Reads the major version after the "iphone os " prefix: "iPhone OS 5.1.1" gives 5 and
		// true, "iPhone OS 6.0" gives false, and any other format returns false.
		if (os.StartsWith("iphone os ")) {
			string sub1 = os.Remove(0, "iphone os ".Length);
			int firstPoint = sub1.IndexOf(".");
			if (firstPoint > 0) {
				sub1 = sub1.Substring(0, firstPoint);
			}
			int sub1Int;
			if (Int32.TryParse(sub1, out sub1Int)) {
				return sub1Int <= 5;	
			}
		}
		return false;
	}

	public static string GetNameFromQuality(int quality) {
		// -1 (unknown) and anything past the array give "unknown".
		if (quality >= 0 && quality < scaleSuffixes.Length) {
			return scaleSuffixes[quality];
		} else {
			return "unknown";
		}
	}
	
	private static List<Platform.Device> GetIOSDevices() {
		return new List<Platform.Device>() 
		{
			new Platform.Device("ipad1,1", Unity_LowQuality, 30, Int32.MaxValue, Int32.MaxValue, true, 1f),
				new Platform.Device("iphone2,1", Unity_LowQuality, 30, 15, 10, false, 20f),
				new Platform.Device("iphone3,1", Unity_MediumQuality, 30, 40, 30, false, 10f),
				new Platform.Device("iphone3,2", Unity_MediumQuality, 30, 40, 30, false, 10f),
				new Platform.Device("iphone3,3", Unity_MediumQuality, 30, 40, 30, false, 10f),
				new Platform.Device("ipod1,1", Unity_LowQuality, 30, 15, 10, false, 20f),
				new Platform.Device("ipod2,1", Unity_LowQuality, 30, 15, 10, false, 20f),
				new Platform.Device("ipod3,1", Unity_LowQuality, 30, 15, 10, false, 20f),
				new Platform.Device("ipod4,1", Unity_LowQuality, 30, 40, 30, false, 10f)
		};
	}

	private static List<Platform.Device> GetAndroidDevices() 
	{
		return new List<Platform.Device>()
		{
			new Platform.Device("geniatech gamestick", Unity_HighQuality, 25, Int32.MaxValue, Int32.MaxValue, true, 1f),
			new Platform.Device("samsung gt-i9100", Unity_MediumQuality, 45, Int32.MaxValue, Int32.MaxValue, true, 1f),
			new Platform.Device("amazon kindle fire", Unity_LowQuality, 30, Int32.MaxValue, Int32.MaxValue, true, 1f)
		};
	}
	
	private static Platform.Device FindDevice(List<Platform.Device> devices) 
	{
		string currentModel = SystemInfo.deviceModel.ToLower();
		// Returns the first profile whose lowercased model is a substring of the device model, so
		// list order decides overlaps; null when none match.
		Platform.Device device = devices.Find(d => currentModel.Contains(d.model.ToLower()));
		return device;
	}	
}
