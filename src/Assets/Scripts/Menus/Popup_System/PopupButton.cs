using UnityEngine;

/* Popup buttons simply reference the other popup game objects, which are then replaced
 * using the MenuStack pop / push system. Menu buttons are managed by a static singleton class.
 */
public class PopupButton : MenuButton
{
	protected override void SwitchMenu(string nextMenu)
	{
		// "Back" is a reserved target that pops the top popup. Any other name is loaded as a
		// prefab and pushed.
		if (nextMenu == "Back")
		{
			MonoSingleton<PopupSystem>.instance.Pop();
		}
		else
		{
			MonoSingleton<PopupSystem>.instance.Push(nextMenu);
		}
	}

	protected override void AssertStart()
	{
		/* nothing */
	}
}
