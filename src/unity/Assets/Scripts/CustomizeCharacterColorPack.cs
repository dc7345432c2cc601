/*
 * Clones the swatch template once per pack color, placing the swatches left to right 60 units
 * apart from the template (the third color lands at +120). It tints each sprite, then hides the
 * template; the clones stay visible because they were made first.
 */
using System.Collections.Generic;

using UnityEngine;

public class CustomizeCharacterColorPack : MonoBehaviour {
	[SerializeField] private GameObject colorButtonTemplate;
	
	private List<GameObject> colorButtons;
	
	public void Init(CustomizeCharacter.Category.ColorPack pack) {
		for (int i = 0; i < pack.colors.Count; i++) {
			Color color = pack.colors[i];
			
			GameObject colorButton = GameObject.Instantiate(colorButtonTemplate) as GameObject;
		
			Vector3 position = colorButtonTemplate.transform.localPosition;
			position.x += 60 * i;
			colorButton.transform.localPosition = position;
			
			GameObjectTools.AddChild(colorButtonTemplate.transform.parent, colorButton.transform);
			
			UISprite sprite = colorButton.GetComponent<UISprite>();
			sprite.color = color;
		}
		
		colorButtonTemplate.SetActive(false);
	}
}
