// Stand-in for NGUI's UIRoot (NGUI UI library, not available here): the top of a UI, giving the virtual
// screen height its widgets are laid out for.
using UnityEngine;

public class UIRoot : MonoBehaviour
{
	public int manualHeight = 720;
}
