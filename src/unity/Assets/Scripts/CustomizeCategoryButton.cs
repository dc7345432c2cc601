using UnityEngine;

// A category button of the customize menu, with the icons its category may show (pro colors, bike numbers).
public class CustomizeCategoryButton : MonoBehaviour
{
	/// <summary>
	/// Icon objects assigned in the editor, one per kind the category may show.
	/// </summary>
	public GameObject iconProColors;
	public GameObject iconBikeNumbers;
}
