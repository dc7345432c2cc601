using System;
using System.Collections.Generic;
using System.Reflection;

// A menu put aside by MenuSystem.Stash: its prefab name and the values of its [RestoreFromStash] fields.
public class StashedMenu
{
	private const BindingFlags fieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	public string menuName { get; private set; }

	private readonly Type menuType;
	private readonly Dictionary<FieldInfo, object> values = new Dictionary<FieldInfo, object>();

	public StashedMenu(Menu menu)
	{
		menuName = menu.name;
		menuType = menu.GetType();
		for (Type type = menuType; type != null; type = type.BaseType)
			foreach (FieldInfo field in type.GetFields(fieldFlags | BindingFlags.DeclaredOnly))
				if (field.IsDefined(typeof(RestoreFromStash), false))
					values[field] = field.GetValue(menu);
	}

	// Makes the menu again and gives it back its stashed values.
	public Menu ToMenu()
	{
		Menu menu = MonoSingleton<MenuSystem>.instance.CreateStashedMenu(menuType, menuName);
		foreach (KeyValuePair<FieldInfo, object> value in values)
			value.Key.SetValue(menu, value.Value);
		menu.StashRestore();
		return menu;
	}
}
