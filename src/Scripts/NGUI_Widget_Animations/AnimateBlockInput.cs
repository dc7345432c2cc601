/*
 * Animation event pair. BlockInput saves the menu system's input state and then disables it.
 * UnblockInput re-enables input only if it was on before, so input that was already blocked stays
 * blocked.
 */
using UnityEngine;

public class AnimateBlockInput : MonoBehaviour
{
	bool state = false;

	public void BlockInput()
	{
		state = MonoSingleton<MenuSystem>.instance.inputEnabled;
		MonoSingleton<MenuSystem>.instance.inputEnabled = false;
	}

	public void UnblockInput()
	{
		if(state)
		{
			MonoSingleton<MenuSystem>.instance.inputEnabled = true;
		}
	}
}
