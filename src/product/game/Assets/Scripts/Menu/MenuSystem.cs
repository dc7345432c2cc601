using System;
using System.Collections.Generic;
using UnityEngine;

/* The scene's stack of full-screen menus. Menus are made from their prefabs (named after the menu),
 * and can be stashed while a race runs and brought back after it.
 */
[RequireComponent(typeof(MenuStack))]
public class MenuSystem : MonoSingleton<MenuSystem>
{
	[SerializeField] UICamera menuCamera;
	[SerializeField] UITexture background;

	private static List<StashedMenu> stashedMenus = new List<StashedMenu>();

	private MenuStack menuStack;
	private Texture defaultBackground;
	private bool m_inputEnabled = true;

	protected override void Init()
	{
		menuStack = GetComponent<MenuStack>();
		menuStack.onFinishedTransition += UpdateInputEnabledState;
		if (background != null)
			defaultBackground = background.mainTexture;
	}

	public Action onBecomeEmptyDelegate
	{
		get { return menuStack.onBecomeEmptyDelegate; }
		set { menuStack.onBecomeEmptyDelegate = value; }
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

	// Menus take input only when no popup is up and nothing is moving.
	public void UpdateInputEnabledState()
	{
		if (menuCamera != null)
			menuCamera.enabled = m_inputEnabled && !menuStack.IsTransitioning() && MonoSingleton<PopupSystem>.instance.IsEmpty() && !MasterInput.popupBlocksAllInput;
	}

	public int Count { get { return menuStack.Count; } }

	public bool IsEmpty() { return menuStack.IsEmpty(); }

	public bool IsActive() { return gameObject.activeSelf; }

	public bool IsTransitioning() { return menuStack.IsTransitioning(); }

	public Menu Peek() { return menuStack.Peek(); }

	public T CreateMenu<T>(string name = null, bool? active = null) where T : Menu
	{
		return (T)CreateMenu(typeof(T), name ?? typeof(T).Name, active);
	}

	private Menu CreateMenu(Type type, string name, bool? active)
	{
		GameObject prefab = GameResources.LoadPrefab(name) as GameObject;
		GameObject obj;
		if (prefab != null)
		{
			bool wasActive = prefab.activeSelf;
			prefab.SetActive(active ?? wasActive);
			obj = (GameObject)Instantiate(prefab);
			prefab.SetActive(wasActive);
		}
		else
		{
			obj = new GameObject();
			obj.SetActive(active ?? true);
		}
		obj.name = name;
		Menu menu = obj.GetComponent(type) as Menu;
		if (menu == null)
			menu = (Menu)obj.AddComponent(type);
		obj.transform.parent = transform;
		return menu;
	}

	// The menu class a prefab name stands for: "Pits" is Pits, "Options" is OptionsMenu.
	private static Type MenuType(string name)
	{
		foreach (string typeName in new[] { name, name + "Menu" })
		{
			Type type = typeof(Menu).Assembly.GetType(typeName);
			if (type != null && typeof(Menu).IsAssignableFrom(type))
				return type;
		}
		return typeof(Menu);
	}

	public void Push(params string[] names)
	{
		Menu[] menus = new Menu[names.Length];
		for (int i = 0; i < names.Length; i++)
			menus[i] = CreateMenu(MenuType(names[i]), names[i], null);
		Push(menus);
	}

	public void Push(List<Menu> menus)
	{
		Push(menus.ToArray());
	}

	public void Push(params Menu[] menus)
	{
		Push(null, menus);
	}

	public void Push(Action<Menu> onPushFinished, params Menu[] menus)
	{
		menuStack.Push(onPushFinished, menus);
		UpdateInputEnabledState();
	}

	public void Pop(Action<Menu> onPopFinished = null)
	{
		menuStack.Pop(onPopFinished);
		UpdateInputEnabledState();
	}

	// Pops the menus above the topmost T; false (and nothing popped) when there is no T.
	public bool PopUntil<T>(Action<Menu> onPopFinished = null) where T : Menu
	{
		List<Menu> menus = menuStack.GetMenus();
		int index = menus.FindLastIndex(m => m is T);
		if (index < 0)
			return false;
		if (index == menus.Count - 1)
		{
			if (onPopFinished != null)
				onPopFinished(menus[index]);
			return true;
		}
		for (int i = index + 1; i < menus.Count - 1; i++)
			menuStack.Remove(menus[i]);
		Pop(onPopFinished);
		return true;
	}

	// Drops every menu below the top one.
	public void Collapse()
	{
		List<Menu> menus = menuStack.GetMenus();
		for (int i = 0; i < menus.Count - 1; i++)
			menuStack.Remove(menus[i]);
	}

	public void Insert(Menu menu, int index)
	{
		menuStack.Insert(menu, index);
	}

	public void Remove<T>() where T : Menu
	{
		Menu menu = menuStack.GetMenus().Find(m => m is T);
		if (menu != null)
			menuStack.Remove(menu);
	}

	// Keeps the stack aside (e.g. while a race is played) and empties it.
	public void Stash()
	{
		stashedMenus.Clear();
		foreach (Menu menu in menuStack.GetMenus())
		{
			stashedMenus.Add(new StashedMenu(menu));
			menuStack.Remove(menu);
		}
	}

	public List<StashedMenu> GetStashedMenus()
	{
		return stashedMenus;
	}

	// Brings the stashed menus back, the last one on top.
	public void StashPop()
	{
		List<Menu> menus = stashedMenus.ConvertAll(stashed => stashed.ToMenu());
		stashedMenus = new List<StashedMenu>();
		Push(menus.ToArray());
	}

	public Menu CreateStashedMenu(Type type, string name)
	{
		return CreateMenu(type, name, false);
	}

	public void ChangeBackground(Texture texture)
	{
		if (background != null && texture != null)
			background.mainTexture = texture;
	}

	public void RestoreBackground()
	{
		if (background != null)
			background.mainTexture = defaultBackground;
	}
}
