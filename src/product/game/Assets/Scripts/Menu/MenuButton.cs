using System.Collections.Generic;
using UnityEngine;

/* A button of a menu. A click opens nextMenu when it is set, else it calls OnClick<functionName>
 * (the button's name by default) on its click target, handing over the button's arguments.
 */
public class MenuButton : MonoBehaviour
{
	public class ClickEvent
	{
		public MenuButton button { get; private set; }
		public List<string> arguments { get; private set; }

		public ClickEvent(MenuButton button)
		{
			this.button = button;
			arguments = new List<string>(button.arguments);
		}
	}

	public ClickTarget clickTarget;
	public string functionName;
	public string nextMenu;
	public List<string> arguments = new List<string>();

	protected virtual void Start()
	{
		if (clickTarget == null)
			clickTarget = GetComponentInParent<ClickTarget>();
		AssertStart();
	}

	protected virtual void AssertStart()
	{
		if (clickTarget == null && string.IsNullOrEmpty(nextMenu))
			Debug.LogWarning("MenuButton '" + name + "' has neither a click target nor a next menu.");
	}

	public void SetArgument(int index, string value)
	{
		while (arguments.Count <= index)
			arguments.Add(null);
		arguments[index] = value;
	}

	protected virtual void SwitchMenu(string nextMenu)
	{
		if (nextMenu == "Back")
			MonoSingleton<MenuSystem>.instance.Pop();
		else
			MonoSingleton<MenuSystem>.instance.Push(nextMenu);
	}

	// Sent by NGUI when the button is clicked.
	void OnClick()
	{
		if (!string.IsNullOrEmpty(nextMenu))
		{
			SwitchMenu(nextMenu);
			return;
		}
		ClickTarget target = clickTarget != null ? clickTarget : GetComponentInParent<ClickTarget>();
		string function = string.IsNullOrEmpty(functionName) ? name : functionName;
		if (target == null || !target.ReceiveClick(function, new ClickEvent(this)))
			Debug.LogWarning("Nothing handles OnClick" + function + " of button '" + name + "'.");
	}
}
