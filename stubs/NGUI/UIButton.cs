// Stand-in for NGUI's UIButton (NGUI UI library, not available here): runs onClick (with UIButton.current set)
// when NGUI sends OnClick, unless disabled; shows its state by its widget's sprite name and colour (faded in
// over duration).
using System.Collections.Generic;
using UnityEngine;

public class UIButton : MonoBehaviour
{
	enum State { Normal, Hover, Pressed, Disabled }

	public static UIButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();
	public Color defaultColor = Color.white;
	public Color hover = Color.white;
	public Color pressed = Color.grey;
	public Color disabledColor = Color.grey;
	// Seconds a colour change takes.
	public float duration = 0.2f;
	public string normalSprite;
	public string hoverSprite;
	public string pressedSprite;
	public string disabledSprite;
	// The object whose widget shows the state (this one unless set; null: none).
	public GameObject tweenTarget;
	bool mIsEnabled = true;
	Color mFromColor;
	Color mToColor;
	float mColorTime = -1f;

	UIWidget widget { get { return tweenTarget != null ? tweenTarget.GetComponent<UIWidget>() : null; } }
	public UISprite sprite { get { return widget as UISprite; } }

	public bool isEnabled
	{
		get { return enabled && mIsEnabled; }
		set
		{
			mIsEnabled = value;
			SetState(value ? State.Normal : State.Disabled);
		}
	}

	void Awake()
	{
		if (tweenTarget == null) tweenTarget = gameObject;
		if (widget != null) defaultColor = widget.color;
		if (sprite != null) normalSprite = sprite.spriteName;
	}

	void OnHover(bool isOver)
	{
		if (isEnabled) SetState(isOver ? State.Hover : State.Normal);
	}

	void OnPress(bool isPressed)
	{
		if (isEnabled) SetState(isPressed ? State.Pressed : State.Normal);
	}

	void OnClick()
	{
		if (!isEnabled) return;
		UIButton previous = current;
		current = this;
		EventDelegate.Execute(onClick);
		current = previous;
	}

	void SetState(State state)
	{
		if (widget != null)
		{
			mFromColor = widget.color;
			mToColor = state == State.Hover ? hover : state == State.Pressed ? pressed : state == State.Disabled ? disabledColor : defaultColor;
			mColorTime = 0f;
			FadeColor(0f);
		}
		string name = state == State.Hover ? hoverSprite : state == State.Pressed ? pressedSprite : state == State.Disabled ? disabledSprite : normalSprite;
		if (sprite != null && !string.IsNullOrEmpty(name)) sprite.spriteName = name;
	}

	void Update() { FadeColor(Time.unscaledDeltaTime); }

	void FadeColor(float delta)
	{
		if (mColorTime < 0f || widget == null) return;
		mColorTime += delta;
		float t = duration > 0f ? Mathf.Clamp01(mColorTime / duration) : 1f;
		widget.color = Color.Lerp(mFromColor, mToColor, t);
		if (t >= 1f) mColorTime = -1f;
	}
}
