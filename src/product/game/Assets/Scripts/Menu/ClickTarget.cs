using System.Reflection;
using UnityEngine;

// Receives the clicks of MenuButtons: a click on a button named X calls this object's OnClickX(),
// or OnClickX(MenuButton.ClickEvent) when it takes the event.
public class ClickTarget : MonoBehaviour
{
	public bool ReceiveClick(string functionName, MenuButton.ClickEvent e)
	{
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		for (System.Type type = GetType(); type != null; type = type.BaseType)
		{
			foreach (MethodInfo method in type.GetMethods(flags))
			{
				if (method.Name != "OnClick" + functionName)
					continue;
				ParameterInfo[] parameters = method.GetParameters();
				if (parameters.Length == 0)
					method.Invoke(this, null);
				else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(MenuButton.ClickEvent))
					method.Invoke(this, new object[] { e });
				else
					continue;
				return true;
			}
		}
		return false;
	}
}
