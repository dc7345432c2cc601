using UnityEngine;

/* Simple menu subclass that serves as a base for all Popup screens. This class
 * mostly serves as a light marker for the object reference system to place
 * Popups on specific camera layers etc.
 */
public class Popup : Menu
{
	protected override void Start()
	{
		// Cleared before base.Start() so the base setup never adds a back button. Popups leave by
		// popping the popup stack instead.
		addBackButton = false;
		base.Start();
		AdjustDynamicPerspective adjustPerspective = GetComponentInChildren<AdjustDynamicPerspective>();
		if(adjustPerspective != null && addDynamicPerspectiveAdjustment)
		{
			adjustPerspective.adjustmentScale = new Vector2(30f, 30.5f);
		}
	}

	protected override void OnClickBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}

	protected override void DoBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}
	
	protected override void DoContextMenu()
	{
		// specifically not do anything on menu. we don't want people returning to root menu screen from all popups.
	}

	protected override void Update()
	{
		// Escape, Menu and Brake are ignored while a scene loads, while no popup is on the stack,
		// or while either system is transitioning. This keeps a key press from popping again
		// mid-animation.
		if (!SceneLoader.isLoading && !MonoSingleton<PopupSystem>.instance.IsEmpty() && !MonoSingleton<PopupSystem>.instance.IsTransitioning() && !MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			if (Input.GetKeyUp(KeyCode.Escape))
			{
				DoBack();
			}
			else if (Input.GetKeyUp(KeyCode.Menu))
			{
				DoContextMenu();
			}
			if (Drasania.Input.GetButtonUp("Brake"))
			{
				DoBack();
			}
		}
	}
}
