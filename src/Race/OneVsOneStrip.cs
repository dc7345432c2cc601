/*
 * Shows a player-versus-opponent strip with both names, avatar pictures and level badges, using
 * the first set of parts until RaceStarted is called and the repeat set afterwards. Init stores
 * both profiles, requests the avatars, places the badges and starts the Animate coroutine unless a
 * run is already going. The first set is revealed in steps; the repeat parts all slide in at once
 * and slide out when RaceStarted clears isAnimating. isAnimating, isFirstTime and isPaused are
 * shared by Init, RaceStarted and Animate, so the order of these calls decides which set plays and
 * when it ends.
 */
using System;
using System.Collections;
using UnityEngine;

public class OneVsOneStrip : MonoBehaviour
{
	[Serializable]
	public class StripData
	{
		public Animation stripAnimation;

		public Animation myPicAnimation;

		public GameObject myPicObject;

		public Animation opponentPicAnimation;

		public GameObject opponentPicObject;

		public UILabel vsLabel;

		public UILabel vsShadowLabel;

		public UILabel meLabel;

		public UILabel meShadowLabel;

		public UILabel opponentLabel;

		public UILabel opponentShadowLabel;

		/// <summary>
		/// Hides every part of the layout, including the strip itself.
		/// </summary>
		public void Clear()
		{
			stripAnimation.gameObject.SetActive(false);
			meLabel.gameObject.SetActive(false);
			meShadowLabel.gameObject.SetActive(false);
			vsLabel.gameObject.SetActive(false);
			vsShadowLabel.gameObject.SetActive(false);
			opponentLabel.gameObject.SetActive(false);
			opponentShadowLabel.gameObject.SetActive(false);
			myPicObject.gameObject.SetActive(false);
			opponentPicObject.gameObject.SetActive(false);
		}
	}

	[SerializeField]
	private StripData first;

	[SerializeField]
	private StripData repeat;

	private bool isAnimating;

	private OpponentDetails opponent;

	private Profile me;

	private LevelBadge myBadge;

	private LevelBadge opponentBadge;

	private bool isFirstTime = true;

	private AvatarManager avatarManager = new AvatarManager();

	/// <summary>
	/// Set from outside; while true, the first-time sequence holds between its steps.
	/// </summary>
	public bool isPaused { get; set; }

	/// <summary>
	/// Both layouts start hidden; Init and Animate reveal only the parts they play.
	/// </summary>
	private void Awake()
	{
		first.Clear();
		repeat.Clear();
	}

	public void Init(Profile me, OpponentDetails opponent)
	{
		this.me = me;
		this.opponent = opponent;
		// me and opponent are stored even when one is null, but nothing else happens then.
		if (me != null && opponent != null)
		{
			avatarManager.GetAvatar(me, OnSuccessGetMyPicture);
			avatarManager.GetAvatar(opponent.profile, OnSuccessGetOpponentPicture);
			// Only one Animate runs at a time; a call during a run still requests avatars and
			// updates the badges and the stored profiles.
			if (!isAnimating)
			{
				RadicalRoutine.Create(Animate());
				base.gameObject.SetActive(true);
				isAnimating = true;
				if (isFirstTime)
				{
					first.stripAnimation.gameObject.SetActive(true);
					first.stripAnimation.Play();
				}
				else
				{
					repeat.stripAnimation.gameObject.SetActive(true);
					AnimationState animationState = repeat.stripAnimation["RepeatStripFadeIn"];
					animationState.speed = 1f;
					animationState.time = 0f;
					repeat.stripAnimation.Play("RepeatStripFadeIn");
				}
				StartCoroutine(RadicalRoutine.Create(Animate()).enumerator);
			}
			// Badge offsets mirror across the picture: the first layout uses (-60,-55) for the
			// player and (60,-55) for the opponent at scale 0.45; the repeat layout uses (-40,-35)
			// and (40,-35) at scale 0.35.
			Vector2 one = Vector2.one;
			float scale;
			if (isFirstTime)
			{
				one.Set(-60f, -55f);
				scale = 0.45f;
			}
			else
			{
				one.Set(-40f, -35f);
				scale = 0.35f;
			}
			SetupBadge(ref myBadge, me, isFirstTime ? first.myPicObject : repeat.myPicObject, one, scale);
			SetupBadge(ref opponentBadge, opponent.profile, isFirstTime ? first.opponentPicObject : repeat.opponentPicObject, new Vector2(0f - one.x, one.y), scale);
		}
	}

