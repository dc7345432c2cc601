/*
 * Each button reloads the menu scene and, in the load callback, rebuilds a menu stack: either
 * MainMenu with DivisionSelect on top, or MainMenu followed by its jam action.
 */
using UnityEngine;

public class GameOver : Menu
{
	void OnClickAce()
	{
		SceneLoader.Load(Scenes.menuScene, () =>
		{
			MonoSingleton<MenuSystem>.instance.Push("MainMenu", "DivisionSelect");
		}, null, null);
	}

	void OnClickJam()
	{
		SceneLoader.Load(Scenes.menuScene, () =>
		{
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>();
			MonoSingleton<MenuSystem>.instance.Push(mainMenu);
			mainMenu.OnClickJam();
		}, null, null);
	}
}
