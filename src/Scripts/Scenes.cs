/*
 * Holds the scene names as constants and compares them with the name of the loaded level.
 */
using System;
using UnityEngine;

// Names of the scenes in the build.
public static class Scenes
{
	public const string installAssets = "InstallAssets";
	public const string menuScene = "Menu";
	public const string testMenuScene = "TestMenu";
	public const string gameScene = "Game";
	public const string bailoutScene = "Bailout";

	public static bool IsCurrentScene(string scene)
	{
		return Application.loadedLevelName == scene;
	}

	public static bool IsCurrentSceneAny(params string[] scenes)
	{
		// The match is exact and case-sensitive; with no names given the result is false.
		return Array.IndexOf(scenes, Application.loadedLevelName) >= 0;
	}
}