	/// <summary>
	/// Creates the badge once and reuses it, re-parenting it under whichever picture object is
	/// given, so it follows the layout in use.
	/// </summary>
	private void SetupBadge(ref LevelBadge badge, Profile profile, GameObject picObject, Vector2 offset, float scale)
	{
		if (badge == null)
		{
			badge = LevelBadge.Instantiate();
		}
		badge.Set(profile.level, profile.paragon, profile.levelProgress, GameObjectLayers.HUD);
		Transform transform = badge.transform;
		GameObjectTools.AddChild(picObject.transform, transform);
		int picDepth = GetPicDepth(picObject);
		// Draws the badge just above the picture; a picture at depth 0, or without a widget,
		// leaves the badge depth unchanged.
		if (picDepth > 0)
		{
			badge.SetDepth(picDepth + 1);
		}
		transform.localScale = new Vector3(scale, scale, scale);
		transform.localPosition = offset;
	}

	/// <summary>
	/// Returns the depth of the picture's UISprite, else of its UITexture, else 0.
	/// </summary>
	private int GetPicDepth(GameObject picObject)
	{
		UISprite component = picObject.GetComponent<UISprite>();
		if (component == null)
		{
			UITexture component2 = picObject.GetComponent<UITexture>();
			return (!(component2 != null)) ? 0 : component2.depth;
		}
		return component.depth;
	}

	/// <summary>
	/// Both layouts get the picture, so either one can be shown later without another request.
	/// </summary>
	private void OnSuccessGetMyPicture(Avatar avatar)
	{
		if (avatar.texture != null)
		{
			SetPicture(first.myPicObject, avatar.texture);
			SetPicture(repeat.myPicObject, avatar.texture);
		}
	}

	private void OnSuccessGetOpponentPicture(Avatar avatar)
	{
		if (avatar.texture != null)
		{
			SetPicture(first.opponentPicObject, avatar.texture);
			SetPicture(repeat.opponentPicObject, avatar.texture);
		}
	}

	/// <summary>
	/// Ends any wait on isAnimating in Animate and switches later Init calls to the repeat layout.
	/// </summary>
	public void RaceStarted()
	{
		isAnimating = false;
		isFirstTime = false;
	}

