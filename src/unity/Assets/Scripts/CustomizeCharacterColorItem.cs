/*
 * Passes one ColorItem's colors, purchase key and name unchanged to both its rider and bike
 * buttons, so each row offers the same color for either side.
 */
using UnityEngine;

public class CustomizeCharacterColorItem : MonoBehaviour {
	[SerializeField] private CustomizeCharacterColorItemButton riderButton;
	[SerializeField] private CustomizeCharacterColorItemButton bikeButton;
	
	public void Init(CustomizeCharacter.Category.ColorItem item) {
		Color32 primary = item.color;

		riderButton.Init(primary, item.secondaryColor, item.purchaseKey, item.name);
		bikeButton.Init(primary, item.secondaryColor, item.purchaseKey, item.name);
	}
}
