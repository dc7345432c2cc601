/*
 * Brings up the app's global services once, in a fixed order, from Awake. Any startup exception is
 * sent to a bailout scene. The static initialized flag blocks a repeat of Initialize and gates the
 * work in Start.
 */
using System.IO;
using MiniJSON;
using Prime31;
using System;
using UnityEngine;
using Drasania.Net;

public class Startup : MonoBehaviour
{
	[SerializeField]
	LoadingScreen loadingScreen;

	public static bool initialized { get; private set; }
	public static bool started { get; private set; }

	public static void Initialize()
	{
		if (!initialized)
		{
			Prime31.Json.useSimpleJson = true;

			GameCircleInit.Init();

			TimeUtil.Load();

			Platform.Awake();
			
			MonoSingleton<Purchases>.instance.Startup();

			MonoSingleton<AchievementSystem>.EnsureExistance();
			// An error captured while achievements loaded is rethrown here, so Awake's handler
			// routes it to the bailout scene.
			if (MonoSingleton<AchievementSystem>.instance.exceptionWhileLoading != null)
				throw MonoSingleton<AchievementSystem>.instance.exceptionWhileLoading;

			Divisions.EnsureExistance();
			MonoSingleton<GameSoundManager>.EnsureExistance();

			MonoSingleton<TurboNet>.instance.Initialize();
			
			MonoSingleton<PrivateProfile>.EnsureExistance();
			
			GameAnalytics.Init();
			
			MonoSingleton<AdManager>.instance.Startup();
			
			if (Directory.Exists(Paths.SocialPicturesPath))
				Directory.Delete(Paths.SocialPicturesPath, true);
			MonoSingleton<DynamicPerspective>.EnsureExistance();
			
			DebugSettings.instance.Startup();
				
			// Set only after every step succeeds, so an exception leaves it false and a later call
			// restarts from the top.
			initialized = true;
		}
	}

	void Awake()
	{
		try
		{
			if (loadingScreen == null)
				Debug.LogWarning("No attached loading screen to this scene");
			else
				loadingScreen.gameObject.SetActive(true);

			Initialize();
			SetUnknownAtlasQuality();
		}
		catch (Exception exception)
		{
			Debug.LogError(exception);
			// The exception is stored on Bailout before its scene loads, so that scene can read
			// it.
			Bailout.exception = exception;
			Application.LoadLevel(Scenes.bailoutScene);
		}
	}
	
	private void OnApplicationPause(bool pause)
	{
		// Pausing saves pending achievement changes; resuming does nothing.
		if (pause)
		{
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
			
			if (GameAnalytics.IsTimeToUpdateSessionUserProperties())
				GameAnalytics.UpdateSessionUserProperties();
		}
		else
		{
		}
	}

	void Start()
	{
		if (!initialized)
			return;

		try
		{
			if (!started)
			{
				started = true;
			}
		}
		catch (Exception exception)
		{
			Debug.LogError(exception);
			Bailout.exception = exception;
			Application.LoadLevel(Scenes.bailoutScene);
		}
	}

	public static void SetUnknownAtlasQuality()
	{
	}
}
