/*
 * Keeps popups on a MenuStack found on the same object, creating each from a named prefab and
 * pushing or popping it. Push and Pop both turn input off and set the transitioning flag, and the
 * stack's finished-transition event turns both back. The input flag only reaches the popup camera,
 * which stays disabled while the global popup-blocks-input switch is on. When a push starts on an
 * empty stack, the stack is told to report back once it empties, so the menu system can recheck
 * its own input state.
 */
using UnityEngine;

/* Utility singleton (not the design pattern, but a Unity singleton) that manages a hierarchy of popups
 * like gameobjects.
 */
[RequireComponent(typeof(MenuStack))]
public class PopupSystem : MonoSingleton<PopupSystem>
{
	[SerializeField] UICamera popupCamera;
	[SerializeField] GameObject background;
	bool isTransitioning;

	bool m_inputEnabled = true;

	public MenuStack menuStack { get; protected set; }

	protected override void Init()
	{
		// initialize components and default settings
		menuStack = GetComponent<MenuStack>();
		// In this class, this handler is the only place that clears isTransitioning and re-enables
		// input.
		menuStack.onFinishedTransition += OnFinishedTransition;

		// first, hide the whole thing
		gameObject.SetActive(false);

		// show the backdrop image, if there is one
		if(background != null)
		{
			background.SetActive(true);
		}

		UpdateInputEnabledState();
	}

	public T CreatePopup<T>(string name)
		where T : Popup
	{
		Object originalPrefab = GameResources.LoadPrefab(name);
		GameObject prefab = Object.Instantiate(originalPrefab) as GameObject;
		// Copies the prefab name so the instance does not keep Unity's "(Clone)" suffix.
		prefab.name = originalPrefab.name;
		// Returns null if the prefab has no component of type T.
		T popup = prefab.GetComponent<T>();
		return popup;
	}

	public void Push(string name)
	{
		Popup popup = CreatePopup<Popup>(name);
		Push(popup);
	}

	public void Push(params Popup[] popups)
	{
		Push(null, popups);
	}

	public void Push(System.Action<Popup> onPushFinished, params Popup[] popups)
	{
		inputEnabled = false;

		if(menuStack.IsEmpty())
		{
			// Hooked only when the stack is empty at push time, which is when the first popup of a
			// run is pushed.
			menuStack.onBecomeEmptyDelegate = AllPopupsDisappeared;
		}

		isTransitioning = true;
		menuStack.Push(m => 
		{
			if(onPushFinished != null)
			{
				onPushFinished(m as Popup);
			}
		}, popups);

		MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
	}

	public void Pop(System.Action<Popup> onPopFinished = null)
	{
		inputEnabled = false;
		isTransitioning = true;
		menuStack.Pop(m => 
		{
			if (onPopFinished != null)
			{
				onPopFinished(m as Popup);
			}
		});
	}

	public Popup Peek()
	{
		Menu result = menuStack.Peek();
		return result as Popup;
	}

	public bool IsEmpty()
	{
		return menuStack.IsEmpty();
	}

	public bool IsActive()
	{
		return gameObject.activeSelf;
	}

	public bool inputEnabled
	{
		get { return m_inputEnabled; }
		set
		{
			m_inputEnabled = value;
			UpdateInputEnabledState();
		}
	}

	public void UpdateInputEnabledState()
	{
		// Example: m_inputEnabled true with popupBlocksAllInput true still leaves the popup camera
		// disabled.
		bool enabled = m_inputEnabled && !MasterInput.popupBlocksAllInput;
		if(popupCamera != null)
		{
			popupCamera.enabled = enabled;
		}
	}

	void OnFinishedTransition()
	{
		inputEnabled = true;
		isTransitioning = false;
	}

	void AllPopupsDisappeared()
	{
		MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
	}

	public bool IsTransitioning()
	{
		return isTransitioning;
	}
}
