/*
 * Profile menu whose buttons push the Awards, Pits and JamProfilePic menus by name; the Twitter
 * and premium buttons just show a not-available alert.
 */
using Drasania.Net;
using UnityEngine;

public class JamProfile : Menu
{
	private void OnClickAwards()
	{
		MonoSingleton<MenuSystem>.instance.Push("Awards");
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push("Pits");
	}

	private void OnClickProfilePicture()
	{
		MonoSingleton<MenuSystem>.instance.Push("JamProfilePic");
	}

	private void OnClickTwitter()
	{
		Alert.Show("NOT YET AVAILABLE");
	}

	private void OnClickPremium()
	{
		Alert.Show("NOT YET AVAILABLE");
	}
}
