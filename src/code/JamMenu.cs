/*
 * Base menu for jam screens that replaces the standard header and background with event branding.
 * GetEvent picks the cached event for a round. SetupEvent wraps that event in an
 * EventMenuHelper.Restorable with two callbacks: the first adds a clickable event logo and the
 * event background, and the second removes them and restores the header and default background.
 * Update keeps polling that object whenever the menu is not in a transition.
 */
using Drasania.Net;
using UnityEngine;

public class JamMenu : Menu
{
	[SerializeField]
	private GameObject header;

	[SerializeField]
	private GameObject infoButton;

	[SerializeField]
	private Transform eventNode;

	private GameObject eventLogo;

	protected EventMenuHelper.Restorable eventPoll;

	private bool isShowingEventLogo;

	private bool isShowingEventBackground;

	protected CachedJamEvent GetEvent(JamRound jamRound, bool isCurrentRound)
	{
		CachedJamEvent result = null;
		if (!string.IsNullOrEmpty(jamRound.eventId))
		{
			JamEventManager jamEventManager = TurboNet.instance.jamEventManager;
			// Current rounds use the manager's current event and older rounds look their event up
			// by id; a round without an eventId gets null.
			result = ((!isCurrentRound) ? jamEventManager.GetEvent(jamRound.eventId) : jamEventManager.cachedCurrentEvent);
		}
		return result;
	}

	protected void SetupEvent(CachedJamEvent evnt, bool runOnlyOnce)
	{
		eventPoll = new EventMenuHelper.Restorable(evnt, delegate
		{
			// With runOnlyOnce set, either callback drops eventPoll, so Update stops polling after
			// the first one fires.
			if (runOnlyOnce)
			{
				eventPoll = null;
			}
			JamEventManager jamEventManager = TurboNet.instance.jamEventManager;
			UIAtlas atlas = jamEventManager.GetAtlas(evnt.Get());
			// Any earlier logo is destroyed first, so repeated callbacks don't leave duplicate
			// logos.
			if ((bool)eventLogo)
			{
				Object.Destroy(eventLogo);
				eventLogo = null;
			}
			if (atlas.GetSprite("jam_logo") != null)
			{
				eventLogo = new GameObject("EventLogo");
				eventLogo.layer = LayerMask.NameToLayer("Menu");
				eventLogo.transform.parent = eventNode;
				UISprite sprite = eventLogo.AddComponent<UISprite>();
				sprite.atlas = atlas;
				sprite.spriteName = "jam_logo";
				sprite.MakePixelPerfect();
				sprite.depth = 5;
				sprite.pivot = UIWidget.Pivot.TopRight;
				sprite.width = Platform.GetMenuWidgetSize(sprite.width);
				sprite.height = Platform.GetMenuWidgetSize(sprite.height);
				BoxCollider boxCollider = eventLogo.AddComponent<BoxCollider>();
				boxCollider.isTrigger = true;
				// With a top-right pivot the sprite extends left and down, so the collider centre
				// is offset by half its size: a 200 by 100 logo gets centre (-100, -50) and size
				// (200, 100).
				boxCollider.center = new Vector2(-sprite.width, -sprite.height) * 0.5f;
				boxCollider.size = new Vector2(sprite.width, sprite.height);
				string eventLogoUrl = null;
				evnt.Get().texts.TryGetValue("jam_url", out eventLogoUrl);
				UIButton uIButton = eventLogo.AddComponent<UIButton>();
				uIButton.defaultColor = uIButton.disabledColor = (uIButton.hover = Color.white);
				uIButton.pressed = EventConstants.eventLogoPressedColor;
				uIButton.duration = 0f;
				uIButton.onClick.Add(new EventDelegate(delegate
				{
					// A click does nothing when the event has no jam_url text.
					if (!string.IsNullOrEmpty(eventLogoUrl))
					{
						Application.OpenURL(eventLogoUrl);
					}
				}));
				sprite.color = Color.white;
				eventLogo.transform.localPosition = Vector3.zero;
				header.SetActive(false);
				if (infoButton != null)
				{
					infoButton.SetActive(false);
				}
			}
			MonoSingleton<MenuSystem>.instance.ChangeBackground(jamEventManager.GetTexture(evnt.Get(), "jam_background"));
		}, delegate
		{
			if (runOnlyOnce)
			{
				eventPoll = null;
			}
			header.SetActive(true);
			if (infoButton != null)
			{
				infoButton.SetActive(true);
			}
			if ((bool)eventLogo)
			{
				Object.Destroy(eventLogo);
				eventLogo = null;
			}
			MonoSingleton<MenuSystem>.instance.RestoreBackground();
		});
		eventPoll.Poll();
	}

	protected override void Update()
	{
		base.Update();
		if (!MonoSingleton<MenuSystem>.instance.IsTransitioning() && eventPoll != null)
		{
			eventPoll.Poll();
		}
	}
}
