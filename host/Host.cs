using System.Reflection;
using Drasania.Net;
using GameServer;
using UnityEngine;

// Does Unity's part for the game's first scene: starts the game server's stand-in and points the game at it, builds
// the scene's objects (Startup and its loading screen, RecvAndroidMessage) and runs the frame loop for a number of frames (argument,
// default 600) or until the game quits or bails out, then leaves. The log goes to stdout; exit code 1 on a bail-out.
public static class Host
{
	public static int Main(string[] args)
	{
		int frames = args.Length > 0 ? int.Parse(args[0]) : 600;

		GameServerStandIn server = new GameServerStandIn();
		server.Start();
		TNRequestHandler.turbonetUrl = server.Url;
		System.Environment.SetEnvironmentVariable("GAME_DOWNLOADS_URL", server.Url.TrimEnd('/'));

		GameObject loading = new GameObject("LoadingScreen");
		loading.tag = "LoadingScreen";
		loading.SetActive(false);
		LoadingScreen loadingScreen = loading.AddComponent<LoadingScreen>();
		SetField(loadingScreen, "loadingLabel", AddChild<UILabel>(loading, "Label"));
		SetField(loadingScreen, "bikeSprite", AddChild<UISprite>(loading, "Bike"));
		SetField(loadingScreen, "eventBackground", AddChild<UITexture>(loading, "Background"));

		new GameObject("RecvAndroidMessage").AddComponent<RecvAndroidMessage>();

		GameObject scene = new GameObject("Startup");
		scene.SetActive(false);
		SetField(scene.AddComponent<Startup>(), "loadingScreen", loadingScreen);
		scene.SetActive(true);

		for (int i = 0; i < frames && !Application.quitRequested && Bailout.exception == null; i++)
			FrameLoop.RunFrame();

		// Leaving, as on the phone the game is made for: the app is paused (scripts save), then quits and PlayerPrefs are written.
		FrameLoop.SendToAll("OnApplicationPause", true);
		FrameLoop.SendToAll("OnApplicationQuit");
		PlayerPrefs.Save();
		server.Stop();

		return Bailout.exception == null ? 0 : 1;
	}

	static T AddChild<T>(GameObject parent, string name) where T : Component
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child.AddComponent<T>();
	}

	// What Unity's scene loading does for a serialized field.
	static void SetField(object target, string name, object value)
	{
		target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
	}
}
