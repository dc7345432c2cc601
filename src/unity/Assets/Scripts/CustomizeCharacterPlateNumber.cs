/*
 * On Start, limits the plate input to NumberOfDigits (3) characters and fills it with the
 * profile's plate text, or empty when that is null. Validate accepts only digits, except in debug
 * builds, which allow any character and the default keyboard.
 */
using UnityEngine;

public class CustomizeCharacterPlateNumber : MonoBehaviour {
	public UIInput input;
	
	private void Start() {
		input.onValidate = Validate;

		input.characterLimit = NumberOfDigits;

		PlayerSkin skin = PublicProfile.GetMe().playerSkin;
		input.value = skin.plateText ?? "";
		
		if (Debug.isDebugBuild) {
			input.keyboardType = UIInput.KeyboardType.Default;
		}
	}

	private char Validate(string text, int charIndex, char ch) {
		if ((ch >= '0' && ch <= '9' && text.Length <= NumberOfDigits) || Debug.isDebugBuild) {
			return ch;
		}

		return '\0';
	}

	const int NumberOfDigits = 3;
}
