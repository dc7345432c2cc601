/*
 * Push creates an authenticated client and asks for the settings. Only when they arrive does the
 * popup mark its toggle and go onto the popup stack; on failure it clears the client, shows an
 * error and destroys itself. Update polls the client each frame while it is set.
 */
using System;
using Drasania.Net;
using UnityEngine;
using Frequency = Drasania.Net.AuthenticatedClient.NotificationSettings.Frequency;

// How often the player hears about challenges (instantly, daily, never): loads the setting from TurboNet, then shows itself.
public class PVPNotificationSettingsPopup : Popup
{
	[SerializeField] private UIToggle[] frequencyToggles;

	public Frequency frequency { get; private set; }

	private AuthenticatedClient client;

	public void Push()
	{
		client = TurboNet.instance.InstantiateAuthenticatedClient();
		client.GetNotificationSettings(settings =>
		{
			Show(settings.frequency);
			PopupSystem.instance.Push(this);
		}, (status, errorMessage) =>
		{
			client = null;
			Alert.ShowError("Couldn't load your notification settings.\nPlease check your Internet connection.", errorMessage);
			Destroy(gameObject);
		});
	}

	private void Show(Frequency frequency)
	{
		this.frequency = frequency;
		for (int i = 0; frequencyToggles != null && i < frequencyToggles.Length; i++)
			frequencyToggles[i].value = i == (int)frequency;
	}

	private void OnClickFrequency(MenuButton.ClickEvent e)
	{
		var chosen = (Frequency)Enum.Parse(typeof(Frequency), e.arguments[0]);
		client.SetNotificationFrequency(chosen, () => Show(chosen), (status, errorMessage) =>
		{
			// When saving fails, the toggles go back to the last confirmed frequency.
			Show(frequency);
			Alert.ShowError("Couldn't save your notification settings.", errorMessage);
		});
	}

	protected override void Update()
	{
		base.Update();
		if (client != null)
			client.Poll();
	}
}
