/*
 * Show builds the popup, runs Load and pushes it onto the PopupSystem. Load either displays a
 * cached user at once or starts a TurboNet client, which Update polls until its success or error
 * callback sets it back to null. Every popup shares one cache.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

// Shows a player's profile (name, level, jam stats) fetched from TurboNet; fetched users are kept until ClearCache.
public class PlayerProfilePopup : Popup
{
	[SerializeField] private UILabel nameLabel;
	[SerializeField] private UILabel levelLabel;
	[SerializeField] private UILabel jamLabel;
	[SerializeField] private GameObject spinner;

	/// <summary>
	/// Static, so it outlives each popup and is keyed by user id. It grows with every new id, and
	/// only ClearCache empties it.
	/// </summary>
	private static Dictionary<string, Client.UserData> cache = new Dictionary<string, Client.UserData>();

	public Client.UserData user { get; private set; }

	private Client client;
	private Action onClose;

	public static PlayerProfilePopup Show(string userId, Action onClose = null)
	{
		PlayerProfilePopup popup = MessagePopup.Create<PlayerProfilePopup>("PlayerProfilePopup");
		popup.onClose = onClose;
		// Load runs before Push, so a cached user's labels are already filled when the popup is
		// pushed.
		popup.Load(userId);
		MonoSingleton<PopupSystem>.instance.Push(popup);
		return popup;
	}

	public static void ClearCache()
	{
		cache.Clear();
	}

	private void Load(string userId)
	{
		Client.UserData cached;
		if (cache.TryGetValue(userId, out cached))
		{
			Display(cached);
			return;
		}
		if (spinner != null)
			spinner.SetActive(true);
		client = MonoSingleton<TurboNet>.instance.InstantiateClient();
		client.GetUserWithId(userId, data =>
		{
			client = null;
			cache[userId] = data;
			Display(data);
		}, (status, errorMessage) =>
		{
			client = null;
			// On failure nothing is cached and the spinner stays on, so the next Show for this id
			// asks again.
			Alert.ShowError("Couldn't load the profile.\nPlease check your Internet connection.", errorMessage);
		});
	}

	private void Display(Client.UserData data)
	{
		user = data;
		if (spinner != null)
			spinner.SetActive(false);
		if (nameLabel != null)
			nameLabel.text = string.IsNullOrEmpty(data.username) ? data.name : data.username;
		if (levelLabel != null)
			levelLabel.text = "Level " + data.level + (data.paragon > 0 ? " (" + data.paragon + ")" : string.Empty);
		if (jamLabel != null)
			jamLabel.text = data.jamAttempts + " attempts, star streak " + data.jamStarStreak;
	}

	public override void OnExit()
	{
		if (onClose != null)
			onClose();
	}

	protected override void Update()
	{
		base.Update();
		if (client != null)
			client.Poll();
	}
}
