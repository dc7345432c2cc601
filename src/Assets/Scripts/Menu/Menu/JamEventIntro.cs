/*
 * Drives the opt-in screen for the current jam event. It collects an email address, optionally
 * offers a sponsor subscription popup, registers the email, and then calls onContinue. OnEnter
 * loads the event's artwork and background and reads the stored email and opt-in from the profile.
 * UpdateState derives the texts and button visibility from three flags: hasEmail, hasOptIn and
 * emailIsValid. Update revalidates the typed email every frame and polls the registration request,
 * so the request's callbacks depend on this menu still updating.
 */
using System;
using System.Linq;

using UnityEngine;

using Drasania.Net;

public class JamEventIntro : Menu
{
	[RestoreFromStash] public System.Action onContinue;

	[SerializeField] private GameObject skipButton;
	[SerializeField] private GameObject continueButton;
	[SerializeField] private GameObject emailInputField;
	[SerializeField] private GameObject enterButton;
	[SerializeField] private UILabel description;
	[SerializeField] private UILabel footnote;
	[SerializeField] private UISprite banner;
	[SerializeField] private UISprite logo;

	[SerializeField] private UILabel emailInputFieldLabel; // label that contains the text in the email input
	[SerializeField] private UISprite emailOk;
	[SerializeField] private UISprite emailNotOk;

	private SharedActivityPopup activityPopup = new SharedActivityPopup();

	private bool emailIsValid;
	private string lastOptedEvent;
	private string currentEventId;
	private bool hasEmail;
	private bool hasOptIn;
	private Pollable registerEmailPoll;

	/// <summary>
	/// The intro is needed whenever the profile's last opted-in event differs from this event's id.
	/// </summary>
	public static bool IsMenuNeeded(JamEvent evnt)
	{
		var profile = MonoSingleton<PrivateProfile>.instance;
		var lastOptedEvent = profile.lastOptedEvent;
		return lastOptedEvent != evnt.id;
	}

	public override void OnEnter()
	{
		var jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
		if (!jamEventManager.hasCurrentEvent)
		{
			// With no current event, the menu pops itself and shows the alert once the pop
			// completes.
			MonoSingleton<MenuSystem>.instance.Pop(m => { Alert.Show("No event available, can't open event intro", Alert.Type.Ok, null); });
			return;
		}

		JamEvent evnt = jamEventManager.cachedCurrentEvent.Get();

		var bannerSr = new EventMenuHelper.SpriteRestore(jamEventManager.cachedCurrentEvent, banner, "jam_event_intro_banner");
		bannerSr.Poll();

		// Each sprite is hidden when its event artwork has not loaded.
		if (!bannerSr.hasLoadedEvent)
		{
			banner.gameObject.SetActive(false);
		}
		var logoSr = new EventMenuHelper.SpriteRestore(jamEventManager.cachedCurrentEvent, logo, "jam_event_intro_logo");
		logoSr.Poll();

		if (!logoSr.hasLoadedEvent)
		{
			logo.gameObject.SetActive(false);
		}

		var backgroundTex = jamEventManager.GetTexture(evnt, "jam_background");
		if (backgroundTex != null)
		{
			MonoSingleton<MenuSystem>.instance.ChangeBackground(backgroundTex);
		}
		else
		{
			MonoSingleton<MenuSystem>.instance.RestoreBackground();
		}

		currentEventId = evnt.id;

		var profile = MonoSingleton<PrivateProfile>.instance;
		lastOptedEvent = profile.lastOptedEvent;
		// Opt-in is stored per event, as the id of the last event joined.
		hasOptIn = lastOptedEvent == currentEventId;

		string currentMail = profile.eventEmail;
		hasEmail = !string.IsNullOrEmpty(currentMail);
		if (hasEmail)
		{
			emailInputFieldLabel.text = currentMail;
		}

		UpdateState();
	}

	private void UpdateState()
	{
		JamEvent evnt = MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.Get();
		string text = string.Empty;
		string footnoteText = string.Empty;
		string joinText = string.Empty;
		string emailOkText = string.Empty;
		string joinFootnote = string.Empty;
		string emailOkFootnote = string.Empty;
		evnt.texts.TryGetValue("jam_event_intro_enter_email_text", out text);
		evnt.texts.TryGetValue("jam_event_intro_join_text", out joinText);
		evnt.texts.TryGetValue("jam_event_intro_email_ok_text", out emailOkText);
		evnt.texts.TryGetValue("jam_event_intro_enter_email_footnote", out footnoteText);
		evnt.texts.TryGetValue("jam_event_intro_join_footnote", out joinFootnote);
		evnt.texts.TryGetValue("jam_event_intro_email_ok_footnote", out emailOkFootnote);

		// A stored, opted-in email shows the ok texts; a stored email without opt-in shows the
		// join texts; otherwise the texts depend on whether the typed email is valid.
		if (hasEmail)
		{
			if (hasOptIn)
			{
				description.text = emailOkText;
				footnote.text = emailOkFootnote;
			}
			else
			{
				description.text = joinText;
				footnote.text = joinFootnote;
			}
		}
		else if (emailIsValid)
		{
			description.text = emailOkText;
			footnote.text = emailOkFootnote;
		}
		else
		{
			description.text = text;
			footnote.text = footnoteText;
		}
		emailOk.gameObject.SetActive(emailIsValid);
		emailNotOk.gameObject.SetActive(!emailIsValid);

		// if the email has been registered, but the user hasn't opted in, show the
		// enter button instead of the text field (which will be shown after the 
		// user has clicked the join button)
		var showEnterButton = hasEmail && !hasOptIn;
		enterButton.SetActive(showEnterButton);
		emailInputField.SetActive(!showEnterButton);

		// For example, with a stored email and no opt-in, the enter button and skip are shown and
		// the field and continue are hidden; OnClickJoinEvent then sets hasOptIn, which brings
		// back the field and, for a valid email, continue.
		skipButton.SetActive(!emailIsValid || showEnterButton);
		continueButton.SetActive(emailIsValid && !showEnterButton);
	}

