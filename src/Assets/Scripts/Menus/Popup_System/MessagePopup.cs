using UnityEngine;

/* A popup with a title, a message and a row of buttons. Choosing a button closes the popup and
 * calls the callback with the button's action; Back chooses the default action.
 */
public class MessagePopup : Popup
{
	[SerializeField] protected UILabel titleLabel;
	[SerializeField] protected UILabel messageLabel;
	[SerializeField] protected MenuButton[] buttons;

	public string title { get; private set; }
	public string message { get; private set; }
	public Alert.Button[] choices { get; private set; }
	public string defaultActionId { get; private set; }

	protected Alert.Callback callback;

	// The popup made from its prefab, or a bare one when the prefab can't be loaded.
	public static T Create<T>(string prefabName) where T : Popup
	{
		GameObject prefab = GameResources.LoadPrefab(prefabName) as GameObject;
		GameObject obj = prefab != null ? (GameObject)Instantiate(prefab) : new GameObject();
		obj.name = prefabName;
		return obj.GetComponent<T>() ?? obj.AddComponent<T>();
	}

	public void Init(string title, string message, Alert.Callback callback, string defaultActionId, params Alert.Button[] choices)
	{
		this.callback = callback;
		this.defaultActionId = defaultActionId;
		this.choices = choices;
		SetMessage(title, message);
		for (int i = 0; buttons != null && i < buttons.Length; i++)
		{
			bool used = i < choices.Length;
			buttons[i].gameObject.SetActive(used);
			if (!used)
				continue;
			buttons[i].clickTarget = this;
			buttons[i].functionName = "Button";
			buttons[i].SetArgument(0, choices[i].actionId);
			UILabel label = buttons[i].GetComponentInChildren<UILabel>();
			if (label != null)
				label.text = choices[i].text;
		}
	}

	protected void SetMessage(string title, string message)
	{
		this.title = title;
		this.message = message;
		if (titleLabel != null)
		{
			titleLabel.text = title ?? string.Empty;
			titleLabel.gameObject.SetActive(!string.IsNullOrEmpty(title));
		}
		if (messageLabel != null)
			messageLabel.text = message ?? string.Empty;
	}

	private void OnClickButton(MenuButton.ClickEvent e)
	{
		Choose(e.arguments[0]);
	}

	public virtual void Choose(string action)
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (callback != null)
			callback(this, action);
	}

	protected override void DoBack()
	{
		Choose(defaultActionId);
	}

	protected override void OnClickBack()
	{
		Choose(defaultActionId);
	}
}