	/// <summary>
	/// The first-time path shows the player, the versus label and the opponent in turn, each step
	/// followed by a WaitWhile on isAnimating and one on isPaused. Once isAnimating is false the
	/// remaining steps are skipped and the strip's exit clip plays.
	/// </summary>
	private IEnumerator Animate()
	{
		isAnimating = true;
		if (isFirstTime)
		{
			yield return new WaitWhile(() => isAnimating, 0.5f);
			// 3.40282347E+38f is float.MaxValue, passed as the second WaitWhile argument of every
			// pause wait.
			yield return new WaitWhile(() => isPaused, 3.40282347E+38f);
			if (isAnimating)
			{
				AnimShowPlayer();
				yield return new WaitWhile(() => isAnimating, 1f);
				yield return new WaitWhile(() => isPaused, 3.40282347E+38f);
			}
			if (isAnimating)
			{
				AnimShowVersus();
				yield return new WaitWhile(() => isAnimating, 1f);
				yield return new WaitWhile(() => isPaused, 3.40282347E+38f);
			}
			if (isAnimating)
			{
				AnimShowOpponent();
				yield return new WaitWhile(() => isAnimating, 1f);
				yield return new WaitWhile(() => isPaused, 3.40282347E+38f);
			}
			first.stripAnimation.Play("Menu Accelerate From Screen to Left");
		}
		else
		{
			// Repeat path: each shadow label gets the same text as its main label, then every part
			// slides in at double speed from the start of its clip.
			UILabel myLabel = repeat.meLabel;
			string text = me.name;
			repeat.meShadowLabel.text = text;
			myLabel.text = text;
			UILabel oppLabel = repeat.opponentLabel;
			text = opponent.name;
			repeat.opponentShadowLabel.text = text;
			oppLabel.text = text;
			repeat.meLabel.gameObject.SetActive(true);
			AnimationState meLabelClip = repeat.meLabel.animation["RepeatSlideInLeftName"];
			meLabelClip.speed = 2f;
			meLabelClip.time = 0f;
			repeat.meLabel.animation.Play("RepeatSlideInLeftName");
			repeat.meShadowLabel.gameObject.SetActive(true);
			AnimationState meLabelShadowClip = repeat.meShadowLabel.animation["RepeatSlideInLeftNameShadow"];
			meLabelShadowClip.speed = 2f;
			meLabelShadowClip.time = 0f;
			repeat.meShadowLabel.animation.Play("RepeatSlideInLeftNameShadow");
			repeat.myPicAnimation.gameObject.SetActive(true);
			AnimationState mePicClip = repeat.myPicAnimation["RepeatSlideInLeftPic"];
			mePicClip.speed = 2f;
			mePicClip.time = 0f;
			repeat.myPicAnimation.Play("RepeatSlideInLeftPic");
			repeat.opponentLabel.gameObject.SetActive(true);
			AnimationState oppLabelClip = repeat.opponentLabel.animation["RepeatSlideInRightName"];
			oppLabelClip.speed = 2f;
			oppLabelClip.time = 0f;
			repeat.opponentLabel.animation.Play("RepeatSlideInRightName");
			repeat.opponentShadowLabel.gameObject.SetActive(true);
			AnimationState oppLabelShadowClip = repeat.opponentShadowLabel.animation["RepeatSlideInRightNameShadow"];
			oppLabelShadowClip.speed = 2f;
			oppLabelShadowClip.time = 0f;
			repeat.opponentShadowLabel.animation.Play("RepeatSlideInRightNameShadow");
			repeat.opponentPicAnimation.gameObject.SetActive(true);
			AnimationState oppPicClip = repeat.opponentPicAnimation["RepeatSlideInRightPic"];
			oppPicClip.speed = 2f;
			oppPicClip.time = 0f;
			repeat.opponentPicAnimation.Play("RepeatSlideInRightPic");
			repeat.vsLabel.gameObject.SetActive(true);
			AnimationState vsLabelClip = repeat.vsLabel.animation["RepeatVS"];
			vsLabelClip.speed = 2f;
			vsLabelClip.time = 0f;
			repeat.vsLabel.animation.Play("RepeatVS");
			repeat.vsShadowLabel.gameObject.SetActive(true);
			AnimationState vsShadowLabelClip = repeat.vsShadowLabel.animation["RepeatVS"];
			vsShadowLabelClip.speed = 2f;
			vsShadowLabelClip.time = 0f;
			repeat.vsShadowLabel.animation.Play("RepeatVS");
			// Holds while isAnimating is true; RaceStarted is what clears it.
			yield return new WaitWhile(() => isAnimating, 3.40282347E+38f);
			// Each clip is replayed from its end at negative speed to slide the parts back out;
			// the versus labels reverse at twice the speed of the rest.
			meLabelClip.speed = -1f;
			meLabelClip.time = meLabelClip.length;
			repeat.meLabel.animation.Play("RepeatSlideInLeftName");
			meLabelShadowClip.speed = -1f;
			meLabelShadowClip.time = meLabelShadowClip.length;
			repeat.meShadowLabel.animation.Play("RepeatSlideInLeftNameShadow");
			mePicClip.speed = -1f;
			mePicClip.time = mePicClip.length;
			repeat.myPicAnimation.Play("RepeatSlideInLeftPic");
			oppLabelClip.speed = -1f;
			oppLabelClip.time = oppLabelClip.length;
			repeat.opponentLabel.animation.Play("RepeatSlideInRightName");
			oppLabelShadowClip.speed = -1f;
			oppLabelShadowClip.time = oppLabelShadowClip.length;
			repeat.opponentShadowLabel.animation.Play("RepeatSlideInRightNameShadow");
			oppPicClip.speed = -1f;
			oppPicClip.time = oppPicClip.length;
			repeat.opponentPicAnimation.Play("RepeatSlideInRightPic");
			vsLabelClip.speed = -2f;
			vsLabelClip.time = vsLabelClip.length;
			repeat.vsLabel.animation.Play("RepeatVS");
			vsShadowLabelClip.speed = -2f;
			vsShadowLabelClip.time = vsShadowLabelClip.length;
			repeat.vsShadowLabel.animation.Play("RepeatVS");
			AnimationState clip = repeat.stripAnimation["RepeatStripFadeIn"];
			clip.speed = -1f;
			clip.time = clip.length;
			repeat.stripAnimation.Play("RepeatStripFadeIn");
		}
		// If Init starts a new run during the next wait, isAnimating is true again and the object
		// stays active.
		isAnimating = false;
		yield return new Wait(1f);
		if (!isAnimating)
		{
			base.gameObject.SetActive(false);
		}
		// Only the first layout is cleared here; the repeat parts keep their state.
		first.Clear();
	}

