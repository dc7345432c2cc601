/*
 * Tracks loaded asset bundles and resolves asset paths against them before falling back to
 * built-in Resources. The high-res bundle and the optional extra bundle each follow the same
 * cycle. LoadBundle is tried first, and the AssetBundleDownload object is kept only when that
 * fails. The object is downloaded on request, then loaded and cleared. AddBundle registers bundles
 * and also tags those from the pending extra download, so UnloadExtraBundles can later drop them
 * from the search list. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class GameResources {

	/// <summary>
	/// Searched in insertion order by LoadFromInternalOrBundle, so an earlier bundle wins when two
	/// hold the same path.
	/// </summary>
	private static List<UnityEngine.AssetBundle> bundles = new List<AssetBundle>();
	private static List<UnityEngine.AssetBundle> extraBundles = new List<AssetBundle>();

	public static bool isHighresPackLoaded { get; private set; }
	public static bool isDesertLoaded { get { return isExtraBundleALoaded; } }

	public static bool isExtraBundleALoaded { get; private set; }

	/// <summary>
	/// Non-null only after a failed LoadHighResBundle; DownloadHighResBundle needs that object and
	/// returns null otherwise.
	/// </summary>
	private static AssetBundleDownload highresBundle = null;
	private static AssetBundleDownload extraBundleA = null;

	public static bool LoadHighResBundle() {
		if (isHighresPackLoaded) {
			return true;
		}

		highresBundle = new AssetBundleDownload("Highres.assets", Game.highresBundleVersion);
		if (highresBundle.LoadBundle()) {
			highresBundle = null;
			isHighresPackLoaded = true;
			return true;
		}

		return false;
	}

	public static HighResBundleDownload DownloadHighResBundle() {
		if (highresBundle == null)
			return null;

		highresBundle.Download();

		return new HighResBundleDownload(highresBundle);
	}

	/// <summary>
	/// With Conditional, calls to these methods are dropped at compile time wherever
	/// TURBO_EXTRA_BUNDLES is not defined, so callers need no #if of their own.
	/// </summary>
	[Conditional("TURBO_EXTRA_BUNDLES")]
	public static void LoadExtraBundles(string quality) {

		if (isExtraBundleALoaded) {
			return;
		}

		extraBundleA = new AssetBundleDownload("ExtraBundleA_" + quality + ".assets", Game.extraBundlesVersion);
		if (extraBundleA.LoadBundle()) {
			isExtraBundleALoaded = true;
			extraBundleA = null;
		}
	}

	[Conditional("TURBO_EXTRA_BUNDLES")]
	public static void DownloadExtraBundles()
	{
		if (extraBundleA != null &&
		    extraBundleA.status == AssetBundleDownload.Status.Idle) {
			extraBundleA.Download();
		}
	}

	[Conditional("TURBO_EXTRA_BUNDLES")]
	public static void PollExtraBundleDownloads() {
		if (extraBundleA != null) {
			// Polling pauses while a scene loads or menus or popups are transitioning. If saving
			// or loading fails, extraBundleA stays set and a later poll reaches these steps again.
			if (SceneLoader.isLoading || !MonoSingleton<MenuSystem>.hasInstance || MonoSingleton<MenuSystem>.instance.IsTransitioning()
				|| MonoSingleton<PopupSystem>.instance.IsTransitioning()) {
				return;
			}

			extraBundleA.Poll();

			if (extraBundleA.status == AssetBundleDownload.Status.Success) {
				if (extraBundleA.SaveBundle()) {
					if (extraBundleA.LoadBundle()) {
						isExtraBundleALoaded = true;
						extraBundleA = null;
					}
				}
			}
		}
	}

	[Conditional("TURBO_EXTRA_BUNDLES")]
	public static void UnloadExtraBundles()
	{
		extraBundleA = null;
		isExtraBundleALoaded = false;

		// Removing from bundles first stops later lookups from reaching it; Unload(false) then
		// frees the bundle but leaves objects already loaded from it alive.
		for (int i = 0; i < extraBundles.Count; ++i) {
			bundles.Remove(extraBundles[i]);
			extraBundles[i].Unload(false);
		}
		extraBundles.Clear();
	}

	public static void AddBundle(AssetBundle bundle, AssetBundleDownload download) {
		bundles.Add(bundle);

		// Matched by reference; LoadExtraBundles and PollExtraBundleDownloads clear extraBundleA
		// only after LoadBundle returns.
		if (download == extraBundleA) {
			extraBundles.Add(bundle);
		}
	}

	public static T LoadFromInternalOrBundle<T>(string path, bool onlyFromBundle = false) where T : UnityEngine.Object 
	{
		T resource = null;

		// Destroyed bundles compare equal to null in Unity, so they are removed in place and i is
		// stepped back to avoid skipping the next entry; the loop stops at the first hit.
		for (int i = 0; resource == null && i < bundles.Count; ++i) {
			if (bundles[i] == null) {
				bundles.RemoveAt(i--);
				continue;
			}
			
			resource = bundles[i].Load(path, typeof(T)) as T;
		}
		
		if (!onlyFromBundle && resource == null) {
			resource = Resources.Load(path, typeof(T)) as T;
		}

		if (resource == null) {
			Debug.LogWarning("Failed to load asset: " + path);
		}

		return resource;
	}
	
	public static Texture2D LoadTexture(string file) 
	{
		// The quality-suffixed name is tried first, so "bg" becomes "bg_medium" at medium quality,
		// then the plain name.
		Texture2D resource = LoadTextureIfExists(file);
	
		if (resource == null) {
			Debug.Log("could not load texture: " + file + " trying with default");

			resource = LoadFromInternalOrBundle<Texture2D>(file);
		}

		if (resource == null) {
			Debug.LogError("Failed to load texture: " + file);
		}
		
		return resource;
	}
	
	public static Texture2D LoadTextureIfExists(string file) {

		string extra = file + Platform.GetTextureQualitySuffix();

		Texture2D resource = LoadFromInternalOrBundle<Texture2D>(extra);

		return resource;
	}
	
	public static UIAtlas LoadAtlas(string file) 
	{
		return LoadFromInternalOrBundle<UIAtlas>(file);
	}
	
	public static Material LoadMaterial(string file) {
		return LoadFromInternalOrBundle<Material>(file);
	}
	
	public static UnityEngine.Object LoadPrefab(string file) 
	{
		UnityEngine.Object res = Load(file, typeof(GameObject));

		return res;
	}
	
	public static Mesh LoadMesh(string file) {
		return Load(file, typeof(Mesh)) as Mesh;
	}
	
	public static Font LoadFont(string file) {
		return Load(file, typeof(Font)) as Font;
	}
	
	public static UnityEngine.Object Load(string file, Type type) 
	{
		// Unlike the texture, atlas and material loaders, this reads only from Resources, never
		// from bundles; a miss logs an error and breaks into an attached debugger.
		var res = Resources.Load(file, type);

		if (res == null) {
			Debug.LogError("Failed to load: " + file);
			Debug.DebugBreak();
		}

		return res;
	}

	public static void FreeMemoryForGameplay() {
		Resources.UnloadUnusedAssets();

		// About 1 MiB in 1024 one-kilobyte arrays is allocated and dropped before GC.Collect, so
		// it is already garbage when the collection runs.
		const int allocSize = 1024;
		byte[][] allocs = new byte[allocSize][];
		for(int i=0; i<allocs.Length; i++)
		{
			allocs[i] = new byte[1024];
		}
		allocs = null;
		
		GC.Collect();
    }

}
