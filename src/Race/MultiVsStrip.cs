/*
 * Shows a vertical list of racers, with one framed row per opponent plus one for the local player,
 * which slide in one after another, stay for a while and slide out. Init builds the rows once by
 * cloning a template and starts the Animate coroutine; RaceStarted asks a running animation to end
 * early. The isAnimating, fastForwardAnimation and playAnimationAgain flags, shared by Init,
 * RaceStarted and Animate, decide whether a new Init replays the strip after the current run.
 * Avatar pictures are requested from an AvatarManager, polled in Update.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MultiVsStrip : MonoBehaviour
{
	[SerializeField]
	private MultiVsStripItem template;

	[SerializeField]
	private Animation animStrip;

	[SerializeField]
	private Color opponentColor;

	[SerializeField]
	private Color meColor;

	[SerializeField]
	private int sizeOffset = 22;

	private bool isFirstTime = true;

	private AvatarManager avatarManager = new AvatarManager();

	private List<MultiVsStripItem> items = new List<MultiVsStripItem>();

	private bool isAnimating;

	private bool fastForwardAnimation;

	private bool playAnimationAgain;

	private void Awake()
	{
	}

	public void Init(Profile me, params OpponentDetails[] opponents)
	{
		if (me != null && opponents.Length != 0)
		{
			if (isAnimating)
			{
				// While animating, a call made after RaceStarted cancels the fast-forward and
				// queues one replay; any other call is ignored.
				if (fastForwardAnimation)
				{
					fastForwardAnimation = false;
					playAnimationAgain = true;
				}
				return;
			}
			base.gameObject.SetActive(true);
			// Rows are built only on the first Init; later calls reuse them and ignore the names
			// and avatars of the opponents given.
			if (items.Count == 0)
			{
				for (int i = 0; i < opponents.Length; i++)
				{
					OpponentDetails details = opponents[i];
					GameObject gameObject = Object.Instantiate(template.gameObject) as GameObject;
					MultiVsStripItem item = gameObject.GetComponent<MultiVsStripItem>();
					GameObjectTools.AddChild(base.transform, gameObject.transform);
					gameObject.SetActive(false);
					item.nameLabel.text = details.name;
					Vector2 offsetDimension = GetOffsetDimension(i, item.frameSprite.localSize);
					item.frameSprite.SetDimensions((int)offsetDimension.x, (int)offsetDimension.y);
					item.frameSprite.color = opponentColor;
					// item is declared inside the loop, so each callback writes to its own row.
					avatarManager.GetAvatar(details.profile, delegate(Avatar avatar)
					{
						if (avatar.texture != null)
						{
							SetPicture(item.picObject, avatar.texture);
						}
					});
					items.Add(item);
				}
				// The template itself becomes the player's row, last in the list and widest, sized
				// with index opponents.Length.
				Vector2 offsetDimension2 = GetOffsetDimension(opponents.Length, template.frameSprite.localSize);
				template.frameSprite.SetDimensions((int)offsetDimension2.x, (int)offsetDimension2.y);
				template.frameSprite.color = meColor;
				template.nameLabel.text = me.name;
				template.nameLabel.color = Color.black;
				template.gameObject.SetActive(false);
				avatarManager.GetAvatar(me, delegate(Avatar avatar)
				{
					if (avatar.texture != null)
					{
						SetPicture(template.picObject, avatar.texture);
					}
				});
				items.Add(template);
				// Rows are stacked top to bottom at height+10 spacing; for an even count num2
				// shifts them down half a row. With 3 rows, num is 1 and num2 is 0, giving y
				// values of height+10, 0 and -(height+10).
				int num = items.Count / 2;
				float num2 = (float)(1 - items.Count % 2) * 0.5f * template.height;
				for (int j = 0; j < items.Count; j++)
				{
					MultiVsStripItem multiVsStripItem = items[j];
					multiVsStripItem.offset.localPosition = new Vector2(0f, (float)(num - j) * (template.height + 10f) - num2);
				}
			}
			StartAnimation();
		}
	}

	public void RaceStarted()
	{
		fastForwardAnimation = true;
		isFirstTime = false;
		playAnimationAgain = false;
	}

	/// <summary>
	/// Example: index 2 with sizeOffset 22 widens the frame by 44.
	/// </summary>
	private Vector2 GetOffsetDimension(int index, Vector2 size)
	{
		Vector2 result = size;
		result.x += (float)index * sizeOffset;
		return result;
	}

	private void StartAnimation()
	{
		for (int i = 0; i < items.Count; i++)
		{
			MultiVsStripItem multiVsStripItem = items[i];
			multiVsStripItem.gameObject.SetActive(false);
		}
		isAnimating = true;
		fastForwardAnimation = false;
		playAnimationAgain = false;
		StartCoroutine(RadicalRoutine.Create(Animate()).enumerator);
	}

	/// <summary>
	/// Once RaceStarted has been called, each run first yields a Wait of 2.5 and hides the strip
	/// without playing if fast-forward was requested meanwhile.
	/// </summary>
	private IEnumerator Animate()
	{
		if (!isFirstTime)
		{
			yield return new Wait(2.5f);
		}
		if (fastForwardAnimation)
		{
			isAnimating = false;
			base.gameObject.SetActive(false);
		}
		else
		{
			AnimationState stateStrip = animStrip["MultiVsStripAnim"];
			stateStrip.speed = 1f;
			stateStrip.time = 0f;
			animStrip.Play();
			for (int i = 0; i < items.Count; i++)
			{
				MultiVsStripItem item = items[i];
				item.gameObject.SetActive(true);
				AnimationState state = item.animation[item.inAnim];
				// A backwards clip starts at its end with speed -1, so the same clip plays in
				// reverse.
				if (item.inAnimBackwards)
				{
					state.speed = -1f;
					state.time = state.length;
				}
				else
				{
					state.speed = 1f;
					state.time = 0f;
				}
				item.animation.Play(item.inAnim);
				yield return new Wait(0.1f);
			}
			// Holds while fastForwardAnimation is false; 3 is passed as the WaitWhile's second
			// argument.
			yield return new WaitWhile(() => !fastForwardAnimation, 3f);
			foreach (MultiVsStripItem i in items)
			{
				AnimationState state = i.animation[i.outAnim];
				if (i.outAnimBackwards)
				{
					state.speed = -1f;
					state.time = state.length;
				}
				else
				{
					state.speed = 1f;
					state.time = 0f;
				}
				i.animation.Play(i.outAnim);
				yield return new Wait(0.05f);
			}
			stateStrip.speed = -1f;
			stateStrip.time = stateStrip.length;
			animStrip.Play();
			yield return new Wait(1f);
			isAnimating = false;
			// playAnimationAgain is set only by an Init that arrives after RaceStarted during this
			// run.
			if (playAnimationAgain)
			{
				StartAnimation();
			}
			else
			{
				base.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Replaces a UISprite on target with a UITexture of the same size and depth and a copy of its
	/// material, then shows texture on it. The copy keeps the mainTexture change out of the
	/// material the sprite used. Without a sprite the size falls back to 180 by 180 and depth 0; an
	/// existing UITexture is reused and only its texture changes.
	/// </summary>
	public static void SetPicture(GameObject target, Texture2D texture)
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
			Object.DestroyImmediate(component);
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

	private void Update()
	{
		if (avatarManager != null)
		{
			avatarManager.Poll();
		}
	}
}