	/// <summary>
	/// Reads me.name when this step runs, so the profile from a later Init is the one shown.
	/// </summary>
	private void AnimShowPlayer()
	{
		first.meLabel.gameObject.SetActive(true);
		first.meShadowLabel.gameObject.SetActive(true);
		UILabel myLabel = first.meLabel;
		string text = me.name;
		first.meShadowLabel.text = text;
		myLabel.text = text;
		first.meLabel.animation.Play();
		first.meShadowLabel.animation.Play();
		first.myPicObject.SetActive(true);
		first.myPicAnimation.Play();
	}

	private void AnimShowVersus()
	{
		first.vsLabel.gameObject.SetActive(true);
		first.vsShadowLabel.gameObject.SetActive(true);
		first.vsLabel.animation.Play();
		first.vsShadowLabel.animation.Play();
	}

	private void AnimShowOpponent()
	{
		first.opponentLabel.gameObject.SetActive(true);
		first.opponentShadowLabel.gameObject.SetActive(true);
		UILabel oppLabel = first.opponentLabel;
		string text = opponent.name;
		first.opponentShadowLabel.text = text;
		oppLabel.text = text;
		first.opponentLabel.animation.Play();
		first.opponentShadowLabel.animation.Play();
		first.opponentPicObject.SetActive(true);
		first.opponentPicAnimation.Play();
	}

	/// <summary>
	/// Does the same swap as MultiVsStrip.SetPicture: the UISprite is replaced by a UITexture of
	/// its size and depth with a copied material, and only the texture changes when a UITexture
	/// already exists.
	/// </summary>
	public void SetPicture(GameObject target, Texture2D texture)
	{
		int num = 180;
		int num2 = 180;
		int depth = 0;
		Material material = null;
		UISprite component = target.GetComponent<UISprite>();
		UITexture uITexture = target.GetComponent<UITexture>();
		if (component != null)
		{
			num = component.width;
			num2 = component.height;
			material = component.material;
			depth = component.depth;
			UnityEngine.Object.DestroyImmediate(component);
		}
		if (uITexture == null)
		{
			uITexture = target.AddComponent<UITexture>();
			uITexture.width = num;
			uITexture.height = num2;
			uITexture.material = new Material(material);
			uITexture.depth = depth;
		}
		uITexture.material.mainTexture = texture;
	}

	/// <summary>
	/// Poll is called each frame while the object is active; the avatar requests are made in Init.
	/// </summary>
	private void Update()
	{
		if (avatarManager != null)
		{
			avatarManager.Poll();
		}
	}
}
