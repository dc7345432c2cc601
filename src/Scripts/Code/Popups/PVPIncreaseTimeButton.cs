using UnityEngine;

// The "more time" button of the PvP menus: uses a time extender when the player has one, else offers to buy some.
// The menu it sits in is told to update its time buttons afterwards (UpdateTimeButtons).
public class PVPIncreaseTimeButton : MonoBehaviour
{
	public void Click(string openedFromMenu)
	{
		if (Purchases.instance.UseTimeExtender())
		{
			UpdateMenu();
			return;
		}
		PopupSystem popupSystem = PopupSystem.instance;
		BuyTimePopup popup = popupSystem.CreatePopup<BuyTimePopup>("BuyTime");
		popup.Init(false, openedFromMenu);
		popup.onPop = UpdateMenu;
		popupSystem.Push(popup);
	}

	private void UpdateMenu()
	{
		Menu menu = GetComponentInParent<Menu>();
		if (menu != null)
			menu.gameObject.SendMessage("UpdateTimeButtons", SendMessageOptions.DontRequireReceiver);
	}
}