	private void OnClickSkip()
	{
		Continue();
	}

	private void OnClickPrivacy()
	{
		Application.OpenURL("http://www.game-site.example/privacy");
	}

	private void OnClickJoinEvent()
	{
		hasOptIn = true;
		UpdateState();
	}

	private void OnClickContinue()
	{
		var profile = MonoSingleton<PrivateProfile>.instance;
		// The email and opt-in are saved before any network call, so they stay saved even if
		// registration fails.
		profile.eventEmail = emailInputFieldLabel.text;
		profile.lastOptedEvent = currentEventId;
		profile.UpdateModificationDateAndSave();

		// ShowSubscribePopup returns false when the event has no subscribe text, and registration
		// then proceeds without a sponsor subscription.
		if (!ShowSubscribePopup())
		{
			Subscribe(false);
		}
	}

	private bool ShowSubscribePopup()
	{
		JamEvent evnt = MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.Get();
		string policyUrl = string.Empty;
		string subscribeText = string.Empty;
		evnt.texts.TryGetValue("jam_event_intro_email_subscribe_text", out subscribeText);
		evnt.texts.TryGetValue("jam_event_intro_email_subscribe_policy_url", out policyUrl);

		var needsPopup = !string.IsNullOrEmpty(subscribeText);
		if (needsPopup)
		{
			var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<SubscribePopup>("SubscribePopup");
			// Accepting the popup registers with the sponsor subscription, and declining registers
			// without it.
			popup.Init(
				() => { Subscribe(true); },
				() => { Subscribe(false); },
				policyUrl, subscribeText);
			MonoSingleton<PopupSystem>.instance.Push(popup);
		}
		return needsPopup;
	}

	private void Subscribe(bool subscribeToSponsor)
	{
		// Continue is also passed to the activity popup.
		activityPopup.Show("Sending information...",
			Continue);
		// The email is trimmed before it is sent; the returned poll is kept so Update can drive
		// it.
		registerEmailPoll = MonoSingleton<TurboNet>.instance.jamManager.RegisterEmail(emailInputFieldLabel.text.Trim(), subscribeToSponsor, () =>
			{
				activityPopup.Hide();
				Continue();
			},
			(string errorMsg) =>
			{
				activityPopup.Hide();
				Alert.Show("Failed to subscribe email",
					"Do you want to try again?\n\nError message: " + errorMsg,
					Alert.Type.YesNo,
					(MessagePopup popup, string action) => {
						// The chosen action is compared with a fixed label. A match retries with
						// the same sponsor choice, and any other action moves on without
						// registering.
						if (action == "是")
						{
							Subscribe(subscribeToSponsor);
						}
						else
						{
							Continue();
						}
					});
			});
	}

	private void Continue()
	{
		var jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
		var evnt = jamEventManager.cachedCurrentEvent.Get();
		// Records the event id as seen in PlayerPrefs before handing control to onContinue.
		PlayerPrefs.SetString("lastSeenJamEventIntro", evnt.id);

		if (onContinue != null)
		{
			onContinue();
		}
	}

	private void ValidateEmail()
	{
		emailIsValid = false;
		var text = emailInputFieldLabel.text;

		if (!string.IsNullOrEmpty(text))
		{
			var emailSplitted = text.Split('@');
			if (emailSplitted.Length == 2 && !string.IsNullOrEmpty(emailSplitted.First()))
			{
				var domainSplitted = emailSplitted.Last().Split('.');
				if (domainSplitted.Length >= 2 && !string.IsNullOrEmpty(domainSplitted.First()) && !string.IsNullOrEmpty(domainSplitted.Last()))
				{
					emailIsValid = true;
				}
			}
		}
	}

	public override void OnExit()
	{
		base.OnExit();
		// Undoes any event background set in OnEnter.
		MonoSingleton<MenuSystem>.instance.RestoreBackground();
	}

	protected override void Update()
	{
		bool valid = emailIsValid;
		ValidateEmail();
		// UpdateState runs only when validity flips, not on every frame.
		if(valid != emailIsValid)
		{
			UpdateState();
		}

		if (registerEmailPoll != null)
		{
			registerEmailPoll.Poll();
		}
	}
}
