/*
 * Swaps NGUI sprites and button sprites to a Jam event's art while its data is loaded, and puts
 * back the originals captured at construction otherwise. Restorable tracks the loaded state and
 * calls OnEventLoaded or OnRestore only when it changes; SpriteRestore and ButtonRestore override
 * both, do their swap, then call the base so the caller's callbacks run last.
 */
using System;
using Drasania.Net;
using UnityEngine;

/* Dresses menu parts in a Jam event's art while the event's files are loaded, and restores them when it
 * goes away. Poll every frame; the callbacks run when the state changes.
 */
public static class EventMenuHelper
{
	public class Restorable : Pollable
	{
		private readonly CachedJamEvent cachedEvent;
		private readonly Action onEventLoaded;
		private readonly Action onRestore;
		/// <summary>
		/// Null until the first Poll, so the first Poll always runs one of the two callbacks, even
		/// when the event isn't loaded.
		/// </summary>
		private bool? wasLoaded;

		public Restorable(CachedJamEvent cachedEvent, Action onEventLoaded, Action onRestore)
		{
			this.cachedEvent = cachedEvent;
			this.onEventLoaded = onEventLoaded;
			this.onRestore = onRestore;
		}

		public bool hasLoadedEvent { get { return wasLoaded == true; } }

		/// <summary>
		/// Subclasses read this only in OnEventLoaded, which Poll reaches only with a non-null
		/// cachedEvent.
		/// </summary>
		protected JamEvent loadedEvent { get { return cachedEvent.Get(); } }

		public void Poll()
		{
			bool loaded = cachedEvent != null && TurboNet.instance.jamEventManager.IsAllEventDataLoaded(cachedEvent.Get());
			if (wasLoaded == loaded)
				return;
			wasLoaded = loaded;
			if (loaded)
				OnEventLoaded();
			else
				OnRestore();
		}

		protected virtual void OnEventLoaded()
		{
			if (onEventLoaded != null)
				onEventLoaded();
		}

		protected virtual void OnRestore()
		{
			if (onRestore != null)
				onRestore();
		}
	}

	// Shows a sprite of the event's atlas in a UISprite.
	public class SpriteRestore : Restorable
	{
		private readonly UISprite sprite;
		private readonly string spriteName;
		private readonly UIAtlas originalAtlas;
		private readonly string originalSpriteName;

		public SpriteRestore(CachedJamEvent cachedEvent, UISprite sprite, string spriteName, Action onEventLoaded = null, Action onRestore = null)
			: base(cachedEvent, onEventLoaded, onRestore)
		{
			this.sprite = sprite;
			this.spriteName = spriteName;
			// The originals are read here, so the sprite must still show them when this is
			// constructed.
			originalAtlas = sprite.atlas;
			originalSpriteName = sprite.spriteName;
		}

		protected override void OnEventLoaded()
		{
			UIAtlas atlas = TurboNet.instance.jamEventManager.GetAtlas(loadedEvent);
			// If the atlas or the named sprite is missing, the sprite is left as it is, but the
			// callback still runs.
			if (atlas != null && atlas.GetSprite(spriteName) != null)
			{
				sprite.atlas = atlas;
				sprite.spriteName = spriteName;
				sprite.MakePixelPerfect();
			}
			base.OnEventLoaded();
		}

		protected override void OnRestore()
		{
			sprite.atlas = originalAtlas;
			sprite.spriteName = originalSpriteName;
			base.OnRestore();
		}
	}

	// Gives a button the event's up and down sprites.
	public class ButtonRestore : SpriteRestore
	{
		private readonly UIButton button;
		private readonly string upSpriteName;
		private readonly string downSpriteName;
		private readonly string originalNormalSprite;
		private readonly string originalPressedSprite;

		/// <summary>
		/// The button's sprite widget goes to SpriteRestore with the up sprite, so the base swaps
		/// the atlas and the shown sprite while this class sets the button's state sprite names.
		/// </summary>
		public ButtonRestore(CachedJamEvent cachedEvent, UIButton button, string upSpriteName, string downSpriteName, Action onEventLoaded, Action onRestore)
			: base(cachedEvent, button.sprite, upSpriteName, onEventLoaded, onRestore)
		{
			this.button = button;
			this.upSpriteName = upSpriteName;
			this.downSpriteName = downSpriteName;
			originalNormalSprite = button.normalSprite;
			originalPressedSprite = button.pressedSprite;
		}

		protected override void OnEventLoaded()
		{
			UIAtlas atlas = TurboNet.instance.jamEventManager.GetAtlas(loadedEvent);
			// Only the down sprite is checked here; the base checks the up sprite on its own.
			if (atlas != null && atlas.GetSprite(downSpriteName) != null)
			{
				button.normalSprite = button.hoverSprite = upSpriteName;
				button.pressedSprite = downSpriteName;
			}
			base.OnEventLoaded();
		}

		protected override void OnRestore()
		{
			button.normalSprite = button.hoverSprite = originalNormalSprite;
			button.pressedSprite = originalPressedSprite;
			base.OnRestore();
		}
	}
}
