// Stand-in for NGUI's UICamera (NGUI UI library, not available here): the UI's event source. It sends NGUI's
// messages (OnPress, OnClick, OnHover) to GameObjects; with no real input, a host or test calls Click/Hover.
// Raycast asks the enabled UI cameras' Camera through Unity's physics stand-in.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	static readonly List<UICamera> list = new List<UICamera>();

	public static GameObject hoveredObject;

	public bool useMouse = true;
	public bool useTouch = true;

	void OnEnable() { list.Add(this); }

	void OnDisable() { list.Remove(this); }

	public static bool IsHighlighted(GameObject go) { return go != null && hoveredObject == go; }

	// Presses and releases the object, then clicks it: what a tap on it does.
	public static void Click(GameObject go)
	{
		Notify(go, "OnPress", true);
		Notify(go, "OnPress", false);
		Notify(go, "OnClick", null);
	}

	// Moves the pointer onto the object (or off everything with null).
	public static void Hover(GameObject go)
	{
		if (hoveredObject == go) return;
		Notify(hoveredObject, "OnHover", false);
		hoveredObject = go;
		Notify(go, "OnHover", true);
	}

	public static void Notify(GameObject go, string funcName, object obj)
	{
		if (go == null || !go.activeInHierarchy) return;
		go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}

	// The collider under a screen point, seen by an enabled UI camera.
	public static bool Raycast(Vector3 inPos, out RaycastHit hit)
	{
		foreach (UICamera uc in list)
		{
			Camera cam = uc.GetComponent<Camera>();
			if (cam == null || !cam.enabled) continue;
			if (Physics.Raycast(cam.ScreenPointToRay(inPos), out hit, cam.farClipPlane - cam.nearClipPlane, cam.cullingMask)) return true;
		}
		hit = new RaycastHit();
		return false;
	}
}
