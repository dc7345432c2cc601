using UnityEngine;

/// <summary>
/// This script attaches a UILabel to your button in a convenient way so that you can have hover and pressed colors on an otherwise
/// colorless button, saving you potentially a lot of time in both setup and maintenance of all those buttons' textures.
/// </summary>

[AddComponentMenu("NGUI/Interaction/Button Label")]
public class ButtonLabel : MonoBehaviour
{
	public UILabel label;
	protected Color mColor;
	protected Color mEffectColor;
	protected bool mStarted = false;
	protected bool mHighlighted = false;

	public Color hover = new Color(0.6f, 1f, 0.2f, 1f);
	public Color hoverEffect = new Color(0.6f, 1f, 0.2f, 1f);
	public Color pressed = Color.grey;
	public Color pressedEffect = Color.grey;

	void Start()
	{
		// OnPress and OnHover may call Start early, and mStarted keeps Init to a single run.
		if (!mStarted)
		{
			Init();
			mStarted = true;
		}
	}

	protected virtual void OnEnable() 
	{
		// Reapplies the hover tint on re-enable if the button was highlighted before.
		if (mStarted && mHighlighted)
		{
			OnHover(UICamera.IsHighlighted(gameObject));
		}
	}

	void OnDisable()
	{
		if(mStarted && label != null)
		{
			// Restores the colors captured in Init so a disabled button does not stay tinted.
			label.color = mColor;
			label.effectColor = mEffectColor;
		}
	}

	protected void Init()
	{
		if(label == null)
		{
			// Falls back to a UILabel on the same object.
			label = GetComponent<UILabel>();
		}

		if(label != null)
		{
			// These captured colors are the "normal" colors restored after hover, press and
			// disable.
			mColor = label.color;
			mEffectColor = label.effectColor;
		}
		else
		{
			mColor = Color.white;
			mEffectColor = Color.white;
		}

		OnEnable();
	}

	public virtual void OnPress(bool isPressed)
	{
		if (enabled)
		{
			if (!mStarted) 
			{
				Start();
			}

			if(label != null)
			{
				// Pressed takes priority over hover, and hover over normal.
				Color color = isPressed ? pressed : UICamera.IsHighlighted(gameObject) ? hover : mColor;
				Color efectColor = isPressed ? pressedEffect : UICamera.IsHighlighted(gameObject) ? hoverEffect : mEffectColor;
				label.color = color;
				label.effectColor = efectColor;
			}
		}
	}

	public virtual void OnHover(bool isOver)
	{
		if (enabled)
		{
			if (!mStarted) 
			{
				Start();
			}
			
			if (label != null)
			{
				label.color = isOver ? hover : mColor;
				label.effectColor = isOver ? hoverEffect : mEffectColor;
				// Only tracked when a label exists.
				mHighlighted = isOver;
			}
		}
	}
}
