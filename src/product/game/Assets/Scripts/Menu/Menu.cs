using UnityEngine;
using System;

public class Menu : ClickTarget
{
	[HideInInspector]
	public bool deactivateOnPushOut = true;
	[HideInInspector]
	public bool destroyOnPopOut = true;
	[HideInInspector]
	public bool enableMenuAnimations = true;
	public float nextMenuAnimationDelay = 0;
	public float prevMenuAnimationDelay = 0;
	public bool addBackButton = true;
	public bool addDynamicPerspectiveAdjustment = true;
	public Action onPop;

	protected virtual void Start()
	{
		if (addDynamicPerspectiveAdjustment)
		{
			// Reparent stuff to allow animating...
			// not sure if this is the best method...

			int numberOfCachedObjects = transform.childCount;
			Transform[] cachedMenuObjects = new Transform[numberOfCachedObjects];

			// Utilizes temp reference array to prevent order array getting flipped
			for (int i = 0; i < numberOfCachedObjects; i++)
			{
				cachedMenuObjects[i] = transform.GetChild(i);	
			}

			GameObject newParentObject = new GameObject("Perspective Adjuster");
			Transform newParentTransform = newParentObject.transform;
			newParentTransform.parent = transform;
			newParentTransform.localPosition = Vector3.zero;
			newParentTransform.localScale = Vector3.one;

			for (int i = 0; i < numberOfCachedObjects; i++)
			{
				if (cachedMenuObjects[i] != null)
				{
					if (cachedMenuObjects[i].name != "Back" || cachedMenuObjects[i].GetComponent<UIAnchor>() == null)
					{
						if (cachedMenuObjects[i].name != "MenuTitleAnchor")
						{
							cachedMenuObjects[i].parent = newParentTransform;
						}
					}
				}
			}

			AdjustDynamicPerspective scaler = newParentObject.AddComponent<AdjustDynamicPerspective>();
			scaler.adjustmentScale = new Vector2(5.0f, 5.0f);
		}

		if (addBackButton && transform.Find("Back") == null)
		{
			UnityEngine.Object objRes = GameResources.LoadPrefab("Back");
			GameObject obj = Instantiate(objRes) as GameObject;
			obj.name = objRes.name;
			obj.GetComponentInChildren<MenuButton>().clickTarget = this;
			GameObjectTools.AddChild(transform, obj.transform);

#if !UNITY_WP8
			Transform t = obj.transform;
			UIAnchor uiAnchor = obj.GetComponent<UIAnchor>();
			int menuLayerMask = 1 << obj.layer;
			while (t != null)
			{
				Debug.Log(t.gameObject);
				Camera camera = t.camera;
				if (camera != null && (camera.cullingMask & menuLayerMask) != 0)
				{
					uiAnchor.uiCamera = camera;
					break;
				}
				t = t.parent;
			}
#endif
		}
	}

	protected Transform FindTransform(string name)
	{
		Transform childObject = transform.Find(name);
		if(childObject == null) {
			AdjustDynamicPerspective adjComponent = transform.GetComponentInChildren<AdjustDynamicPerspective>();
			if (adjComponent != null) {
				childObject = adjComponent.transform.Find(name);
			}
		}

		return childObject;
	}

	public virtual void StashRestore()
	{

	}

	public virtual void OnEnter() { }

	public virtual void OnExit() { }

	public void OnClickBack11()
	{
		MenuSystem.instance.Pop();
	}

	protected virtual void OnClickBack()
	{
		MenuSystem.instance.Pop();
	}

	protected virtual void DoBack()
	{
		MenuSystem.instance.Pop();
	}

	protected virtual void DoContextMenu()
	{

	}

	protected virtual void DoNextMenu()
	{

	}

	protected virtual void Update()
	{
		{
			if (!SceneLoader.isLoading && PopupSystem.instance.IsEmpty() && !MenuSystem.instance.IsTransitioning())
			{
				if (UnityEngine.Input.GetKeyUp(KeyCode.Escape))
				{
					DoBack();
				}
				else if (UnityEngine.Input.GetKeyUp(KeyCode.Menu))
				{
					DoContextMenu();
				}

				if (Drasania.Input.GetButtonUp("Brake"))
				{
					DoBack();
				}
			}
		}
	}
}
